using System;
using System.Runtime.Serialization;

namespace BelroDor.MTM.Interfaces
{
    /// <summary>
    /// An expected error: the tool reports its message without a stack trace.
    /// </summary>
    [Serializable]
    public class BelroDorException : Exception
    {
        public BelroDorException() { }
        public BelroDorException(string message) : base(message) { }
        public BelroDorException(string message, Exception inner) : base(message, inner) { }

        protected BelroDorException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
