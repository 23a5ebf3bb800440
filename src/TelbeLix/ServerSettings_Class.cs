/*
 * Holds the server's paths, ports and logging options, starting from the field defaults and
 * overridden by the [Server] section of the configuration file beside the executable. Every path
 * derives from CommonDataPath: the log folder and server data folder sit under it, the license
 * file and client cache sit in the data folder, and the log file sits in the log folder. Load must
 * therefore run before the paths are used if the configuration changes commondatapath.
 */
using System;
using System.Linq;
using System.IO;

namespace TelbeLix
{
    class ServerSettings_Class
    {
        public const string CONFIG_FILE_NAME = "Authority.cfg";


        string _logFile         = "PriraTor_Authority_Debug.log";
        /// <summary>
        /// Kept unexpanded. The CommonDataPath getter expands it on every read.
        /// </summary>
        string _commonDataPath  = @"%PROGRAMDATA%\Northwind Software\PriraTor";
        string _serverDataFolder = "Authority";
        /// <summary>
        /// Constants, so Load can change neither the license file name nor the log folder name.
        /// </summary>
        const string _filePath        = "PriraTor.lic";
        const string _logFolder       = "Logs";

        string _clientFile      = "clients.dat";


        /// <summary>
        /// Only a failed Load sets this. Otherwise it stays "".
        /// </summary>
        string _errorDescription = "";
        MessageSeverity _maxLogSeverity = MessageSeverity.InfoNormal;
        /// <summary>
        /// Stays at MessageTarget's default value unless the configuration sets logtarget.
        /// </summary>
        MessageTarget _logTarget;


        /// <summary>
        /// These defaults are also the fallbacks Load uses when a port value is not an integer.
        /// </summary>
        int _listenOnPort = 32356;
        int _webPort = 5000;
        string _fileLogLevel = "Info";


        /// <summary>
        /// The configuration file sitting beside the executable
        /// </summary>
        public static string DefaultConfigFilePath()
        {
            // The configuration file is looked for in the application's folder, whatever the
            // current directory is.
            return Path.Combine( StartupContext.ApplicationPath, CONFIG_FILE_NAME );
        }

        
        /// <summary>
        /// The full license path will be the concatenation of C:\ProgramData\Northwind Software\PriraTor\Authority\ and _filePath
        /// </summary>
        public string FilePath
        {
            // The license file name is joined to ServerDataPath, so changing commondatapath moves
            // it.
            get { return Path.Combine( ServerDataPath, _filePath ); }
        }


        /// <summary>
        /// The full path to the log folder will be the concatenation of C:\ProgramData\Northwind Software\PriraTor\ and _logFolder
        /// </summary>
        public string LogFolder
        {
            get { return Path.Combine( CommonDataPath, _logFolder ); }
        }


        /// <summary>
        /// The full log file path will be the concatenation of the folder specified in _logFolder and _logFile
        /// </summary>
        public string LogFile
        {
            get { return Path.Combine( LogFolder, _logFile ); }
        }


        /// <summary>
        /// Full Authority folder: C:\%CommonApplicationData%Northwind Software\PriraTor\Authority
        /// Unseen to the clients that connect to this service; for data storage and rebooting uses
        /// </summary>
        public string ServerDataPath
        {
            get { return Path.Combine( CommonDataPath, _serverDataFolder ); }
        }


        public string ClientFilePath
        {
            get { return Path.Combine( ServerDataPath, _clientFile ); }

        }


        public string CommonDataPath
        {
            get
            {
                // Environment variables are expanded first. If %PROGRAMDATA% survives, the
                // variable is undefined, so the whole path is uppercased, that token becomes
                // %ALLUSERSPROFILE%, and it is expanded again.
                if ( !Environment.ExpandEnvironmentVariables( _commonDataPath ).ToUpper().Contains( "%PROGRAMDATA%" ) )
                    return Environment.ExpandEnvironmentVariables( _commonDataPath );

                return Environment.ExpandEnvironmentVariables( _commonDataPath.ToUpper().Replace( "%PROGRAMDATA%", "%ALLUSERSPROFILE%" ) );
            }

            set
            {
                // Stores the raw text. Expansion and the fallback happen on each read.
                _commonDataPath = value;
            }
        }

        public MessageSeverity MaxLogSeverity
        {
            get { return _maxLogSeverity; }
            set { _maxLogSeverity = value; }
        }

        public MessageTarget LogTarget
        {
            get { return _logTarget; }
            set { _logTarget = value; }
        }

        public int ListenOnPort
        {
            get { return _listenOnPort; }
        }

        public int WebPort
        {
            get { return _webPort; }
        }

        /// <summary>
        /// The NLog level name for the web host's log file
        /// </summary>
        public string FileLogLevel
        {
            get { return _fileLogLevel; }
        }


        /// <summary>
        /// Directory.CreateDirectory also creates missing parents and does nothing for a folder
        /// that exists, so repeat calls are harmless.
        /// </summary>
        public void CreateServerDirectories()
        {
            Directory.CreateDirectory( LogFolder );
            Directory.CreateDirectory( ServerDataPath );
        }

