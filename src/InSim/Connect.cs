/*
 * Opens an InSim session with a simulator over TCP or UDP and then moves raw packets to and from
 * it. insimConnect records the transport choice in TCPmode, and from then on Close, Send and
 * Receive each pass the call to their TCP or UDP variant. Both connect paths retry about once a
 * second, send the ISI packet built by Encoder.ISI, and treat the first reply as a VER packet.
 * Product, Version and InSimVersion are filled from that reply, and connected is set to true.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using static InSim.Decoder;
using TcpConnection;

namespace InSim
{
    public class Connect
    {
        /// <summary>
        /// Filled in with the sender's address each time ReceiveUDP runs, because UdpClient.Receive
        /// writes the source endpoint back through the ref argument.
        /// </summary>
        internal IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);

        public bool connected = false;
        public int InSimVersion;
        public string Product;

        // For UDP mode
        private UdpClient uc;
        
        // For TCP mode
        private Connection tc;

        /// <summary>
        /// Set only by insimConnect, so the dispatching methods follow the transport chosen there.
        /// </summary>
        private bool TCPmode = false;

        public string Version;

        public void Close()
        {
            if (TCPmode) { CloseTCP(); return; }
            CloseUDP();
        }

        public void CloseTCP()
        {
            this.tc.Close();
        }

        public void CloseUDP()
        {
            this.uc.Close();
        }

        /// <summary>
        /// Stores the mode before connecting, so the later Send call inside the connect path
        /// already goes to the matching transport.
        /// </summary>
        public void insimConnect(string host, int port, string adminPassword, string mode, string nameApp, bool isLocal, bool TCPmode)
        {
            this.TCPmode = TCPmode;
            if (this.TCPmode) { insimConnectTCP(host, port, adminPassword, mode, nameApp, isLocal); return; }
            insimConnectUDP(host, port, adminPassword, mode, nameApp, isLocal);
        }

        public void insimConnectTCP(string host, int port, string adminPassword, string mode, string nameApp, bool isLocal)
        {
            int count = 0;
            int maximumTime = 40;
            Byte[] outMsg;
            tc = new Connection(host, port);

            Console.Write("Connecting");

            // The loop ends once tc.Connect succeeds. Because count++ compares before it
            // increments, the 42nd failed attempt is the one that rethrows, after about 41
            // one-second waits.
            while (true)
            {
                try
                {
                    tc.Connect();
                }
                catch
                {
                    if (count++ > maximumTime)
                    {
                        Console.WriteLine("");
                        // we only want to sleep if we're testing for lfs becoming ready
                        throw;
                    }
                    // sleep for 1 second
                    System.Threading.Thread.Sleep(1000);
                    Console.Write(".");
                    continue;
                }
                break;
            }

            Console.WriteLine("");

            Console.WriteLine("Connection OK");

            // Over TCP the ISI is sent with 0 as its second argument, where the UDP path puts its
            // local port.
            outMsg = Encoder.ISI(adminPassword, 0, 0, nameApp, isLocal);

            try
            {
                Send(outMsg, outMsg.Length);
            }
            catch
            {
                throw;
            }

            // Blocks until the first packet arrives and takes it as the version reply. The session
            // counts as connected only after this.
            VER pack = new VER(Receive());
            connected = true;
            Product = pack.Product;
            Version = pack.Version;
            InSimVersion = pack.InSimVersion;
        }

        public void insimConnectUDP(string host, int port, string adminPassword, string mode, string nameApp, bool isLocal)
        {
            Byte[] outMsg;
            Byte[] inMsg;

            int count = 0;
            int maximumTime = 40;

            Console.Write("Connecting");
            // Each pass makes a new UdpClient aimed at host and port. When no reply can be read,
            // that client is closed and the loop starts over with a fresh socket and local port.
            while (true)
            {
                try
                {
                    uc = new UdpClient(host, port);
                }
                catch
                {
                    throw;
                }

                // Get the ephemeral port opened by the connection, and send ISI via UDP
                int lfslocalport = ((IPEndPoint)uc.Client.LocalEndPoint).Port;
                // The ephemeral local port goes into the ISI so the replies come back to this
                // socket.
                outMsg = Encoder.ISI(adminPassword, lfslocalport, 0, nameApp, isLocal);

                try
                {
                    Send(outMsg, outMsg.Length);
                }
                catch
                {
                    throw;
                }

                try
                {
                    inMsg = Receive();
                }
                catch
                {
                    // Same limit as the TCP path: the 42nd receive that throws rethrows instead of
                    // retrying.
                    if (count++ > maximumTime)
                    {
                        Console.WriteLine("");
                        // we only want to sleep if we're testing for lfs becoming ready
                        throw;
                    }
                    // sleep for 1 second
                    System.Threading.Thread.Sleep(1000);
                    Console.Write(".");
                    uc.Close();
                    continue;
                }
                break;
            }
            Console.WriteLine("");
            Console.WriteLine("Connection OK");

            // connection success!
            VER pack = new VER(inMsg);
            connected = true;
            Product = pack.Product;
            Version = pack.Version;
            InSimVersion = pack.InSimVersion;
        }

        /// <summary>
        /// Reads the packet type from byte 1, so the packet needs at least two bytes. An unknown
        /// type such as 3 becomes "ISP_3" and then "3", because the first four characters are
        /// always removed.
        /// </summary>
        public string packetHead(Byte[] packet)
        {
            string packetname = Enum.GetName(typeof(TypePack), packet[1]);
            if (packetname == null) packetname = "ISP_" + packet[1];
            return (packetname.Remove(0, 4));
        }

        public Byte[] Receive()
        {
            if (TCPmode) { return ReceiveTCP(); }
            return ReceiveUDP();
        }

        public Byte[] ReceiveTCP()
        {
            return tc.GetPackFromInsimServer();
        }

        public Byte[] ReceiveUDP()
        {
            // Returns one whole datagram per call.
            return uc.Receive(ref remoteEP);
        }

        public void Send(Byte[] outMsg, int Length)
        {
            if (TCPmode) { SendTCP(outMsg, Length); return; }
            SendUDP(outMsg, Length);
        }

        public void SendTCP(Byte[] outMsg, int Length)
        {
            tc.SendToServer(outMsg, Length);
        }

        public void SendUDP(Byte[] outMsg, int Length)
        {
            uc.Send(outMsg, Length);
        }

        public uint verifyID(Byte[] packet)
        {
            return 0;
        }
    }
}
