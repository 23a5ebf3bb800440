/*
 * Loads one config file with a bad number and a second section, and checks which values come
 * through.
 */
using System.IO;
using Xunit;

namespace TelbeLix.Tests
{
    public class Settings_Tests
    {
        [Fact]
        public void Only_the_server_section_counts_and_bad_numbers_fall_back()
        {
            string config_path = Path.GetTempFileName();
            File.WriteAllText( config_path, "[Server]\nListenOnPort=abc\nWebPort=6001\nLogTarget = file, Console\nFileLogLevel=Debug\n[Other]\nWebPort=7000\nLogLevel=16\n" );
            ServerSettings_Class settings = new ServerSettings_Class();

            Assert.True( settings.Load( config_path ) );
            File.Delete( config_path );

            // "abc" is not a number, so ListenOnPort keeps 32356.
            Assert.Equal( 32356, settings.ListenOnPort );
            // WebPort=7000 under [Other] is ignored.
            Assert.Equal( 6001, settings.WebPort );
            // The list, with its spaces and mixed case, still gives both flags.
            Assert.Equal( MessageTarget.File | MessageTarget.Console, settings.LogTarget );
            Assert.Equal( "Debug", settings.FileLogLevel );
            // LogLevel=16 under [Other] is ignored too, leaving InfoNormal.
            Assert.Equal( MessageSeverity.InfoNormal, settings.MaxLogSeverity );
        }
    }
}
