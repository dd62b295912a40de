// Stand-in for Microsoft.TeamFoundation.TeamFoundationServerException of the Azure DevOps / TFS client
// libraries (not served): the error the client raises when the server refuses a request.
using System;

namespace Microsoft.TeamFoundation
{
    public class TeamFoundationServerException : Exception
    {
        public TeamFoundationServerException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
