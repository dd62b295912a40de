// Stand-in for the errors the Azure DevOps REST clients raise (Microsoft.VisualStudio.Services.*,
// Microsoft.TeamFoundation.TestManagement.WebApi; not served): the stand-in server refuses a request
// with these, as the real server does.
using System;
using Microsoft.VisualStudio.Services.Common;

namespace Microsoft.VisualStudio.Services.Common
{
    /// <summary>The server refused the request.</summary>
    public class VssServiceException : VssException
    {
        public VssServiceException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch
{
    /// <summary>A "test" operation of a JSON patch document did not hold, e.g. a stale "/rev".</summary>
    public class TestPatchOperationFailedException : VssServiceException
    {
        public TestPatchOperationFailedException(string message) : base(message)
        {
        }
    }
}

namespace Microsoft.TeamFoundation.TestManagement.WebApi
{
    /// <summary>A test plan, suite or test case that was asked for does not exist.</summary>
    public class TestObjectNotFoundException : VssServiceException
    {
        public TestObjectNotFoundException(string message) : base(message)
        {
        }
    }
}
