using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;


namespace GalmeVik.Net
{
    /// <summary>
    /// Basic Sockets Wrapper for Text based TCP
    /// 
    /// Offers:
    ///   BlockingTextTcpSocketClient        BLOCKING        TEXT CLIENT       TCP
    ///   NonBlockingTextTcpSocketServer     NON BLOCKING    TEXT SERVER       TCP
    /// 
    /// Send and Receive text using TCP Sockets
    /// </summary>
    class TextTcpSocket
    {
        protected System.Net.EndPoint _serverEndPoint;
        protected System.Net.Sockets.Socket TcpSocket;


        /// <summary>
        /// Create an unconnected socket using the TCP protocol
        /// </summary>
        /// <param name="ip_or_hostname">localhost, ip: 192.168.1.100 or a hostname</param>
        /// <param name="server_port">The destination port the socket will listen to</param>
        public TextTcpSocket( string ip_or_hostname, int server_port )
            : this( ip_or_hostname, AddressFamily.InterNetwork, server_port )
        {
        }


        /// <summary>
        /// Create an unconnected socket using the TCP protocol
        /// </summary>
        /// <param name="ip_or_hostname">localhost, ip: 192.168.1.100 or a hostname</param>
        /// <param name="address_family">The socket's address family (Do we want to use IPv6?)</param>
        /// <param name="server_port">The destination port the socket will listen to</param>
        public TextTcpSocket( string ip_or_hostname, AddressFamily address_family, int server_port )
            : this( new IPEndPoint( IpOrHostToIPAddress( ip_or_hostname, address_family ), server_port ) )
        {
        }



        /// <summary>
        /// The server socket
        /// </summary>
        /// <param name="server_end_point"></param>
        public TextTcpSocket( EndPoint server_end_point )
        {
            _serverEndPoint = server_end_point;
            TcpSocket = new System.Net.Sockets.Socket( _serverEndPoint.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp );
        }

        /// <summary>
        /// Used when accepting or creating a client from
        /// </summary>
        /// <param name="tcp_socket"></param>
        public TextTcpSocket( Socket tcp_socket )
        {
            TcpSocket = tcp_socket;
        }

        // -----------------------------------------------------

        private byte[] _receiveBuffer = new byte[ 1024 ];   // buffer to put out received bytes into
        private System.Text.Encoding _textEncoding = System.Text.Encoding.Unicode;  // what encoding we use for text messages
        private System.Text.Decoder _textDecoder = System.Text.Encoding.Unicode.GetDecoder();  // keeps a character split between reads

        protected string _errorDescription = "";


        // ********************************************
        //  Properties

        public System.Text.Encoding TextEncoding
        {
            get { return _textEncoding; }
            set { _textEncoding = value; _textDecoder = value.GetDecoder(); }
        }

        public EndPoint ServerEndPoint
        {
            get { return _serverEndPoint; }
        }

        // ********************************************
        //  Methods

        public string Receive()
        {
            int bytes_to_read = TcpSocket.Available;


            int receive_length = 0;
            int bytes_received = 0;
            string raw_results = "";
            char[] received_chars = new char[ _textEncoding.GetMaxCharCount( _receiveBuffer.Length ) ];

            // While there are bytes to read from the socket
            while ( bytes_to_read > 0 )
            {
                // Use the socket's blocking receive method.  No need to do anymore polling here as we will only
                // attempt to receive once we know there is data to be received.
                receive_length = Math.Min( _receiveBuffer.Length, bytes_to_read );

                bytes_received = TcpSocket.Receive( _receiveBuffer, 0, receive_length, SocketFlags.Partial );

                // check at least one character has arrived
                if ( bytes_received > 0 )
                    raw_results += new string( received_chars, 0, _textDecoder.GetChars( _receiveBuffer, 0, bytes_received, received_chars, 0 ) );

                // Subtract the bytes we just read from the total bytes to read
                bytes_to_read -= bytes_received;
            }

            return raw_results;
        }


        public bool PollReceive( ref string received_text, int poll_timeout_milliseconds )
        {
            if ( TcpSocket.Poll( poll_timeout_milliseconds * 1000, SelectMode.SelectRead ) )
            {
                received_text = Receive();
                return true;
            }

            return false;
        }


        public int Send( string text_to_send )
        {
            return TcpSocket.Send( _textEncoding.GetBytes( text_to_send ) );
        }


        public void Disconnect()
        {
            try
            {
                TcpSocket.Disconnect( false );
            }
            catch ( Exception )
            {
            }
        }
        
        public void CloseAndDestroy()
        {
            try
            {
                TcpSocket.Shutdown( SocketShutdown.Both );
            }
            catch ( Exception )
            {
            }
            TcpSocket.Close();
        }


        /// <summary>
        /// sets Internal Error Description if anything goes wrong
        /// </summary>
        public string ErrorDescription
        {
            get { return _errorDescription; }
        }


        /// <summary>
        /// If hostname given, will find the first address matching the address family (IPv4 or IPv6)
        /// </summary>
        /// <param name="ip_or_hostname">can be an ip address, a hostname or localhost; an empty string gives any address</param>
        static public IPAddress IpOrHostToIPAddress( string ip_or_hostname, AddressFamily address_family )
        {
            if ( ip_or_hostname == "" )
                return IPAddress.Any;


            IPAddress found_address = null;
            IPAddress[] addresses = System.Net.Dns.GetHostAddresses( ip_or_hostname );

            if ( addresses != null && addresses.Length > 0 )
            {
                for ( int index = 0; found_address == null && index < addresses.Length; index++ )
                    if ( addresses[ index ].AddressFamily == address_family )
                        found_address = addresses[ index ];
            }
            
            return found_address;
        }
    }



