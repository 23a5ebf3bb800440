/*
 * Runs a licence server for each test through TestServer_Class and checks its replies to grab,
 * heartbeat, release and the information commands, plus the clients.dat cache and the log rotation
 * done by Load. Each request is one bracketed command that Send fills with the computer, "dom",
 * "user" and two timestamps. Replies take the form [command_ok(...)] or [command_fail(reason)].
 * Tests that need files in place before loading build the server without Start, then call Load or
 * Start themselves.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TelbeLix.Tests
{
    public class LicenseServer_Tests
    {
        /// <summary>
        /// Builds the extra field that Send appends after the timestamps. Seats(2) gives a comma
        /// and then LICENCE_TEXT followed by 2, in quotes, which is the form these tests use to ask
        /// for a pool of that many seats.
        /// </summary>
        static string Seats( int count )
        {
            return ",\"" + TestServer_Class.LICENCE_TEXT + count + "\"";
        }

        [Fact]
        public void Grab_gives_seats_up_to_the_count_and_refuses_other_text()
        {
            using ( TestServer_Class server = new TestServer_Class().Start() )
            {
                Assert.StartsWith( "[grab_ok(\"pc1\",\"dom\",\"user\",", server.Send( "grab", "pc1", Seats( 2 ) ) );
                Assert.StartsWith( "[grab_ok(\"pc2\",", server.Send( "grab", "pc2", Seats( 2 ) ) );
                // With both seats held, a third computer is refused with the all-in-use reason.
                Assert.Equal( "[grab_fail(Failed to acquire license - all are currently in use)]", server.Send( "grab", "pc3", Seats( 2 ) ) );
                // A computer that already holds a seat is granted again without needing a free
                // one.
                Assert.StartsWith( "[grab_ok(\"pc1\",", server.Send( "grab", "pc1", Seats( 2 ) ) );
                // Text that does not match the licence file fails with no reason about seats.
                Assert.Equal( "[grab_fail(Failed to acquire license)]", server.Send( "grab", "pc3", ",\"OTHER-TEXT9\"" ) );
            }
        }

        [Fact]
        public void Heartbeat_answers_connected_clients_only()
        {
            using ( TestServer_Class server = new TestServer_Class().Start() )
            {
                server.Send( "grab", "pc1", Seats( 1 ) );
                // The reply echoes the computer, domain and user, then two timestamps made of
                // digits, slashes and colons.
                Assert.Matches( "^\\[heartbeat_ok\\(\"pc1\",\"dom\",\"user\",\"[0-9/]+ [0-9:]+\",\"[0-9/]+ [0-9:]+\"\\)\\]$", server.Send( "heartbeat", "pc1" ) );
                Assert.Equal( "[heartbeat_fail(Not Connected)]", server.Send( "heartbeat", "pc2" ) );
            }
        }

        [Fact]
        public void Release_frees_the_seat_for_another_client()
        {
            using ( TestServer_Class server = new TestServer_Class().Start() )
            {
                server.Send( "grab", "pc1", Seats( 1 ) );
                Assert.StartsWith( "[grab_fail(", server.Send( "grab", "pc2", Seats( 1 ) ) );
                Assert.StartsWith( "[release_ok(\"pc1\",", server.Send( "release", "pc1" ) );
                Assert.StartsWith( "[grab_ok(\"pc2\",", server.Send( "grab", "pc2", Seats( 1 ) ) );
                // Once released, pc1 counts as not connected, so a second release fails.
                Assert.Equal( "[release_fail(Not Connected)]", server.Send( "release", "pc1" ) );
            }
        }

        [Fact]
        public void Information_commands_answer()
        {
            using ( TestServer_Class server = new TestServer_Class().Start() )
            {
                server.Send( "grab", "pc1", Seats( 2 ) );
                server.Send( "grab", "pc2", Seats( 2 ) );
                // Quoted the same way the getfile reply quotes it.
                string server_name = Helper_Functions.QuoteString( LicenseServer_Class.GetServerNameWithDomain() );

                // The serverinfo reply ends with the port the server listens on.
                Assert.Contains( ",\"Port: " + server.Port + "\")]", server.Send( "serverinfo", "pc3" ) );
                Assert.Equal( "[getfile_ok(\"" + TestServer_Class.LICENCE_TEXT + ".1\"," + server_name + ")]", server.Send( "getfile", "pc1" ) );
                // pc3 holds no seat yet still gets an answer; the expected suffix is .1 for pc1
                // and .2 here.
                Assert.Equal( "[getfile_ok(\"" + TestServer_Class.LICENCE_TEXT + ".2\"," + server_name + ")]", server.Send( "getfile", "pc3" ) );

                // Strips the reply's prefix and its trailing ")]", then splits on commas outside
                // quotes. Each quoted CSV row comes back as one field: the header first, then one
                // row per client.
                string[] rows = Helper_Functions.SplitExtended( server.Send( "listclients", "pc3" ).Substring( "[listclients_ok(".Length ).TrimEnd( ')', ']' ), ',', true, -1, false );
                Assert.Equal( ClientDetails_Class.HeaderCSV(), rows[ 0 ] );
                // Client rows come in no fixed order, so the names are sorted before comparing.
                Assert.Equal( new[] { "pc1", "pc2" }, new[] { rows[ 1 ], rows[ 2 ] }.Select( row => ClientDetails_Class.FromCSV( row ).ComputerName ).OrderBy( name => name ) );

                Assert.Equal( "[marco_ok(polo)]", server.Send( "marco", "pc3" ) );
                Assert.Equal( "[nonsense_fail(Unknown Command)]", server.Send( "nonsense", "pc3" ) );
            }
        }

        [Fact]
        public void Client_cache_is_written_on_grab_and_release()
        {
            using ( TestServer_Class server = new TestServer_Class().Start() )
            {
                string cache = Path.Combine( server.ServerDataPath, "clients.dat" );
                server.Send( "grab", "pc1", Seats( 2 ) );
                server.Send( "grab", "pc2", Seats( 2 ) );
                // One line per connected client.
                Assert.Equal( 2, File.ReadAllLines( cache ).Length );

                server.Send( "release", "pc1" );
                // Releasing pc1 rewrites the file with only pc2's line left.
                Assert.StartsWith( "\"pc2\",", Assert.Single( File.ReadAllLines( cache ) ) );
            }
        }

        [Fact]
        public void Client_cache_is_read_at_start_and_silent_clients_are_removed()
        {
            // The server is not started, so the cache can be written before Load reads it.
            using ( TestServer_Class server = new TestServer_Class() )
            {
                string format = "\"{0}\",\"dom\",\"user\",\"{1:yyyy/MM/dd HH:mm:ss}\",\"{1:yyyy/MM/dd HH:mm:ss}\"";
                // Last-seen times: nearly-silent sits 5 seconds inside twenty minutes, silent is a
                // minute past them, and future is five minutes ahead.
                File.WriteAllText( Path.Combine( server.ServerDataPath, "clients.dat" ), String.Join( "\n",
                    String.Format( format, "nearly-silent", DateTime.Now.AddMinutes( -20 ).AddSeconds( 5 ) ),
                    String.Format( format, "silent", DateTime.Now.AddMinutes( -21 ) ),
                    String.Format( format, "future", DateTime.Now.AddMinutes( 5 ) ) ) );
                server.Start();

                string clients = server.Send( "listclients", "pc1" );
                Assert.Contains( "nearly-silent", clients );
                // Searches for the doubled quote before the name, as it appears inside the quoted
                // row, so that "nearly-silent" does not match.
                Assert.DoesNotContain( "\"\"silent", clients );
                Assert.DoesNotContain( "future", clients );

                // Six seconds outlast the 5 seconds nearly-silent had left, so the running server
                // is expected to have dropped it by now.
                Thread.Sleep( 6000 );
                Assert.DoesNotContain( "nearly-silent", server.Send( "listclients", "pc1" ) );
            }
        }

        [Fact]
        public void Load_halts_without_the_licence_file()
        {
            using ( TestServer_Class server = new TestServer_Class( false ) )
            {
                // With no licence file, Load returns 2 and writes the halt message to the debug
                // log.
                Assert.Equal( 2, server.Load() );
                Assert.Contains( "is missing. The server will now halt.", File.ReadAllText( Path.Combine( server.LogFolder, "PriraTor_Authority_Debug.log" ) ) );
            }
        }

        [Fact]
        public void Load_rotates_the_log_keeping_the_newest_7()
        {
            using ( TestServer_Class server = new TestServer_Class() )
            {
                // Fills all seven slots, named as LogPath names them, with text that shows which
                // slot each came from.
                Directory.CreateDirectory( server.LogFolder );
                for ( int index = 1; index <= 7; index++ )
                    File.WriteAllText( LogPath( server, index ), "log " + index );

                Assert.Equal( 0, server.Load() );

                Assert.Contains( "Server Load completed successfully", File.ReadAllText( LogPath( server, 1 ) ) );
                // Each old log has moved up one slot, so slot 2 now holds "log 1". The old slot 7
                // is gone, leaving seven files.
                for ( int index = 2; index <= 7; index++ )
                    Assert.Equal( "log " + ( index - 1 ), File.ReadAllText( LogPath( server, index ) ) );
                Assert.Equal( 7, Directory.GetFiles( server.LogFolder ).Length );
            }
        }

        /// <summary>
        /// Slot 1 has no number in its name; slot 3, for example, is
        /// PriraTor_Authority_Debug(3).log.
        /// </summary>
        static string LogPath( TestServer_Class server, int index )
        {
            return Path.Combine( server.LogFolder, index == 1 ? "PriraTor_Authority_Debug.log" : "PriraTor_Authority_Debug(" + index + ").log" );
        }
    }
}
