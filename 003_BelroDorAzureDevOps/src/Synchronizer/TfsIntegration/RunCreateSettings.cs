/*
 * Carries the options for creating a test run; the nullable values can be left unset, while
 * IsAutomated and UseLegacyApi default to false.
 */
using System;

#nullable enable
namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public class RunCreateSettings
    {
        public string? RunName { get; set; }
        public string? RunComment { get; set; }
        public string? TestResultComment { get; set; }
        public string? BuildPlatform { get; set; }
        public string? BuildFlavor { get; set; }
        public int? BuildId { get; set; }
        public bool IsAutomated { get; set; }
        public DateTime? StartedDate { get; set; }
        public DateTime? CompletedDate { get; set; }

        public bool UseLegacyApi { get; set; }
    }
}
