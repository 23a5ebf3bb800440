/*
 * Writes tagged log lines to any mix of the console, an appended text file and a Windows event
 * log, filtered by severity. Callers set Target, MaxSeverityLevel, FilePath and EventLog through
 * properties before calling LogMessage. Every call reads these fields as shared state. LogMessage
 * builds one comma-separated line with a severity tag, a timestamp and the quoted text. It then
 * sends that line to each enabled target whose severity passes the threshold. Severe errors and
 * warnings also reach a set event log even when its flag is off.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace TelbeLix
{
    /// <summary>
    /// Lower values are more severe, and filtering keeps values at or below a threshold, so a
    /// threshold of InfoNormal (8) passes 1, 2, 4 and 8 but drops InfoDetail (16).
    /// </summary>
    enum MessageSeverity
    {
        /// <summary>
        /// At -1 this passes every threshold check; only the _logToDo flag keeps it out of output.
        /// </summary>
        TodoItem = -1,     
        ErrorSevere = 1,   
        WarnSevere = 2,     
        WarnNormal = 4,     
        InfoNormal = 8,    
        InfoDetail = 16
    }

    /// <summary>
    /// Bit flags combined with OR, e.g. Console | File = 0x03 writes to both.
    /// </summary>
    enum MessageTarget
    {
        None = 0,
        Console = 0x01,
        File = 0x02,
        EventLog = 0x04
    }

    class Logging_Class
    {
        bool _logToDo = false;              
        MessageSeverity _maxSeverityLevel = MessageSeverity.InfoNormal;
        /// <summary>
        /// Starts as None, so only severe messages get through until a target is set.
        /// </summary>
        MessageTarget _messageTarget;
        EventLog _eventLog = null;          
        string _filePath = "";

        /// <param name="severity_level">The severity level of the message from 
        /// the enumeration - use this to restrict the output of messages (typically TODO messages)</param>
        /// <returns>True</returns>
        public bool LogMessage(string message_text, MessageSeverity severity_level)
        {
            // Stamps the message with local time at the moment of the call.
            return LogMessage(message_text, severity_level, DateTime.Now);
        }


        /// <summary>
        /// Send a tagged message to the trace destinations
        /// </summary>
        /// <param name="message_text">The text of the message.
        /// Use leading spaces to indent the text and improve readability</param>
        /// <param name="severity_level">A severity tag for the message. Used to
        /// filter messages by severity</param>
        /// <returns>True - unconditionally</returns>
        public bool LogMessage(string message_text, MessageSeverity severity_level, DateTime message_time)
        {
            // with no target set, only severe messages are passed on (to the event log)
            if ((_messageTarget == MessageTarget.None) &&
                (!(severity_level <= MessageSeverity.WarnSevere)))
                return true;

            // Doubling quotes and turning line breaks into spaces keeps each message a single,
            // correctly quoted comma-separated row. The invariant culture keeps the date format
            // the same on any locale.
            string log_text = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},#{1:yyyy/MM/dd HH:mm:ss}#,\"{2}\"", 
                                             GetSeverityShortName(severity_level), message_time,
                                             message_text.Replace("\"", "\"\"").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' '));

            if (severity_level <= _maxSeverityLevel)      // compare enumeration values as integer equivalents
            {
                if ((_logToDo) || (severity_level != MessageSeverity.TodoItem))
                {
                    if ((_messageTarget & MessageTarget.Console) == MessageTarget.Console)
                    {
                        Console.WriteLine(log_text);
                    }

                    // The event log receives the raw text prefixed with the short tag rather than
                    // the comma-separated line. It also needs a non-null EventLog instance as well
                    // as the flag.
                    if (((_messageTarget & MessageTarget.EventLog) == MessageTarget.EventLog) &&
                         (_eventLog != null))
                    {
                        _eventLog.WriteEntry(GetSeverityShortName(severity_level) + ": " + message_text, GetSeverityEventType(severity_level));
                    }

                    // add to the trace file
                    if (((_messageTarget & MessageTarget.File) == MessageTarget.File) &&
                        (_filePath.Length > 0))
                    {
                        try
                        {
                            // The append-mode writer is opened and closed per message, so the file
                            // is not held between calls. Any exception is caught, so file errors
                            // never reach the caller.
                            using (TextWriter tw = new StreamWriter(_filePath, true))
                                tw.WriteLine(log_text);
                        }
                        catch(Exception)
                        {
                        }
                    }
                }
            }
            
            // Always make high-priority messages visible via the event log
            if (((_messageTarget & MessageTarget.EventLog) != MessageTarget.EventLog) &&
                    (_eventLog != null) &&
                    (severity_level <= MessageSeverity.WarnSevere)  &&
                    (severity_level != MessageSeverity.TodoItem))
            {
                // Runs only when the EventLog flag is off, so a message is not written there
                // twice. It ignores both the threshold and the _logToDo flag.
                _eventLog.WriteEntry(GetSeverityShortName(severity_level) + ": " + message_text, GetSeverityEventType(severity_level));
            }

            return true;
        }

        public MessageSeverity MaxSeverityLevel
        {
            set
            {
                _maxSeverityLevel = value;
            }
            get
            {
                return _maxSeverityLevel;
            }
        }

        public MessageTarget Target
        {
            get
            {
                return _messageTarget;
            }
            set
            {
                _messageTarget = value;
            }
        }

        public string FilePath
        {
            get
            {
                return _filePath;
            }
            set
            {
                _filePath = value;
            }
        }

        /// <summary>
        /// Write-only property; leaving it null turns off both event-log paths.
        /// </summary>
        public EventLog EventLog
        {
            set
            {
                _eventLog = value;
            }
        }


        private static EventLogEntryType GetSeverityEventType(MessageSeverity severity_level)
        {
            EventLogEntryType event_type = EventLogEntryType.Information;
            switch (severity_level)
            {
                case MessageSeverity.ErrorSevere:
                    event_type = EventLogEntryType.Error;
                    break;

                case MessageSeverity.WarnSevere:
                case MessageSeverity.WarnNormal:
                    event_type = EventLogEntryType.Warning;
                    break;

                case MessageSeverity.InfoNormal:
                case MessageSeverity.InfoDetail:
                    event_type = EventLogEntryType.Information;
                    break;

                case MessageSeverity.TodoItem:
                    event_type = EventLogEntryType.Information;
                    break;

                default:
                    event_type = EventLogEntryType.Information;
                    break;
            }
            return event_type;
        }

        /// <summary>
        /// Paired levels share a tag, so WARN and INFO alone don't tell the two levels apart.
        /// Values outside the enumeration give UNKNOWN.
        /// </summary>
        private static string GetSeverityShortName(MessageSeverity severity_level)
        {
            string severity = "";
            switch (severity_level)
            {
                case MessageSeverity.ErrorSevere:
                    severity = "ERROR";
                    break;

                case MessageSeverity.WarnSevere:
                case MessageSeverity.WarnNormal:
                    severity = "WARN";
                    break;

                case MessageSeverity.InfoNormal:
                case MessageSeverity.InfoDetail:
                    severity = "INFO";
                    break;

                case MessageSeverity.TodoItem:
                    severity = "TODO";
                    break;

                default:
                    severity = "UNKNOWN";
                    break;
            }
            return severity;
        }
    }
}
