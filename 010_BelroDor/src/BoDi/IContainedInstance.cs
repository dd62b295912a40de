/*
 * Exposes the object container that holds this instance.
 */
namespace BoDi
{
    public interface IContainedInstance
    {
        IObjectContainer Container { get; }
    }
}
