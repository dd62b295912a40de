using System.Globalization;
using TechTalk.SpecFlow.Parser;

namespace BelroDor.MTM.Synchronizer.Excel
{
    /// <summary>
    /// SpecFlow 3 refuses an Examples block without rows, which is how the examples of a workbook
    /// (@source:) stand in a feature file; their rows are added after parsing.
    /// </summary>
    public class ExcelExamplesGherkinParser : SpecFlowGherkinParser
    {
        public ExcelExamplesGherkinParser(CultureInfo defaultLanguage) : base(defaultLanguage)
        {
        }

        protected override void CheckSemanticErrors(SpecFlowDocument specFlowDocument)
        {
            try
            {
                base.CheckSemanticErrors(specFlowDocument);
            }
            catch (SemanticParserException ex) when (ex.Message.EndsWith("has no examples defined"))
            {
            }
        }
    }
}