        /// <summary>
        /// Gives a text version of the server startup arguments
        /// </summary>
        /// <returns></returns>
        public string ToCSV()
        {
            // Gives five quoted "Label: value" fields. Load logs them one per line, and
            // GetServerInfo sends them to clients.
            string[] csv_Array = new string[ 5 ];

            csv_Array[ 0 ] = String.Format( "\"Common Data Path: {0}\"", CommonDataPath );
            csv_Array[ 1 ] = String.Format( "\"Server Data Path: {0}\"", ServerDataPath );
            csv_Array[ 2 ] = String.Format( "\"License File: {0}\"", FilePath );
            csv_Array[ 3 ] = String.Format( "\"Log File: {0}\"", LogFile );
            csv_Array[ 4 ] = String.Format( "\"Port: {0}\"", ListenOnPort );

            return String.Join( ",", csv_Array );
        }



        /// <summary>
        /// Reads the [Server] section of the configuration file, if present
        /// </summary>
        /// <param name="file_path"></param>
        /// <returns></returns>
        public bool Load( string file_path )
        {
            // A missing file leaves the defaults and returns true. Only an exception returns
            // false, with its message kept in ErrorDescription.
            try
            {
                if ( File.Exists( file_path ) )
                {

                    TextReader text_in;
                    text_in = new StreamReader( file_path );
                    // Splitting on '\n' and trimming each line below also removes the '\r' of CRLF
                    // line endings.
                    string[] the_Strings = text_in.ReadToEnd().Split( '\n' );

                    text_in.Close();

                    bool server_section = false;

                    for ( int index = 0; index < the_Strings.Length; index++ )
                    {
                        the_Strings[ index ] = the_Strings[ index ].Trim();

                        if ( the_Strings[ index ].Length > 0 )
                        {
                            // Server Sections
                            if ( the_Strings[ index ].StartsWith( "[" ) && the_Strings[ index ].EndsWith( "]" ) )
                            {
                                // Any bracketed line switches sections. Only [Server], in any
                                // letter case, enables settings, and lines before the first header
                                // are ignored.
                                server_section = the_Strings[ index ].Equals( "[Server]", StringComparison.InvariantCultureIgnoreCase );
                            }
                            // Settings
                            else if ( server_section && the_Strings[ index ].Contains( "=" ) && !the_Strings[ index ].StartsWith( "#" ) )
                            {
                                // Splitting only at the first '=' lets a value contain '='. The
                                // key is trimmed and lowercased, and unknown keys are ignored.
                                string[] setting = the_Strings[ index ].Split( new char[] { '=' }, 2 );

                                switch ( setting[ 0 ].TrimEnd().ToLower() )
                                {
                                    case "commondatapath":
                                        // Goes through the property, so the stored value is
                                        // expanded on later reads.
                                        CommonDataPath = setting[ 1 ].TrimStart();
                                        break;
                                    case "logtarget":
                                        _logTarget = StringToLogTarget( setting[ 1 ].TrimStart() );
                                        break;
                                    case "loglevel":
                                        // loglevel takes the severity's number. A non-numeric
                                        // value falls back to InfoNormal.
                                        _maxLogSeverity = ( MessageSeverity ) Helper_Functions.ForceToInt32( setting[ 1 ].TrimStart(), ( int ) MessageSeverity.InfoNormal );
                                        break;
                                    case "listenonport":
                                        // "ListenOnPort = abc" parses as no integer and keeps the
                                        // port at 32356.
                                        _listenOnPort = Helper_Functions.ForceToInt32( setting[ 1 ].TrimStart(), 32356 );
                                        break;
                                    case "webport":
                                        _webPort = Helper_Functions.ForceToInt32( setting[ 1 ].TrimStart(), 5000 );
                                        break;
                                    case "fileloglevel":
                                        // Kept as plain text. Nothing here checks it against a
                                        // level name.
                                        _fileLogLevel = setting[ 1 ].TrimStart();
                                        break;

                                }
                            }
                        }
                    }
                }

            }
            catch ( Exception e )
            {
                _errorDescription = e.Message;
                return false;
            }

            return true;
        }


        private MessageTarget StringToLogTarget( string target_list )
        {
            MessageTarget result = MessageTarget.None;

            // Spaces are removed and the text lowercased before splitting, so "File, Console"
            // gives "file" and "console", which OR together to File|Console. Unknown words are
            // skipped, and no match gives None.
            string[] options = target_list.Replace( " ", "" ).ToLower().Split( ',' );

            foreach ( string option in options )
            {
                switch ( option )
                {
                    case "file":
                    case "log":
                        result |= MessageTarget.File;
                        break;
                    case "console":
                        result |= MessageTarget.Console;
                        break;
                    case "event":
                    case "events":
                    case "eventlog":
                        result |= MessageTarget.EventLog;
                        break;
                }
            }
            
            return result;
        }


        /// <summary>
        /// returns String.Empty if there was no error
        /// </summary>
        public string ErrorDescription
        {
            get { return _errorDescription; }
        }
    }
}
