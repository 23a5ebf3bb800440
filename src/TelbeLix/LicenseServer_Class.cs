/*
 * Runs a polling TCP license server. Load reads the settings, sets up logging and checks for the
 * license file. StartListening then blocks in a loop: about every 100 ms it accepts waiting
 * connections, reads each socket's bracketed request, runs the matching command and replies with
 * "[name_ok(...)]" or "[name_fail(...)]". License holders live in a hashtable keyed by client ID,
 * which Grab and Release save to a cache file, startup reloads, and each pass prunes after 20
 * silent minutes. StopListening clears the flag the loop checks, so the loop exits after its
 * current pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace TelbeLix
{
    class LicenseServer_Class
    {
        /// <summary>
        /// A holder whose LastCheck is 20 or more minutes old is dropped. If it last checked at
        /// 10:00, the first pass at or after 10:20 removes it. The same window filters cache
        /// entries at startup.
        /// </summary>
        const double _ZOMBIE_MINUTES = 20;   // double as all drivers seems to heartbeat every 10 minutes instead of every 5 minutes
        private GalmeVik.Net.NonBlockingTextTcpSocketServer _textTcpServer;
        /// <summary>
        /// Holds the license holders, keyed by ClientDetails_Class.ID with ClientDetails_Class
        /// values. It is separate from the socket list in _textTcpServer, which is indexed by
        /// connection, so one holder can survive its socket closing.
        /// </summary>
        System.Collections.Hashtable _connectedClients = new System.Collections.Hashtable( 256 );
        
        ServerSettings_Class _serverSettings = new ServerSettings_Class();
        /// <summary>
        /// Set true when StartListening starts and false by StopListening. It is read once per
        /// pass, so a stop takes effect only after the current pass.
        /// </summary>
        bool _keepListening;

        Logging_Class _debugLog = new Logging_Class();
        System.Diagnostics.EventLog _eventLog;
        bool _forceLogToConsole;
        

        /// <summary>
        /// Only handed to the debug log inside Load, so it must be set before Load is called.
        /// </summary>
        public System.Diagnostics.EventLog EventLog
        {
            set { _eventLog = value; }
        }

        /// <summary>
        /// Read only in Load, where it adds Console to the configured targets. Changing it later
        /// has no effect.
        /// </summary>
        public bool ForceLogToConsole
        {
            get { return _forceLogToConsole; }
            set { _forceLogToConsole = value; }
        }


        /// <summary>
        /// load variables and check for presence of licence before starting up
        /// </summary>
        public int Load()
        {
            // Stays at this value when the common data folder does not exist. Load returns 0 on
            // success, 2 when the license file is missing and 3 when the data folder is absent.
            int result = 13816; // unknown error
            string error_description = "Unknown error during load";

            // load server settings
            _serverSettings.Load( ServerSettings_Class.DefaultConfigFilePath() );

            

            // configure the logging
            _debugLog.EventLog           = _eventLog;
            _debugLog.MaxSeverityLevel   = _serverSettings.MaxLogSeverity;
            _debugLog.Target             = _serverSettings.LogTarget;

            if ( _forceLogToConsole )
                _debugLog.Target = _debugLog.Target | MessageTarget.Console;


            _debugLog.FilePath           = _serverSettings.LogFile;

            // The common data folder is only checked, never created, and every later step depends
            // on it. The log folder and data folder below it are created when missing.
            if ( Directory.Exists( _serverSettings.CommonDataPath ) )
            {
                // Log folder creation and rotation run only when File is among the targets, so
                // console-only logging touches no files here.
                if ( ( _debugLog.Target & MessageTarget.File ) == MessageTarget.File )
                {
                    // check log folder exists
                    if ( !Directory.Exists( _serverSettings.LogFolder ) )
                    {
                        Directory.CreateDirectory( _serverSettings.LogFolder );
                        _debugLog.LogMessage( String.Format( "Created missing log folder '{0}'", _serverSettings.LogFolder ), MessageSeverity.InfoNormal );

                    }

                    // Rotation runs before anything is written this run, so each start begins a
                    // fresh log and keeps seven files.
                    RotateLogs( _serverSettings.LogFile, 7 );
                }

                _debugLog.LogMessage( System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + ' ' + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version, MessageSeverity.InfoNormal);
                
                _debugLog.LogMessage( "Server Name: " + GetServerNameWithDomain(), MessageSeverity.InfoNormal  );
                
                // check data folder exists
                if ( !Directory.Exists(_serverSettings.ServerDataPath) )
                {
                    Directory.CreateDirectory( _serverSettings.ServerDataPath );
                    _debugLog.LogMessage(String.Format("Created missing server data folder '{0}'", _serverSettings.ServerDataPath), MessageSeverity.InfoNormal);
                }


                // Existence is checked again after the create attempt, before the license file is
                // looked for.
                if ( Directory.Exists( _serverSettings.ServerDataPath ) )
                {
                    if ( File.Exists( _serverSettings.FilePath ) )
                    {
                        // dump the startup arguments to the log
                        string[] startup_args = Helper_Functions.SplitExtended( _serverSettings.ToCSV(), ',', true, -1, false );

                        // Splitting the settings CSV with quote handling yields the five "Label:
                        // value" texts without quotes, and each is logged as its own line.
                        foreach ( string text in startup_args )
                            _debugLog.LogMessage( text, MessageSeverity.InfoNormal );


                        _debugLog.LogMessage( "Server Load completed successfully", MessageSeverity.InfoNormal );


                        // Success is reported only when the license file is present. Its contents
                        // are not read here.
                        return 0;
                    }

                    error_description = String.Format( "License file '{0}' is missing. The server will now halt.", _serverSettings.FilePath );
                    result = 2; // file not found
                }
                else
                {
                    error_description = String.Format( "Failed to create server data folder '{0}'. The server will now halt.", _serverSettings.ServerDataPath );
                    result = 3; // folder does not exist, failed to create
                }
            }
            // Every non-zero result is logged at WarnSevere with its description before returning.
            _debugLog.LogMessage( error_description, MessageSeverity.WarnSevere );

            return result;
        }

        /// <summary>
        /// Shifts numbered copies of the log file up by one and drops the oldest. For Debug.log and
        /// 7 it uses Debug.log, Debug(2).log ... Debug(7).log: it deletes (7), then moves (6) to
        /// (7), down to Debug.log to (2).
        /// </summary>
        private void RotateLogs( string log_file_path, int logs_to_retain )
        {
            // build up a list of possible log file paths
            string[] log_files = new string[ logs_to_retain ];
            // Index 0 is the live log. Index i gets the number i+1 inserted before the extension.
            for ( int index = 0; index < logs_to_retain; index++ )
            {
                if ( index == 0 )
                    log_files[ index ] = log_file_path;
                else
                    log_files[ index ] = Path.Combine( Path.GetDirectoryName( log_file_path ), Path.GetFileNameWithoutExtension( log_file_path ) + String.Format( "({0}){1}", index + 1, Path.GetExtension( log_file_path ) ) );
            }

            // delete the oldest (if need be)
            if ( File.Exists( log_files[ log_files.GetUpperBound( 0 ) ] ) )
                File.Delete( log_files[ log_files.GetUpperBound( 0 ) ]);

            // rename the other logs
            for ( int index = logs_to_retain - 1; index > 0; index-- )
            {
                // Moving from the oldest end down keeps each destination free, since File.Move
                // throws when the target exists. A missing file leaves a gap and is skipped.
                if ( File.Exists( log_files[ index - 1 ] ) )
                    File.Move( log_files[ index - 1 ], log_files[ index ] );
            }
        }


        /// <summary>
        /// Blocks the calling thread until StopListening is called. An exception inside the loop is
        /// logged and the next pass runs; one thrown before the loop, such as when binding the port
        /// fails, is logged and ends the method.
        /// </summary>
        public void StartListening()
        {
            try
            {
                bool known_command = false;
                // Only read after a name matched, and each match overwrites it, so this starting
                // value does not carry over between requests.
                ServerCommands cmd_code = ServerCommands.Grab;
                string raw_input = "";

                // An empty host resolves to IPAddress.Any, so the server listens on every IPv4
                // interface on the configured port.
                _textTcpServer = new GalmeVik.Net.NonBlockingTextTcpSocketServer( "", _serverSettings.ListenOnPort );


                // Up to 32 connection attempts can queue between passes before the accept loop
                // drains them.
                _textTcpServer.Listen( 32 );
                _keepListening = true;

                _debugLog.LogMessage( "Server now listening on port " + _serverSettings.ListenOnPort.ToString(), MessageSeverity.InfoNormal );


                // load the file containing the connected clients
                LoadConnectedClients();


                while ( _keepListening )
                {
                    try
                    {

                        // connect up any pending connection requests
                        int new_client = _textTcpServer.ConnectPendingClients();
                        // ConnectPendingClients returns -1 when no connection is waiting,
                        // otherwise the new socket's index. Repeating it accepts every queued
                        // connection in one pass.
                        while ( new_client > -1 )
                            new_client = _textTcpServer.ConnectPendingClients();


                        // ClientCount is read again on each iteration because DisconnectClient
                        // shrinks the list. The socket that shifts into the freed index is read on
                        // the next pass.
                        for ( int index = 0; index < _textTcpServer.ClientCount; index++ )
                        {
                            // listen to each client and send out a reply
                            if ( _textTcpServer.Client( index ).PollReceive( ref raw_input, 0 ) )
                            {
                                // A socket can poll readable with no bytes available when the peer
                                // has closed. Receive then returns "", which is treated as a
                                // disconnect.
                                if ( raw_input.Length > 0 )
                                {
                                    // try and extract the request's command
                                    known_command = false;
                                    // For "[heartbeat(...)]" this yields "heartbeat". Anything not
                                    // bracketed, or without '(', yields "" and so matches no
                                    // command.
                                    string command_text = ExtractCommandName( raw_input );

                                    // The index in CommandNames is cast straight to
                                    // ServerCommands, so the enum order must follow the array
                                    // order. Matching ignores case.
                                    for ( int cmd_index = 0; cmd_index < Helper_Functions.CommandNames.Length && !known_command; cmd_index++ )
                                    {
                                        known_command = command_text.Equals( Helper_Functions.CommandNames[ cmd_index ], StringComparison.InvariantCultureIgnoreCase );

                                        if ( known_command )
                                            cmd_code = ( ServerCommands ) cmd_index;
                                    }

                                    // generate the reply
                                    bool request_passed = false;

                                    string response = "";  // the text to send back

                                    if ( known_command )
                                    {
                                        // The payload starts after '[', the name and '(', hence
                                        // +2. Its length drops those and the closing ")]", hence
                                        // +4. For "[grab(x)]", 9 characters long, the start is 6
                                        // and the length 1, giving "x".
                                        ClientDetails_Class client_details = ClientDetails_Class.FromCSV( raw_input.Substring( command_text.Length + 2, raw_input.Length - ( command_text.Length + 4 )  ) );
                                        string[] optional_parameters = GetOptionalParameters( raw_input.Substring( command_text.Length + 2, raw_input.Length - ( command_text.Length + 4 ) ), client_details );

                                        // A returning holder's stored object replaces the parsed
                                        // one. The LastCheck update below then lands on the table
                                        // entry, and its ConnectedSince is kept.
                                        bool already_connected = _connectedClients.ContainsKey( client_details.ID );

                                        if ( already_connected )
                                            client_details = (ClientDetails_Class) _connectedClients[ client_details.ID ];

                                        // Every known command from a stored holder refreshes its
                                        // LastCheck, which is what keeps it from being pruned. A
                                        // new client's object only counts once Grab adds it.
                                        client_details.LastCheck = System.DateTime.Now;

                                        // A request passes unless a handler sets this false. A
                                        // command with no case below replies ok with an empty
                                        // response.
                                        request_passed = true;

                                        switch ( cmd_code )
                                        {
                                            // add to connect clients if we have clients left, reply with the file text
                                            case ServerCommands.Grab:
                                                response = GrabLicense( already_connected, optional_parameters, client_details, ref request_passed );
                                                break;

                                            case ServerCommands.Heartbeat:
                                                // A heartbeat needs no work beyond the LastCheck
                                                // refresh above. The reply just echoes the stored
                                                // record.
                                                if ( already_connected )
                                                    response = client_details.ToCSV();
                                                else
                                                {
                                                    response = "Not Connected";
                                                    request_passed = false;
                                                }
                                                break;

                                            // remove from connected clients, reply with CSV of client
                                            case ServerCommands.Release:
                                                if ( already_connected )
                                                {
                                                    response = client_details.ToCSV();
                                                    // The entry is removed before saving, so the cache
                                                    // file no longer holds this client.
                                                    _connectedClients.Remove( client_details.ID );

                                                    SaveConnectedClients();

                                                    _debugLog.LogMessage(String.Format("Client '{0}' Releasing License. {1} in use.", client_details.ID, _connectedClients.Count), MessageSeverity.InfoNormal);
                                                }
                                                else
                                                {
                                                    response = "Not Connected";
                                                    request_passed = false;
                                                }
                                                break;

                                            // return the server info string
                                            case ServerCommands.ServerInfo:
                                                response = GetServerInfo();
                                                break;

                                            // return the license file details, no clients connected
                                            case ServerCommands.GetFile:
                                                // Passing already_connected lets the count leave out
                                                // the caller's own license.
                                                response = GetFile( already_connected );
                                                break;

                                            // return a CSV ecnoded list of connected clients
                                            case ServerCommands.ListClients:
                                                response = GetClientList();
                                                break;

                                            case ServerCommands.Test:
                                                response = "polo";
                                                break;
                                        }
                                    }
                                    else
                                        // if we don't have a command then return an unknown command error
                                        response = "Unknown Command";
                                    
                                    // reply
                                    string result;
                                    // The reply wraps the response as [command_ok(response)] or
                                    // [command_fail(response)]. Unrecognised input has an empty
                                    // command name and gets "[_fail(Unknown Command)]".
                                    if ( request_passed )
                                        result = "ok";
                                    else
                                        result = "fail";

                                    _textTcpServer.Client( index ).Send( "[" + command_text + "_" + result + "(" + response + ")]" );

                                    // Log lines use the socket's current index, which can change
                                    // once an earlier socket disconnects.
                                    _debugLog.LogMessage( String.Format( "{0}: {1}", index, raw_input ), MessageSeverity.InfoDetail);
                                    _debugLog.LogMessage( String.Format( "{0}: {1}", index, "[" + command_text + "_" + result + "(" + response + ")]" ), MessageSeverity.InfoDetail);
                                }
                                else
                                {
                                    // Closes and removes the socket only. A license it held stays
                                    // in the table until Release or pruning.
                                    _textTcpServer.DisconnectClient( index );
                                    _debugLog.LogMessage( String.Format( "Client {0} disconnected.", index ), MessageSeverity.InfoDetail);
                                }
                            }
                        }

                        // Pruning runs every pass, about every 100 ms, so a silent holder goes
                        // shortly after its 20 minutes end.
                        KillZombies();

                        // Skipping the sleep once a stop is requested lets the loop end at once.
                        if ( _keepListening )
                            System.Threading.Thread.Sleep( new TimeSpan( 0, 0, 0, 0, 100 ) );
                    }
                    catch ( Exception e )
                    {
                        // An exception from any request abandons the rest of that pass. The next
                        // pass starts after the catch.
                        _debugLog.LogMessage( e.Message, MessageSeverity.ErrorSevere);
                    }
                }

                // Once the loop ends, the listener disconnects and the table is saved before being
                // cleared, so the next start can reload holders that are still fresh.
                _textTcpServer.Disconnect();
                SaveConnectedClients();
                _connectedClients.Clear();

            }
            catch ( Exception e )
            {
                _debugLog.LogMessage(e.Message, MessageSeverity.ErrorSevere);
            }
        }

        private void KillZombies()
        {
            // The keys are copied first because removing from a Hashtable while enumerating its
            // own Keys makes the enumerator throw InvalidOperationException.
            System.Collections.ArrayList keys = new System.Collections.ArrayList( _connectedClients.Keys );

            ClientDetails_Class client;
            foreach ( string key in keys )
            {
                client = (ClientDetails_Class) _connectedClients[ key ];

                if ( client.LastCheck.AddMinutes( _ZOMBIE_MINUTES ) <= System.DateTime.Now )
                {
                    _debugLog.LogMessage( "Removing client " + client.ID + " as it has not communicated in the last " + _ZOMBIE_MINUTES.ToString() + " minutes", MessageSeverity.InfoNormal);
                    _connectedClients.Remove( client.ID );
                }
            }
        }


        /// <summary>
        /// EXPECTS command to be formatted [Command_(STUFF....)]
        /// </summary>
        /// <returns></returns>
        private string ExtractCommandName( string command_text )
        {
            // Returns the text between '[' and the first '('. For example, "[listclients()]" gives
            // "listclients". Input not wrapped in brackets, or with no '(', gives "".
            string command_name = "";


            if ( command_text.StartsWith( "[" ) && command_text.EndsWith( "]" ) )
            {
                int start_index = command_text.IndexOf( '(' );
                if ( start_index > -1 )
                    command_name = command_text.Substring( 1, start_index - 1 );
            }

            return command_name;
        }

        private string GetServerInfo()
        {
            // Builds "Server Info", the quoted server name, and then the five quoted settings
            // fields.
            return ( "\"Server Info\",\"Server Name: " + GetServerNameWithDomain() + "\"," + _serverSettings.ToCSV() );
        }


        /// <summary>
        /// Gives "domain\machine" when the machine has a domain. It gives the bare machine name
        /// when the domain is empty or the lookup throws.
        /// </summary>
        internal static string GetServerNameWithDomain()
        {
            try
            {
                string domain_name = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                if ( domain_name.Length > 0 )
                    return domain_name + @"\" + System.Environment.MachineName;
            }
            catch ( Exception )
            {
            }
            return System.Environment.MachineName;
        }
        

        /// <summary>
        /// Only the first line of the license file is returned. A missing file or a read error
        /// gives "".
        /// </summary>
        private string GetFileText()
        {
            string result = "";
            if ( File.Exists( _serverSettings.FilePath ) )
            {
                try
                {
                    TextReader input_file = new StreamReader( _serverSettings.FilePath );
                    result = input_file.ReadLine();
                    input_file.Close();
                }
                catch ( Exception )
                {
                    result = "";
                }
            }

            return result;
        }

        // return the license file details + 1 for the current client
        private string GetFile(bool already_connected)
        {
            // A caller that already holds a license is left out of the count. With three holders
            // including the caller, the data ends in ".2".
            int clients = _connectedClients.Count;

            if ( already_connected )
                clients--;

            string data = GetFileText() + "." + clients.ToString();

            // The reply is two quoted fields: the license text with its count, then the server
            // name.
            return Helper_Functions.QuoteString( data ) + "," + Helper_Functions.QuoteString( GetServerNameWithDomain() );
        }


        // return a string representing the connected clients as a CSV
        private string GetClientList()
        {
            // Slot 0 holds the header and each holder fills one more slot. Each whole CSV line is
            // quoted again, so its inner quotes are doubled and a reader must split twice. Holder
            // order follows the Hashtable and is not fixed.
            string[] output = new string[_connectedClients.Count + 1];
            int index = 0;


            output[0] = Helper_Functions.QuoteString( ClientDetails_Class.HeaderCSV() );

            foreach ( ClientDetails_Class client in _connectedClients.Values )
            {
                index++;
                output[index] = Helper_Functions.QuoteString( client.ToCSV() );
            }

            return String.Join( ",", output );
        }


        // returns the parameters that follow the client details sections
        private string[] GetOptionalParameters( string parameter_string, ClientDetails_Class client_details )
        {
            // count the client details sections
            int client_section_count = Helper_Functions.SplitExtended( client_details.ToCSV(), ',', true, -1, false ).Length;

            // The same quote-aware split as FromCSV, so the first five fields line up with the
            // record just parsed.
            string[] params_array = Helper_Functions.SplitExtended( parameter_string, ',', true, -1, false );

            // The client section is always five fields, since ToCSV writes five quoted fields.
            // Max(0, …) gives an empty array when the payload has five fields or fewer; a sixth
            // field becomes optional_parameters[0].
            string[] results = new string[ Math.Max( 0, params_array.Length - client_section_count ) ];
            int result_index = 0;

            for ( int index = client_section_count; index < params_array.Length; index++ )
            {
                results[ result_index ] = params_array[ index ];
                result_index++;
            }

            return results;
        }


        /// <summary>
        /// The first optional parameter must be the license file's first line followed directly by
        /// an integer limit. With file text "ABC", the parameter "ABC12" gives a limit of 12.
        /// Anything else fails.
        /// </summary>
        private string GrabLicense(bool already_connected, string[] optional_parameters, ClientDetails_Class client_details, ref bool command_succeeded)
        {
            // read file
            // if possible add client to connected clients
            // return the text to send back

            string file_data = GetFileText();

            if (optional_parameters.Length > 0 && optional_parameters[0].StartsWith(file_data) && optional_parameters[0].Length > file_data.Length)
            {
                // append the correct number of clients
                string client_data = optional_parameters[0].Substring( file_data.Length );

                if ( Helper_Functions.isInt32( client_data ) )
                {
                    int client_count = int.Parse( client_data );

                    // A new client is admitted while fewer than the limit are held. A current
                    // holder passes while the count is at or under the limit, since its own entry
                    // counts. With a limit of 3 and three holders, a newcomer fails but a holder's
                    // repeat grab succeeds.
                    if ( already_connected && _connectedClients.Count <= client_count || !already_connected && _connectedClients.Count < client_count )
                    {                                           
                        _debugLog.LogMessage( "Connected Clients: " + _connectedClients.Count.ToString() + "   Client Limit: " + client_count.ToString(), MessageSeverity.InfoDetail );

                        if ( !already_connected )
                        {
                            // LastCheck was just set to now, so the license counts as held from
                            // this request.
                            client_details.ConnectedSince = client_details.LastCheck;
                            _connectedClients.Add( client_details.ID, client_details );
                            SaveConnectedClients();
                            _debugLog.LogMessage( String.Format( "Client '{0}' Grabbing License {1} of {2}", client_details.ID, _connectedClients.Count, client_count ), MessageSeverity.InfoNormal );
                        }

                        return client_details.ToCSV();
                    }
                    else
                    {
                        _debugLog.LogMessage( String.Format( "Client '{0}' Failed to acquire license - all {2} are currently in use by {1} client(s)", client_details.ID, _connectedClients.Count, client_count ), MessageSeverity.InfoNormal );

                        // clear the connection cache if there are too many connected clients
                        if ( _connectedClients.Count > client_count )
                            _connectedClients.Clear();

                        command_succeeded = false;
                        return "Failed to acquire license - all are currently in use";
                    }
                }
            }

            // No parameter, a prefix that does not match, or a non-integer limit all end here.
            command_succeeded = false;
            return "Failed to acquire license";
        }


        /// <summary>
        /// Attempt to load a cached connection list
        /// Returns true if successful
        /// logs the error if there is one
        /// </summary>
        /// <returns></returns>
        bool LoadConnectedClients()
        {
            // attempt to load client cache file
            try
            {
                // only attempt to load from client cache file if one exists
                if ( File.Exists( _serverSettings.ClientFilePath ) )
                {
                    _debugLog.LogMessage( "Loading Client Cache", MessageSeverity.InfoNormal );
                    TextReader input_file = new StreamReader( _serverSettings.ClientFilePath );
                    // The whole file is trimmed before splitting on '\n', so no blank last entry
                    // appears. Lines that are blank after TrimEnd are skipped.
                    string input_text = input_file.ReadToEnd().Trim();
                    string[] clients = input_text.Split( new char[] { '\n' } );

                    input_file.Close();


                    ClientDetails_Class client;
                    foreach ( string entry in clients )
                    {
                        // reload every client to make it all 24 hour in format
                        if ( entry.TrimEnd().Length > 0 )
                        {
                            // Every entry is rebuilt from its CSV and kept only if its LastCheck
                            // lies within the last 20 minutes and not in the future. A duplicate
                            // ID makes Hashtable.Add throw, which ends loading; the entries
                            // already added stay.
                            client = ClientDetails_Class.FromCSV( entry );

                            // if the check time is in the last ZOMBIE_MINUTES minutes, and not in the future, ie server time != client time
                            if ( DateTime.Now.AddMinutes( -_ZOMBIE_MINUTES ) < client.LastCheck && DateTime.Now > client.LastCheck )
                                _connectedClients.Add( client.ID, client );
                        }
                    }
                }

            }
            catch ( Exception e )
            {
                _debugLog.LogMessage( "Error: " + e.Message, MessageSeverity.ErrorSevere);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Attempt to save a cached connection list
        /// Returns true if successful
        /// logs the error if there is one
        /// </summary>
        /// <returns></returns>
        bool SaveConnectedClients()
        {
            // attempt to save client cache file
            try
            {
                // Writes one CSV line per holder joined by '\n', the form LoadConnectedClients
                // reads back. Any failure is logged and returns false.
                string[] client_array = new string[_connectedClients.Count];

                int index = 0;
                foreach ( System.Collections.DictionaryEntry entry in _connectedClients )
                {
                    ClientDetails_Class client = (ClientDetails_Class) entry.Value;

                    client_array[index] = client.ToCSV();
                    index++;
                }


                if ( _connectedClients.Count > 0 )
                {
                    // Passing false overwrites the file. The using block closes it even when Write
                    // throws.
                    using ( TextWriter output_file = new StreamWriter( _serverSettings.ClientFilePath, false ) )
                        output_file.Write( String.Join( "\n", client_array ) );
                }
                else
                {
                    // remove the old client file
                    if ( File.Exists( _serverSettings.ClientFilePath ) )
                        File.Delete( _serverSettings.ClientFilePath );
                }
            }
            catch ( Exception e )
            {
                _debugLog.LogMessage( "Error: " + e.Message, MessageSeverity.ErrorSevere);
                return false;
            }

            return true;
        }
        

        public void StopListening()
        {
            // Only clears the flag. Because StartListening blocks its own thread, this must be
            // called from another thread, and the loop stops after its current pass.
            _keepListening = false;
        }
    }
}
