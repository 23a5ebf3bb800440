/*
 * Runs the whole program through ProgramRun_Class and checks it from outside: the licence port
 * answers, the web port serves wwwroot, SIGTERM ends it with code 0, and FileLogLevel filters the
 * NLog file. The last test runs installutil on the build and inspects the installer's service
 * settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace TelbeLix.Tests
{
    public class Program_Tests
    {
        [Fact]
        public void The_program_serves_both_ports_and_ends_on_sigterm()
        {
            using ( ProgramRun_Class run = new ProgramRun_Class( "Info" ) )
            {
                // Request sends raw text, so the client fields that Send would fill in are built
                // here.
                string client = String.Format( "\"pc1\",\"dom\",\"user\",\"{0:yyyy/MM/dd HH:mm:ss}\",\"{0:yyyy/MM/dd HH:mm:ss}\"", DateTime.Now );

                Assert.Equal( "[marco_ok(polo)]", TestServer_Class.Request( run.ListenPort, "[marco(" + client + ")]" ) );
                Assert.StartsWith( "[grab_ok(\"pc1\",", TestServer_Class.Request( run.ListenPort, "[grab(" + client + ",\"" + TestServer_Class.LICENCE_TEXT + "1\")]" ) );
                Assert.Equal( "hello from wwwroot", run.Download() );
                // SIGTERM is a clean stop with exit code 0. The log and cache checks after it read
                // files the stopped program left behind.
                Assert.Equal( 0, run.Stop() );

                // The NLog file holds the version line, the server name and the web host's request
                // lines.
                Assert.Contains( "TelbeLix 4.3.184.1124", run.NLogText );
                Assert.Contains( "Server Name: ", run.NLogText );
                Assert.Contains( "Request starting HTTP/1.1 GET", run.NLogText );
                Assert.StartsWith( "\"pc1\",\"dom\",\"user\",", File.ReadAllText( Path.Combine( run.DataPath, "Authority", "clients.dat" ) ) );
            }
        }

        [Fact]
        public void Without_the_licence_file_only_the_web_port_answers()
        {
            using ( ProgramRun_Class run = new ProgramRun_Class( "Info", false ) )
            {
                Assert.Equal( "hello from wwwroot", run.Download() );
                // With no licence file the web host still serves, but nothing accepts on the
                // licence port.
                Assert.False( new GalmeVik.Net.BlockingTextTcpSocketClient( "127.0.0.1", run.ListenPort ).Connect() );
            }
        }

        [Fact]
        public void FileLogLevel_keeps_requests_out_at_Warn_and_an_unknown_level_ends_the_program()
        {
            using ( ProgramRun_Class run = new ProgramRun_Class( "Warn" ) )
            {
                Assert.Equal( "hello from wwwroot", run.Download() );
                Assert.Equal( 0, run.Stop() );
                // At Warn, the web host's request lines are kept out of the file.
                Assert.DoesNotContain( "Request starting", run.NLogText );
            }

            // A FileLogLevel that names no level makes the program end on its own, with exit code
            // 1 and a logged reason.
            using ( ProgramRun_Class run = new ProgramRun_Class( "Loudest" ) )
            {
                Assert.True( run.Program.WaitForExit( 30000 ) );
                Assert.Equal( 1, run.Program.ExitCode );
                Assert.Contains( "Could not start the server: Unknown error", run.NLogText );
            }
        }

        [Fact]
        public void The_installer_registers_the_manual_local_service()
        {
            // installutil takes an argument that starts with / for an option, so the exe is named from its folder
            string install_util = Path.Combine( Path.GetDirectoryName( typeof( object ).Assembly.Location ), "installutil.exe" );
            ProcessStartInfo start_info = new ProcessStartInfo( "mono", install_util + " TelbeLix.exe" );
            start_info.WorkingDirectory = ProgramRun_Class.BuildFolder;
            start_info.UseShellExecute = false;
            start_info.RedirectStandardOutput = true;
            Process install = Process.Start( start_info );
            // Output is read to the end before WaitForExit, so a full pipe cannot stall
            // installutil.
            string output = install.StandardOutput.ReadToEnd();
            install.WaitForExit();

            // The output becomes the failure message when installutil does not exit with 0.
            Assert.True( install.ExitCode == 0, output );
            // OnCommitted in the output shows the install ran through its commit step.
            Assert.Contains( "OnCommitted", output );

            // The installer is built here too, to check its one service installer and one process
            // installer: the service name, manual start and the LocalService account.
            EAS_Installer installer = new EAS_Installer();
            System.ServiceProcess.ServiceInstaller service = installer.Installers.OfType<System.ServiceProcess.ServiceInstaller>().Single();
            Assert.Equal( "PriraTor Authority Server", service.ServiceName );
            Assert.Equal( System.ServiceProcess.ServiceStartMode.Manual, service.StartType );
            Assert.Equal( System.ServiceProcess.ServiceAccount.LocalService, installer.Installers.OfType<System.ServiceProcess.ServiceProcessInstaller>().Single().Account );
        }
    }
}
