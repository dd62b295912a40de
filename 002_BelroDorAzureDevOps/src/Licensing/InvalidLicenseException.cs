/*
 * Exception for license keys that fail format, signature, support-code or revocation checks. It
 * has the usual constructor set, plus the protected one that rebuilds the exception from
 * serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace BelroDor.AzureDevOps.Licensing
{
    [Serializable]
    public class InvalidLicenseException : Exception
    {

        public InvalidLicenseException()
        {
        }

        public InvalidLicenseException(string message) :
            base(message)
        {
        }

        public InvalidLicenseException(string message, Exception inner) :
            base(message, inner)
        {
        }

        protected InvalidLicenseException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }
}
