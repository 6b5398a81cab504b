/*
 * Opens a TCP connection to the host and exchanges whole packets over it. Connect must run first,
 * because SendToServer and GetPackFromInsimServer both use the stream it opens.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace TcpConnection
{
    /// <summary>
    /// The TCP transport to the game's host: packets are read whole, by their size byte.
    /// </summary>
    public class Connection
    {
        private string host;
        private int port;
        private TcpClient client;
        private NetworkStream stream;

        public Connection(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        public void Connect()
        {
            client = new TcpClient(host, port);
            stream = client.GetStream();
        }

        public void SendToServer(Byte[] packet, int Length)
        {
            stream.Write(packet, 0, Length);
        }

        /// <summary>
        /// The first byte is the packet's size and is kept at index 0, so the decoder's offsets
        /// match the wire. ReadByte returns -1 at end of stream, and a size of 0 is treated the
        /// same way. ReadExactly throws if the stream ends before size - 1 more bytes arrive.
        /// </summary>
        public Byte[] GetPackFromInsimServer()
        {
            int size = stream.ReadByte();
            if (size <= 0) throw new IOException("Connection closed by the host");
            Byte[] packet = new Byte[size];
            packet[0] = (Byte)size;
            stream.ReadExactly(packet, 1, size - 1);
            return packet;
        }

        public void Close()
        {
            client.Close();
        }
    }
}
