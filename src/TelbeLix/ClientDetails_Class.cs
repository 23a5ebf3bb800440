/*
 * Holds one licensed client's identity and timestamps, and turns it into a line of five quoted CSV
 * fields or back again. ToCSV and FromCSV share the field order and the invariant timestamp
 * format, so a line written by one reads back through the other. HeaderCSV gives matching column
 * titles, and ID gives the lowercase key the server stores a record under.
 */
using System;
using System.Linq;
using GalmeVik.Net;

namespace TelbeLix
{
    class ClientDetails_Class
    {
        string  _computerName      = "";
        string  _domainName        = "";
        string  _userName          = "";
        DateTime _connectedSince;
        DateTime _lastCheck;

        // ***********************************
        // Properties

        public string ComputerName
        {
            get { return _computerName; }
            set { _computerName = value; }
        }

        public string DomainName
        {
            get { return _domainName; }
            set { _domainName = value; }
        }

        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }
        public DateTime ConnectedSince
        {
            get { return _connectedSince; }
            set { _connectedSince = value; }
        }

        public DateTime LastCheck
        {
            get { return _lastCheck; }
            set { _lastCheck = value; }
        }


        public string ID
        {
            get { return String.Format( "{0}\\{1}@{2}", _domainName, _userName, _computerName ).ToLower(); }
        }


        // ****************************************************
        // Static Methods


        // shared CSV export

        static public string HeaderCSV()
        {
            string[] the_string = new string[5];

            the_string[0] = Helper_Functions.QuoteString( "Computer Name" );
            the_string[1] = Helper_Functions.QuoteString( "User Domain" );
            the_string[2] = Helper_Functions.QuoteString( "User Name" );
            the_string[3] = Helper_Functions.QuoteString( "Connected Since" );
            the_string[4] = Helper_Functions.QuoteString( "Last Check" );

            return String.Join( ",", the_string );
        }


        public string ToCSV()
        {
            string[] the_string = new string[5];

            // QuoteString doubles any embedded quote, so a name that holds a comma or a quote
            // still reads back as one field.
            the_string[0] = Helper_Functions.QuoteString( _computerName );
            the_string[1] = Helper_Functions.QuoteString( _domainName );
            the_string[2] = Helper_Functions.QuoteString( _userName );
            // Invariant culture keeps '/' and ':' as separators on any locale, and HH gives
            // 24-hour time. Seconds are the finest unit kept, so milliseconds are lost on a round
            // trip.
            the_string[3] = Helper_Functions.QuoteString( String.Format( System.Globalization.CultureInfo.InvariantCulture, "{0:yyyy/MM/dd HH:mm:ss}", _connectedSince ) );
            the_string[4] = Helper_Functions.QuoteString( String.Format( System.Globalization.CultureInfo.InvariantCulture, "{0:yyyy/MM/dd HH:mm:ss}", _lastCheck ) );

            return String.Join( ",", the_string );
        }

        // shared CSV import

        static public ClientDetails_Class FromCSV( string csv_text )
        {
            ClientDetails_Class client = null;
            // With respect_quotes set, commas inside quotes do not split, enclosing quotes are
            // dropped and doubled quotes become one, which undoes ToCSV.
            string[] csv_Array = Helper_Functions.SplitExtended( csv_text, ',', true, -1, false );

            // Fewer than five fields returns null. Fields after the fifth are ignored here, so a
            // request can carry extra parameters after the record.
            if ( csv_Array != null && csv_Array.Length >= 5 )
            {
                client                  = new ClientDetails_Class();
                client.ComputerName     = csv_Array[0];
                client.DomainName       = csv_Array[1];
                client.UserName         = csv_Array[2];
                // ParseExact throws FormatException unless the text matches the pattern exactly,
                // so a bad timestamp throws instead of returning null.
                client.ConnectedSince   = DateTime.ParseExact( csv_Array[3], "yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture );
                client.LastCheck        = DateTime.ParseExact( csv_Array[4], "yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture );
            }

            return client;
        }
    }
}
