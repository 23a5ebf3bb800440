/*
 * Drives Logging_Class directly. One test sends two messages to a temporary file under a severity
 * limit; the other sends two to a Mono file-backed event log with no target set. Each test then
 * reads back what arrived.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TelbeLix.Tests
{
    public class Logging_Tests
    {
        [Fact]
        public void Messages_above_the_level_are_dropped_and_each_stays_one_row()
        {
            string log_path = Path.GetTempFileName();
            // With InfoNormal as the limit, WarnNormal gets through and InfoDetail is dropped.
            Logging_Class log = new Logging_Class { Target = MessageTarget.File, FilePath = log_path, MaxSeverityLevel = MessageSeverity.InfoNormal };

            log.LogMessage( "detail", MessageSeverity.InfoDetail );
            log.LogMessage( "say \"hi\"" + Environment.NewLine + "there", MessageSeverity.WarnNormal );

            string[] lines = File.ReadAllLines( log_path );
            File.Delete( log_path );
            // One row: the WARN tag, the time between # marks, and the text quoted, with its
            // quotes doubled and its line break turned into a space.
            Assert.Matches( "^WARN,#[0-9/]+ [0-9:]+#,\"say \"\"hi\"\" there\"$", Assert.Single( lines ) );
        }

        [Fact]
        public void With_no_target_only_severe_messages_reach_the_event_log()
        {
            // Mono keeps its event log in files under the folder that MONO_EVENTLOG_TYPE names
            string event_folder = Path.Combine( Path.GetTempPath(), "telbelix-events-" + Guid.NewGuid().ToString( "N" ) );
            // Set before the EventLog is built, so its entries go to this test's own folder.
            Environment.SetEnvironmentVariable( "MONO_EVENTLOG_TYPE", "local:" + event_folder );
            System.Diagnostics.EventLog event_log = new System.Diagnostics.EventLog( "Application", ".", "TelbeLix.Tests" );
            // No Target is set, so only the event log can receive anything.
            Logging_Class log = new Logging_Class { EventLog = event_log };

            log.LogMessage( "severe", MessageSeverity.WarnSevere );
            log.LogMessage( "normal", MessageSeverity.WarnNormal );

            string[] messages = event_log.Entries.Cast<System.Diagnostics.EventLogEntry>().Select( entry => entry.Message ).ToArray();
            Directory.Delete( event_folder, true );
            // Only the WarnSevere message arrives, prefixed with WARN and a colon.
            Assert.Equal( new[] { "WARN: severe" }, messages );
        }
    }
}
