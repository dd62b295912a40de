/*
 * One feed message; Type defaults to "Info", null ValidFrom, ValidUntil or Condition impose no
 * restriction, and a null Probability falls back to a Type-based default.
 */
#nullable disable

namespace BelroDor.Tasks.Feed.Model
{
    public class FeedItem
    {
        public string Id { get; set; }

        public string Type { get; set; } = "Info"; 

        public string Message { get; set; }

        public DateTime? ValidFrom { get; set; }

        public DateTime? ValidUntil { get; set; }

        public string Condition { get; set; }

        public double? Probability { get; set; }
    }
}
