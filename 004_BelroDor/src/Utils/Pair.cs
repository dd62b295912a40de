namespace BelroDor.Utils
{
    /// <summary>
    /// A key with its value.
    /// </summary>
    public class Pair<TKey, TValue>
    {
        public TKey Key { get; }
        public TValue Value { get; }

        public Pair(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }
    }
}
