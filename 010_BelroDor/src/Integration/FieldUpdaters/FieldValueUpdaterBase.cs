/*
 * Decides whether a conditional field value applies, and records why not when it does not. Match
 * first checks the update event against the test case state and the event filter. It then
 * evaluates the condition on the local test case, collecting captures and matched tags into a
 * FieldValueUpdaterMatch. Failed matches use two shared instances whose Because text feeds the
 * trace output.
 */
using BelroDor.Configuration;
using BelroDor.Expressions;

namespace BelroDor.Integration.FieldUpdaters
{
    public abstract class FieldValueUpdaterBase
    {
        public abstract object GetValue(FieldValueUpdaterMatch match, IValuePlaceholderResolver resolver);

        protected FieldValueUpdaterBase(ILocalTestCaseExpression condition, FieldUpdateEvent fieldUpdateEvent)
        {
            // A null condition is rejected here, so Match never evaluates a missing condition.
            this.Condition = condition ?? throw new System.ArgumentNullException(nameof(condition));
            this.FieldUpdateEvent = fieldUpdateEvent;
        }
        public ILocalTestCaseExpression Condition { get; }
        public FieldUpdateEvent FieldUpdateEvent { get; }

        /// <summary>
        /// Always-sync values ignore the test case state and are excluded only by the AllButAlways
        /// filter. The other events need a matching state and are excluded by AlwaysOnly. For
        /// example, OnUpdate with the All filter matches only Updated, and AlwaysLocal matches
        /// Created or Updated but never Unchanged or Undefined.
        /// </summary>
        private bool UpdateStateMatch(TestCaseUpdateState testCaseUpdateState, FieldUpdateEventFilter filter)
        {
            switch (this.FieldUpdateEvent)
            {
                case FieldUpdateEvent.AlwaysSync:
                    return filter == FieldUpdateEventFilter.All || filter == FieldUpdateEventFilter.AlwaysOnly;

                case FieldUpdateEvent.OnCreate:
                    return (filter == FieldUpdateEventFilter.All || filter == FieldUpdateEventFilter.AllButAlways) && testCaseUpdateState == TestCaseUpdateState.Created;

                case FieldUpdateEvent.OnUpdate:
                    return (filter == FieldUpdateEventFilter.All || filter == FieldUpdateEventFilter.AllButAlways) && testCaseUpdateState == TestCaseUpdateState.Updated;

                case FieldUpdateEvent.AlwaysLocal:
                    return (filter == FieldUpdateEventFilter.All || filter == FieldUpdateEventFilter.AllButAlways) && (testCaseUpdateState == TestCaseUpdateState.Created || testCaseUpdateState == TestCaseUpdateState.Updated);

                default:
                    // An event value not listed above never matches.
                    return false;
            }
        }

        public FieldValueUpdaterMatch Match(ILocalTestCaseExpressionInput localTestCaseExpressionInput, TestCaseUpdateState testCaseUpdateState, FieldUpdateEventFilter filter = FieldUpdateEventFilter.All)
        {
            // The state check runs before the condition, so a rejected state skips condition
            // evaluation and collects no captures.
            if (!this.UpdateStateMatch(testCaseUpdateState, filter))
            {
                return FieldValueUpdaterMatch.NoMatchBecauseOfUpdateState;
            }

            // A fresh context per call keeps captures and matched tags from earlier evaluations
            // out of this result.
            var context = new ExpressionEvaluationContext();

            if (!LocalTestCaseExpressions.DoesSatisfyCondition(localTestCaseExpressionInput, this.Condition, context))
            {
                return FieldValueUpdaterMatch.NoMatchBecauseOfCondition;
            }

            return new FieldValueUpdaterMatch(context.Captures, context.MatchedTags);
        }
    }

    /// <summary>
    /// Outcome of one Match call: captures and tags for building the value on success, or a reason
    /// text on failure.
    /// </summary>
    public class FieldValueUpdaterMatch
    {
        public bool Succeeded { get; }
        public System.Collections.Generic.IReadOnlyCollection<IExpressionEvaluationCapture> Captures { get; }

        public string[] MatchedTags { get; set; }

        public string Because { get; }

        private FieldValueUpdaterMatch(bool succeeded, System.Collections.Generic.IReadOnlyCollection<IExpressionEvaluationCapture> captures = null, string[] matchedTags = null, string because = null)
        {
            this.Succeeded = succeeded;
            this.Because = because;
            // Null captures or tags become empty arrays, so callers can join or enumerate them
            // without null checks.
            this.MatchedTags = matchedTags ?? System.Array.Empty<string>();
            this.Captures = captures ?? System.Array.Empty<IExpressionEvaluationCapture>();
        }

        /// <summary>
        /// The public constructor always yields a successful match with no reason text.
        /// </summary>
        public FieldValueUpdaterMatch(System.Collections.Generic.IReadOnlyCollection<IExpressionEvaluationCapture> captures = null, string[] matchedTags = null) : this(true, captures, matchedTags)
        {
        }

        /// <summary>
        /// Shared failure results; their Because text is what the field updater's trace prints
        /// after "does not match because of".
        /// </summary>
        public static readonly FieldValueUpdaterMatch NoMatchBecauseOfUpdateState = new FieldValueUpdaterMatch(false, because: "update state");
        public static readonly FieldValueUpdaterMatch NoMatchBecauseOfCondition = new FieldValueUpdaterMatch(false, because: "condition");
    }
}
