using System;
using System.Net;

namespace ProcessMap.Client
{
    /// <summary>
    /// Credential policy that lets the editor's credentials go to its server and to the proxy
    /// on the way, wherever they are.
    /// </summary>
    public class ProxyCredentials : ICredentialPolicy
    {
        public bool ShouldSendCredential(Uri challengeUri, WebRequest request, NetworkCredential credential, IAuthenticationModule authenticationModule)
        {
            return true;
        }
    }
}
