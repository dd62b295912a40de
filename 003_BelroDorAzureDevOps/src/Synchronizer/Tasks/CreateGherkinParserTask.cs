/*
 * Creates the Gherkin parser from the settings' default feature language and stores it on the
 * context, where CreateScenariosFromTestCasesTask takes its default dialect.
 */
using BelroDor.AzureDevOps.Synchronizer.Gherkin;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks
{
    [BelroDorTask(level: 2)]
    public class CreateGherkinParserTask : BelroDorTaskBase
    {
        public override TaskResult Perform(SynchronizationContext context)
        {
            context.GherkinParser = new BelroDorInnerGherkinParser(context.Settings.DefaultFeatureLanguage);
            return TaskResult.Completed;
        }
    }
}
