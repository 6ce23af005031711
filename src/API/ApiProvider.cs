using System;
using System.Diagnostics;
using iBard24.Api;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardService.GuiCommunication;
using ServiceClientCommon.Exceptions;

namespace IBardService.API
{
    /// <summary>
    /// Where other programs of a logged-on user connect to the service (remoting name ApiProvider).
    /// </summary>
    public class ApiProvider : MarshalByRefObject
    {
        internal static IBardServiceAdministrator ServiceAdministrator { get; set; }
        internal static TrustedApplicationsManager TrustedApplications { get; set; }

        /// <summary>
        /// Returns the ApiGuid of the program's new API context. Refused when the program's user
        /// has no front end, or when the user does not trust the program.
        /// </summary>
        public Guid Connect(int processId, IApiCallback callback)
        {
            string sid = ProcessSidUtil.GetProcessOwnerByPID(processId);
            string executable = Process.GetProcessById(processId).MainModule.FileName;
            if (ServiceAdministrator.FindLoggedUserWithGUI(sid) == null)
            {
                throw new NotLoggedInException();
            }

            return APIImpl.TaskExecuter.Execute(sid, facade =>
            {
                if (!TrustedApplications.IsTrusted(executable, new GuiProviderContext(sid)))
                {
                    throw new UnauthorizedAccessException(executable + " is not trusted to use the API");
                }
                var context = new GuiProviderContext(sid) { ApiGuid = Guid.NewGuid() };
                facade.RegisterGuiProvider(new ApiGuiProvider(context, callback));
                return context.ApiGuid;
            });
        }
    }
}
