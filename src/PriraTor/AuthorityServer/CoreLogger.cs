using System.IO;
using TelbeLix;

namespace PriraTor.AuthorityServer
{
    /// <summary>
    /// Points NLog at a file of its own in the server's log folder. FileLogLevel is applied later,
    /// by Program, inside its try.
    /// </summary>
    static class CoreLogger
    {
        public static void BootstrapLogger(ServerSettings_Class settings)
        {
            var config = new NLog.Config.LoggingConfiguration();
            var file_target = new NLog.Targets.FileTarget("file")
            {
                FileName = Path.Combine(settings.LogFolder, "Authority_Server.log")
            };

            config.AddRuleForAllLevels(file_target);
            NLog.LogManager.Configuration = config;
        }
    }
}