    class BlockingTextTcpSocketClient : TextTcpSocket
    {
        /// <summary>
        /// BLOCKING ONLY SOCKET
        /// This means that Send and Receive will BLOCK until they return.  This could be an issue if the port you are using 
        /// is expecting no reply...
        /// 
        /// No listening or incoming messages to be read.
        /// 
        /// This will be suitable for a client application or something to communicate just out.
        /// </summary>
        /// <param name="ip_or_hostname"></param>
        /// <param name="server_port"></param>
        public BlockingTextTcpSocketClient( string ip_or_hostname, int server_port )
            : base( ip_or_hostname, server_port )
        {
            TcpSocket.Blocking = true;
        }


        /// <summary>
        /// BLOCKING ONLY SOCKET
        /// This means that Send and Receive will BLOCK until they return.  This could be an issue if the port you are using 
        /// is expecting no reply...
        /// 
        /// No listening or incoming messages to be read.
        /// 
        /// This will be suitable for a client application or something to communicate just out.
        /// </summary>
        /// <param name="ip_or_hostname"></param>
        /// <param name="address_family"></param>
        /// <param name="server_port"></param>
        public BlockingTextTcpSocketClient( string ip_or_hostname, AddressFamily address_family, int server_port )
            : base( ip_or_hostname, address_family,  server_port )
        {
            TcpSocket.Blocking = true;
        }

        /// <summary>
        /// BLOCKING ONLY SOCKET
        /// This means that Send and Receive will BLOCK until they return.  This could be an issue if the port you are using 
        /// is expecting no reply...
        /// 
        /// No listening or incoming messages to be read.
        /// 
        /// This will be suitable for a client application or something to communicate just out.
        /// </summary>
        /// <param name="server_end_point"></param>
        public BlockingTextTcpSocketClient( EndPoint server_end_point )
            : base( server_end_point )
        {
            TcpSocket.Blocking = true;
        }



        /// <summary>
        /// Returns true if successful, otherwise use ErrorDescription to get the reason
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            try
            {
                TcpSocket.Connect( _serverEndPoint );
                _errorDescription = "";
                return true;
            }
            catch ( Exception e )
            {
                _errorDescription = "Connect Error: " + e.Message;
            }

            return false;
        }
    }


    class NonBlockingTextTcpSocketServer : TextTcpSocket
    {
        private System.Collections.ArrayList _connectedClients = new System.Collections.ArrayList();


        /// <summary>
        /// NON BLOCKING ONLY
        /// This means that Send and Receive will RETURN IMMEDIATELY without blocking.
        /// 
        /// This behaviour is suitable for use with a SERVER socket with a typed or repeating timer
        /// 
        /// </summary>
        /// <param name="ip_or_hostname"></param>
        /// <param name="server_port"></param>
        public NonBlockingTextTcpSocketServer( string ip_or_hostname, int server_port )
            : base( ip_or_hostname, server_port )
        {
            TcpSocket.Blocking = false;
            _connectedClients.Capacity = 256;
        }



        /// <summary>
        /// NON BLOCKING ONLY
        /// This means that Send and Receive will RETURN IMMEDIATELY without blocking.
        /// 
        /// This behaviour is suitable for use with a SERVER socket with a typed or repeating timer
        /// 
        /// </summary>
        /// <param name="ip_or_hostname"></param>
        /// <param name="address_family"></param>
        /// <param name="server_port"></param>
        public NonBlockingTextTcpSocketServer( string ip_or_hostname, AddressFamily address_family, int server_port )
            : base( ip_or_hostname, address_family, server_port )
        {
            TcpSocket.Blocking = false;
            _connectedClients.Capacity = 256;
        }

        /// <summary>
        /// NON BLOCKING ONLY
        /// This means that Send and Receive will RETURN IMMEDIATELY without blocking.
        /// 
        /// This behaviour is suitable for use with a SERVER socket with a typed or repeating timer
        /// 
        /// </summary>
        /// <param name="server_end_point"></param>
        public NonBlockingTextTcpSocketServer( EndPoint server_end_point )
            : base( server_end_point )
        {
            TcpSocket.Blocking = false;
            _connectedClients.Capacity = 256;
        }


        public void Listen( int max_pending_connections )
        {
            TcpSocket.Bind( _serverEndPoint );
            TcpSocket.Listen( max_pending_connections );
        }

        public bool PendingConnectionRequest()
        {
            return TcpSocket.Poll( 0, SelectMode.SelectRead );
        }


        public TextTcpSocket Client( int client_index )
        {
            return ( TextTcpSocket ) _connectedClients[ client_index ];
        }

        public int ClientCount
        {
            get { return _connectedClients.Count; }
        }

        /// <summary>
        /// If pending connection requests are present, add them to the list of connected clients.  
        /// 
        /// Returns the index of the new client
        /// </summary>
        /// <returns></returns>
        public int ConnectPendingClients()
        {
            int result = -1;

            if ( PendingConnectionRequest() )
                result = _connectedClients.Add( new TextTcpSocket( TcpSocket.Accept() ) );

            return result;
        }



        public void DisconnectClient( int client_index )
        {
            Client( client_index ).CloseAndDestroy();
            _connectedClients.RemoveAt( client_index );
        }
    }




}
