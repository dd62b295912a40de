/*
 * Resolves Gherkin dialects so that a regional language code such as "de-AT" can fall back to the
 * keywords of its base language "de" when the library has no dialect for the full code.
 */
using Gherkin;
using Gherkin.Ast;

namespace BelroDor.AzureDevOps.SpecFlow
{
    internal class SpecFlowGherkinDialectProvider : GherkinDialectProvider
    {
        public SpecFlowGherkinDialectProvider(string defaultLanguage)
            : base(defaultLanguage)
        {
        }

        public override GherkinDialect GetDialect(string language, Location location)
        {
            // Codes without a hyphen get no fallback, so the base lookup's exception for an
            // unknown code is not caught here.
            if (!language.Contains("-"))
            {
                return base.GetDialect(language, location);
            }

            try
            {
                return base.GetDialect(language, location);
            }
            catch (NoSuchLanguageException)
            {
                // "de-AT" splits to "de"; if that base code is also unknown, the exception from
                // this lookup propagates to the caller.
                var baseLanguage = language.Split('-')[0];
                var baseDialect = base.GetDialect(baseLanguage, location);
                // The new dialect reports the requested regional code as its language but copies
                // every keyword list from the base dialect.
                return new GherkinDialect(
                    language,
                    baseDialect.FeatureKeywords,
                    baseDialect.RuleKeywords,
                    baseDialect.BackgroundKeywords,
                    baseDialect.ScenarioKeywords,
                    baseDialect.ScenarioOutlineKeywords,
                    baseDialect.ExamplesKeywords,
                    baseDialect.GivenStepKeywords,
                    baseDialect.WhenStepKeywords,
                    baseDialect.ThenStepKeywords,
                    baseDialect.AndStepKeywords,
                    baseDialect.ButStepKeywords);
            }
        }
    }
}
