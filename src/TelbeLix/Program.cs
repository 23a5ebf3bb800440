/*
 * Loads server settings from the default config path, creates the server directories and
 * bootstraps NLog, then builds a Kestrel web host around Startup and runs it in the console or as
 * a Windows service. The settings must be loaded first, because both the directory setup and the
 * logger bootstrap read them. Main returns 0 once the host stops, 1 or 14 if startup fails, and
 * shuts NLog down on every exit path.
 */
using PriraTor.AuthorityServer;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Hosting.WindowsServices;
using System.Reflection;
using System.Diagnostics;
using NLog.Extensions.Logging;


namespace TelbeLix
{
    static class Program
    {
        static int Main(string[] args)
        {
            var serverSettings = new ServerSettings_Class();
            serverSettings.Load( ServerSettings_Class.DefaultConfigFilePath() );
            serverSettings.CreateServerDirectories();
            CoreLogger.BootstrapLogger(serverSettings);
            var  logger = NLog.LogManager.GetCurrentClassLogger();

            try
            {
                logger.Info(Assembly.GetExecutingAssembly().GetName().Name + ' ' + Assembly.GetExecutingAssembly().GetName().Version);
                logger.Info("Server Name: " + LicenseServer_Class.GetServerNameWithDomain());
                // Environment variables are added before the optional appsettings.json, so values
                // in the JSON file override environment values with the same key.
                var iConfigBuilder = new ConfigurationBuilder()
                    .SetBasePath(StartupContext.ApplicationPath)
                       .AddEnvironmentVariables()
                    .AddJsonFile("appsettings.json", true, true);

                var config = iConfigBuilder.Build();
                
  
                // An unrecognised level name makes FromString throw, and the general catch turns
                // that into exit code 1.
                var log_level = NLog.LogLevel.FromString(serverSettings.FileLogLevel);
                var host =  new WebHostBuilder()
                    .ConfigureLogging(logging =>
                    {
                        logging.ClearProviders();
                        // The minimum is set to Debug so that the NLog filter below alone decides
                        // which levels reach the log file.
                        logging.SetMinimumLevel(LogLevel.Debug);
                        // NLog and Microsoft level ordinals line up: a file level of Info (2) lets
                        // Information (2) and above reach NLog.
                        logging.AddFilter<NLogLoggerProvider>(level => level >= (LogLevel)log_level.Ordinal);
                        logging.AddNLog();

                    })
                    .UseKestrel(cfg =>
                    {
                        Startup.ConfigureKestrel(cfg, serverSettings);
                    })
                    .UseLibuv()
                    
                    .UseContentRoot(StartupContext.ApplicationPath)
                    .UseWebRoot(StartupContext.WebRootPath)
                    .UseConfiguration(config)
                    .UseStartup<Startup>()
                    .Build();
               
                // With a debugger attached the host runs as a console process, since RunAsService
                // expects to be started by the service control manager.
                if (Debugger.IsAttached)
                {
                    host.Run();
                }
                else
                {
                    host.RunAsService();
                }


                return 0;
            }
            catch (TargetInvocationException ex)
            {
                // The wrapping exception adds nothing, so the inner exception is logged to keep
                // the real cause.
                logger.Error(ex.InnerException, "Could not start the server");
                return 1;
            }
            catch (System.OutOfMemoryException ex)
            {
                logger.Error(ex, "Could not start the server: Out of memory");
                // Exit code 14 separates out-of-memory failures from every other startup failure,
                // which returns 1.
                return 14;
            }
            catch (System.Exception ex)
            {
                logger.Error(ex, "Could not start the server: Unknown error");
                return 1;
            }
            finally
            {
                // Ensure to flush and stop internal timers/threads before application-exit (Avoid segfault with Linux).
                // This registers NLog to flush all changes done before application shutdown.
                NLog.LogManager.Shutdown();
            }
        }

       
    }
}
