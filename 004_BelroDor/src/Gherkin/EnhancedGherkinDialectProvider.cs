using Gherkin;
using Gherkin.Ast;

namespace BelroDor.Gherkin
{
    /// <summary>
    /// Accepts culture names as languages: a language that Gherkin does not know (such as "en-US"
    /// or "de-AT") is looked up in lower case and then as its neutral language ("en", "de").
    /// </summary>
    public class EnhancedGherkinDialectProvider : GherkinDialectProvider
    {
        public EnhancedGherkinDialectProvider(string defaultLanguage) : base(defaultLanguage)
        {
        }

        protected override bool TryGetDialect(string language, Location? location, out GherkinDialect dialect)
        {
            if (base.TryGetDialect(language, location, out dialect))
                return true;
            if (language == null)
                return false;
            if (base.TryGetDialect(language.ToLowerInvariant(), location, out dialect))
                return true;
            var separatorIndex = language.IndexOf('-');
            return separatorIndex > 0 && base.TryGetDialect(language.Substring(0, separatorIndex), location, out dialect);
        }

        public override GherkinDialect GetDialect(string language, Location? location)
        {
            if (TryGetDialect(language, location, out var dialect))
                return dialect;
            return base.GetDialect(language, location);
        }
    }
}
