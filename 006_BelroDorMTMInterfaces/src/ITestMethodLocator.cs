/*
 * Maps sync settings and a scenario context to a test method's automation settings.
 */
namespace BelroDor.MTM.Interfaces
{
    public interface ITestMethodLocator
    {
        AutomationSettings FindTestMethod(SyncSettings settings, ScenarioDefinitionContext scenarioDefinitionContext);
    }
}
