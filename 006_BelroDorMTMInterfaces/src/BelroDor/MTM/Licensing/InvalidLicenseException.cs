/*
 * Exception for license problems with the usual four constructors; the protected one rebuilds the
 * exception from SerializationInfo, which [Serializable] relies on when it is deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace BelroDor.MTM.Licensing
{
    [Serializable]
    public class InvalidLicenseException : Exception
    {
        public InvalidLicenseException()
        {
        }

        public InvalidLicenseException(string message) : base(message)
        {
        }

        public InvalidLicenseException(string message, Exception inner) : base(message, inner)
        {
        }

        protected InvalidLicenseException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
