/*
 * Lists three modes: none, add, and update.
 */
namespace BelroDor.MTM.TfsIntegration.TypedWrappers
{
    public enum UpdateMode
    {
        None,
        Add,
        Update
    }
}
