/*
 * Starts the built program as a service under mono-service from a throwaway folder, and gives
 * tests ways to reach it: its licence port, a download from its web port, SIGTERM and its NLog
 * file. The constructor prepares every file the program reads before the process starts. Dispose
 * kills the process if it is still running, and only then deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TelbeLix.Tests
{
    /// <summary>
    /// The whole program run by mono-service from a copy of the built TelbeLix.exe, with its own
    /// Authority.cfg, licence file, wwwroot and free ports
    /// </summary>
    class ProgramRun_Class : IDisposable
    {
        /// <summary>
        /// The test output folder, where the built TelbeLix.exe and its DLLs sit.
        /// </summary>
        public static readonly string BuildFolder = AppDomain.CurrentDomain.BaseDirectory;

        readonly string _appPath = Path.Combine( Path.GetTempPath(), "telbelix-app-" + Guid.NewGuid().ToString( "N" ) );
        public readonly int ListenPort = TestServer_Class.FreePort();
        public readonly int WebPort = TestServer_Class.FreePort();
        public readonly Process Program;

        public ProgramRun_Class( string file_log_level, bool with_licence = true )
        {
            Directory.CreateDirectory( Path.Combine( _appPath, "wwwroot" ) );
            Directory.CreateDirectory( Path.Combine( DataPath, "Authority" ) );
            // Also copies files whose names begin with TelbeLix.exe, such as a .config beside it.
            foreach ( string file in Directory.GetFiles( BuildFolder, "*.dll" ).Concat( Directory.GetFiles( BuildFolder, "TelbeLix.exe*" ) ) )
                File.Copy( file, Path.Combine( _appPath, Path.GetFileName( file ) ) );

            File.WriteAllText( Path.Combine( _appPath, "wwwroot", "hello.txt" ), "hello from wwwroot" );
            if ( with_licence )
                File.WriteAllText( Path.Combine( DataPath, "Authority", "PriraTor.lic" ), TestServer_Class.LICENCE_TEXT + "\n" );
            // CommonDataPath puts the data folder inside the copy, and with it the Logs folder
            // that NLogText reads.
            File.WriteAllText( Path.Combine( _appPath, "Authority.cfg" ), String.Format( "[Server]\nCommonDataPath={0}\nListenOnPort={1}\nWebPort={2}\nLogTarget=file\nFileLogLevel={3}\n", DataPath, ListenPort, WebPort, file_log_level ) );

            // --no-daemon keeps mono-service in the foreground, so Program tracks the service
            // itself. The lock file inside the copy keeps separate runs apart.
            ProcessStartInfo start_info = new ProcessStartInfo( "mono-service", String.Format( "--no-daemon -l:{0} {1}", Path.Combine( _appPath, "service.lock" ), Path.Combine( _appPath, "TelbeLix.exe" ) ) );
            start_info.WorkingDirectory = _appPath;
            start_info.UseShellExecute = false;
            start_info.RedirectStandardOutput = true;
            Program = Process.Start( start_info );
            // Standard output is read and thrown away so the redirected pipe never fills.
            Program.OutputDataReceived += ( sender, e ) => { };
            Program.BeginOutputReadLine();
        }

        public string DataPath
        {
            get { return Path.Combine( _appPath, "data" ); }
        }

        public string NLogText
        {
            get { return File.ReadAllText( Path.Combine( DataPath, "Logs", "Authority_Server.log" ) ); }
        }

        public string Download()
        {
            // Retries only refused connections while the web host starts, 100 ms apart. The 101st
            // failure, or any other error, is thrown.
            for ( int attempt = 0; ; attempt++ )
            {
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest) System.Net.WebRequest.Create( "http://127.0.0.1:" + WebPort + "/hello.txt" );
                request.Timeout = 10000;
                try
                {
                    using ( StreamReader reader = new StreamReader( request.GetResponse().GetResponseStream() ) )
                        return reader.ReadToEnd();
                }
                catch ( System.Net.WebException e ) when ( e.Status == System.Net.WebExceptionStatus.ConnectFailure && attempt < 100 )
                {
                    Thread.Sleep( 100 );
                }
            }
        }

        /// <summary>
        /// SIGTERM, as the service controller ends it; returns the exit code
        /// </summary>
        public int Stop()
        {
            // Then waits up to 30 seconds for the program to end before reading its exit code.
            Process.Start( "kill", "-TERM " + Program.Id ).WaitForExit();
            Assert.True( Program.WaitForExit( 30000 ) );
            return Program.ExitCode;
        }

        public void Dispose()
        {
            // A run that was never stopped is killed and waited for before its folder is removed.
            if ( !Program.HasExited )
                Program.Kill();
            Program.WaitForExit();
            Directory.Delete( _appPath, true );
        }
    }
}
