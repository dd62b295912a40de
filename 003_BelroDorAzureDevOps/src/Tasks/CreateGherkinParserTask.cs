/*
 * Task with the same BelroDorTask(2) marker that puts a new Gherkin parser on the synchronization
 * context, using the default feature language from the settings, and always reports completion.
 */
using BelroDor.AzureDevOps.Gherkin;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;

namespace BelroDor.AzureDevOps.Tasks
{
    [BelroDorTask(2)]
    public class CreateGherkinParserTask : BelroDorTaskBase
    {
        public override TaskResult Perform(SynchronizationContext context)
        {
            context.GherkinParser = new BelroDorInnerGherkinParser(context.Settings.DefaultFeatureLanguage);

            return TaskResult.Completed;
        }
    }
}
