/*
 * Declares authentication steps: start by process id, process by handle id, end; plus an
 * authenticated flag and user SID.
 */
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;

namespace IBardService.API
{
    internal interface IApiAuthenticationHandle
    {
        bool IsAuthenticated { get; }
        string UserSid { get; }
        void StartAuthentication(int processId);
        void ProcessAuthentication(int handleId);
        void EndAuthentication();
    }
}
