/*
 * A PlaceholderTask that only passes 3 to its base constructor; all of its behaviour comes from
 * PlaceholderTask.
 */
using BelroDor.Tasks.Infrastructure;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    public class PostSynchronizationPlaceholderTask : PlaceholderTask
    {
        public PostSynchronizationPlaceholderTask() : base(3)
        {
        }
    }
}
