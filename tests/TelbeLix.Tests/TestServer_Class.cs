/*
 * Builds and runs in-process licence servers for the tests. The constructor writes the licence
 * file and the Authority.cfg the server loads; Start loads it and listens on a thread of its own;
 * Send and Request carry one command per connection; Dispose stops the listener before deleting
 * what was written. Every instance writes the same Authority.cfg beside the loaded assembly, which
 * is why the assembly attribute turns off parallel tests.
 */
using System;
using System.IO;
using System.Threading;
using GalmeVik.Net;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace TelbeLix.Tests
{
    /// <summary>
    /// A licence server as Startup joins it: loaded from an Authority.cfg beside the loaded TelbeLix.exe,
    /// with its own data folder and licence file, listening on a free port on a thread of its own
    /// </summary>
    class TestServer_Class : IDisposable
    {
        /// <summary>
        /// The licence file's first line; tests also build grab text and expected getfile replies
        /// from it.
        /// </summary>
        public const string LICENCE_TEXT = "MADE-UP-LICENCE";

        public readonly string DataPath = Path.Combine( Path.GetTempPath(), "telbelix-" + Guid.NewGuid().ToString( "N" ) );
        public readonly int Port = FreePort();
        readonly LicenseServer_Class _server = new LicenseServer_Class();
        Thread _listener;

        public static string ConfigPath
        {
            // One path shared by every instance, beside the assembly that holds
            // LicenseServer_Class.
            get { return Path.Combine( Path.GetDirectoryName( typeof( LicenseServer_Class ).Assembly.Location ), ServerSettings_Class.CONFIG_FILE_NAME ); }
        }

        public string ServerDataPath
        {
            get { return Path.Combine( DataPath, "Authority" ); }
        }

        public string LogFolder
        {
            get { return Path.Combine( DataPath, "Logs" ); }
        }

        public TestServer_Class( bool with_licence = true )
        {
            Directory.CreateDirectory( ServerDataPath );
            if ( with_licence )
                File.WriteAllText( Path.Combine( ServerDataPath, "PriraTor.lic" ), LICENCE_TEXT + "\nsecond line\n" );

            // There is no WebPort line, because these servers only listen for licence commands.
            File.WriteAllText( ConfigPath, String.Format( "[Server]\nCommonDataPath={0}\nListenOnPort={1}\nLogTarget=file\nLogLevel=16\n", DataPath, Port ) );
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read and then released.
            System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener( System.Net.IPAddress.Loopback, 0 );
            listener.Start();
            int port = ( (System.Net.IPEndPoint) listener.LocalEndpoint ).Port;
            listener.Stop();
            return port;
        }

        public int Load()
        {
            return _server.Load();
        }

        public TestServer_Class Start()
        {
            // Load must return 0 before listening starts. Returning this lets a test start the
            // server inside its using.
            Assert.Equal( 0, Load() );
            _listener = new Thread( _server.StartListening );
            _listener.Start();
            return this;
        }

        /// <summary>
        /// Sends [command("computer","domain","user",now,now,extra...)] and returns the reply
        /// </summary>
        public string Send( string command, string computer, string extra = "" )
        {
            // One timestamp serves as both time fields, so Send("grab","pc1") sends
            // [grab("pc1","dom","user",t,t)] with t quoted.
            string now = Helper_Functions.QuoteString( String.Format( "{0:yyyy/MM/dd HH:mm:ss}", DateTime.Now ) );
            return Request( Port, String.Format( "[{0}(\"{1}\",\"dom\",\"user\",{2},{2}{3})]", command, computer, now, extra ) );
        }

        public static string Request( int port, string message )
        {
            // Each message gets a fresh connection carrying one message and one reply. Connecting
            // is retried up to 300 times, 100 ms apart, while the listener comes up.
            for ( int attempt = 0; attempt < 300; attempt++ )
            {
                BlockingTextTcpSocketClient client = new BlockingTextTcpSocketClient( "127.0.0.1", port );
                if ( client.Connect() )
                {
                    string reply = "";
                    client.Send( message );
                    client.PollReceive( ref reply, 10000 );
                    client.CloseAndDestroy();
                    return reply;
                }
                Thread.Sleep( 100 );
            }
            throw new InvalidOperationException( "Nothing listens on port " + port );
        }

        public void Dispose()
        {
            // The listener thread is joined before the files go; _listener is null when Start was
            // never called.
            _server.StopListening();
            if ( _listener != null )
                _listener.Join();
            File.Delete( ConfigPath );
            Directory.Delete( DataPath, true );
        }
    }
}
