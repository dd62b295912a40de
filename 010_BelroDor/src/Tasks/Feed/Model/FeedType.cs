/*
 * Feed message types; each constant's value equals its own name.
 */
namespace BelroDor.Tasks.Feed.Model
{
    public static class FeedType
    {
        public const string Info = nameof(Info);

        public const string Hint = nameof(Hint);

        public const string Warning = nameof(Warning);
    }
}
