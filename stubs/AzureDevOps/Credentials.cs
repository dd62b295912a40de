// Stand-in for the credential and request-settings types of the Azure DevOps client libraries
// (Microsoft.VisualStudio.Services.Common / .Client, not served). Sign-in is not rebuilt: the
// credentials are only kept on the connection, and the stand-in server accepts them.
using System.Collections.Generic;
using System.Globalization;
using System.Net;

namespace Microsoft.VisualStudio.Services.Common
{
    public class VssCredentials
    {
        public VssCredentials()
        {
        }

        public VssCredentials(WindowsCredential windowsCredential)
        {
            Windows = windowsCredential;
        }

        public WindowsCredential Windows { get; }
    }

    /// <summary>User name and password (or personal access token) sent as basic authentication.</summary>
    public class VssBasicCredential : VssCredentials
    {
        public VssBasicCredential(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }
        public string Password { get; }
    }

    /// <summary>Windows (NTLM / Kerberos) credentials.</summary>
    public class WindowsCredential
    {
        public WindowsCredential(ICredentials credentials)
        {
            Credentials = credentials;
        }

        public ICredentials Credentials { get; }
    }

    public class VssHttpRequestSettings
    {
        public List<CultureInfo> AcceptLanguages { get; } = new List<CultureInfo> { CultureInfo.CurrentUICulture };
    }
}

namespace Microsoft.VisualStudio.Services.Client
{
    public class VssClientHttpRequestSettings : Microsoft.VisualStudio.Services.Common.VssHttpRequestSettings
    {
    }
}

namespace Microsoft.VisualStudio.Services.Client.Interactive
{
    /// <summary>Credentials of the signed-in user (interactive sign-in).</summary>
    public class VssClientCredentials : Microsoft.VisualStudio.Services.Common.VssCredentials
    {
    }
}
