using System.IO;

namespace TelbeLix
{
    /// <summary>
    /// The folders the web host runs from: the executable's own folder (mono-service, which loads
    /// the executable, has its own application base) and its wwwroot
    /// </summary>
    static class StartupContext
    {
        public static string ApplicationPath
        {
            get { return Path.GetDirectoryName(typeof(StartupContext).Assembly.Location); }
        }

        public static string WebRootPath
        {
            get { return Path.Combine(ApplicationPath, "wwwroot"); }
        }
    }
}
