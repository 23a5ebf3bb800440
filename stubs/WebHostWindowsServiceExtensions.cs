// Stand-in for Microsoft.AspNetCore.Hosting.WindowsServices, which no registry here serves:
// RunAsService hands the web host to the service controller (mono-service here) as a ServiceBase service.
using System.ServiceProcess;

namespace Microsoft.AspNetCore.Hosting.WindowsServices
{
    static class WebHostWindowsServiceExtensions
    {
        public static void RunAsService(this IWebHost host)
        {
            ServiceBase.Run(new WebHostService(host));
        }
    }
}
