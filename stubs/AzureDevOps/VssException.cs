// Stand-in for Microsoft.VisualStudio.Services.Common.VssException of the Azure DevOps client libraries
// (not served): the base of the errors the REST clients raise.
using System;

namespace Microsoft.VisualStudio.Services.Common
{
    public class VssException : Exception
    {
        public VssException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
