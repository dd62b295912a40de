/*
 * Exposes the sync settings, BDD project and Gherkin parser used to synchronize, plus a call that
 * synchronizes one feature file.
 */
using TechTalk.SpecFlow.Generator.Interfaces;
using TechTalk.SpecFlow.Parser;

namespace BelroDor.MTM.Interfaces
{
    public interface IProjectSynchronizer
    {
        SyncSettings Settings { get; }
        IBddProject BddProject { get; }
        SpecFlowGherkinParser GherkinParser { get; }
        void SynchronizeFeatureFile(FeatureFileInput featureFile, bool forceGeneration = false);
    }
}
