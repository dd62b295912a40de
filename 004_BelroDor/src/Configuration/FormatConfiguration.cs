/*
 * Holds options for how test steps and titles are formatted, and checks one dependency among them:
 * the two empty-value placeholders require UseExpectedResult.
 */
namespace BelroDor.Configuration
{
    public class FormatConfiguration
    {
        public bool PrefixBackgroundSteps { get; set; } = true;
        public bool PrefixTitle { get; set; } = true;
        public bool UseExpectedResult { get; set; }
        public string EmptyActionValue { get; set; }
        public string EmptyExpectedResultValue { get; set; }
        public bool SyncDataTableAsText { get; set; }
        public ShowParameterListStepOption ShowParameterListStep { get; set; }
        public bool NormalizeRepeatingStepKeywords { get; set; }

        /// <summary>
        /// Null or empty placeholders always pass. Any other value, even whitespace, throws while
        /// UseExpectedResult is false. EmptyActionValue is checked first, so its error wins when
        /// both are set.
        /// </summary>
        public void CheckConfiguration()
        {
            if (!string.IsNullOrEmpty(EmptyActionValue) && !UseExpectedResult)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.FormatEmptyActionValueSpecifiedWithoutUseExpectedResult, $"'emptyActionValue' can only be specified if 'useExpectedResult' is also set.");
            }

            if (!string.IsNullOrEmpty(EmptyExpectedResultValue) && !UseExpectedResult)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.FormatEmptyExpectedResultValueSpecifiedWithoutUseExpectedResult, $"'emptyExpectedResultValue' can only be specified if 'useExpectedResult' is also set.");
            }
        }
    }
}
