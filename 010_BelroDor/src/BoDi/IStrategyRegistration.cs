/*
 * Registration lifetime choices: a new instance per dependency, or one per context.
 */
namespace BoDi
{
    public interface IStrategyRegistration
    {
        IStrategyRegistration InstancePerDependency();

        IStrategyRegistration InstancePerContext();
    }
}
