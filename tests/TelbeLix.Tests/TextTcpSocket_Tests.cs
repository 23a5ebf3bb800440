/*
 * Checks that a reply arriving in two pieces through BlockingTextTcpSocketClient reads back whole
 * when the two receives are joined.
 */
using System.Net;
using System.Net.Sockets;
using GalmeVik.Net;
using Xunit;

namespace TelbeLix.Tests
{
    public class TextTcpSocket_Tests
    {
        [Fact]
        public void Text_read_in_two_pieces_keeps_a_character_split_between_them()
        {
            TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
            listener.Start();
            BlockingTextTcpSocketClient client = new BlockingTextTcpSocketClient( "127.0.0.1", ( (IPEndPoint) listener.LocalEndpoint ).Port );
            Assert.True( client.Connect() );

            using ( Socket peer = listener.AcceptSocket() )
            {
                // The bytes come from the client's own TextEncoding, so decoding both pieces
                // should give back the same text.
                byte[] reply = client.TextEncoding.GetBytes( "[marco_ok(polo)]" );
                string first = "", second = "";

                // Only the first 5 bytes are sent before the first receive; the rest follow before
                // the second.
                peer.Send( reply, 0, 5, SocketFlags.None );
                client.PollReceive( ref first, 10000 );
                peer.Send( reply, 5, reply.Length - 5, SocketFlags.None );
                client.PollReceive( ref second, 10000 );
                Assert.Equal( "[marco_ok(polo)]", first + second );
            }
            client.CloseAndDestroy();
            listener.Stop();
        }
    }
}
