// Stand-in for the game's host (a Live for Speed server), which can't run here: it speaks InSim 4 on TCP
// and UDP at 127.0.0.1 (port from its argument, default 29999). It holds only the connections, players and
// track that its command lines build (the host, UCID 0, always there); it answers ISI with VER and the
// info requests TINY_SST, TINY_NCN and TINY_NPL from that state when ReqI isn't 0; each command line sends
// one packet; each packet received is printed as one line. Not the game: no simulation, no rules.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class LfsHost
{
    class Player { public int UCID, Flags, Laps; public long ETime; public string Car; }

    static readonly string[] tinyNames = { "NONE", "VER", "CLOSE", "PING", "REPLY", "VTC", "SCP", "SST", "GTH", "MPE", "ISM",
        "REN", "CLR", "NCN", "NPL", "RES", "NLP", "MCI", "REO", "RST", "AXI", "AXC" };
    readonly int port;
    readonly Action<string> print;
    readonly SortedDictionary<int, string[]> conns = new SortedDictionary<int, string[]>();  // UCID: user, nick, admin
    readonly SortedDictionary<int, Player> players = new SortedDictionary<int, Player>();
    string track = "BL1";
    int laps;
    TcpListener listener;
    UdpClient udp;
    NetworkStream tcp;
    IPEndPoint udpPeer;

    public LfsHost(int port, Action<string> print)
    {
        this.port = port;
        this.print = print;
        conns[0] = new[] { "", "Host", "1" };
    }

    public static void Main(string[] args)
    {
        LfsHost host = new LfsHost(args.Length > 0 ? int.Parse(args[0]) : 29999, Console.WriteLine);
        host.Start();
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            host.Command(line);
        host.Command("quit");
    }

    public void Start()
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        new Thread(Accept) { IsBackground = true }.Start();
        new Thread(ReceiveUdp) { IsBackground = true }.Start();
    }

    void Accept()
    {
        try
        {
            while (true)
            {
                NetworkStream stream = listener.AcceptTcpClient().GetStream();
                lock (conns) { tcp = stream; udpPeer = null; }
                new Thread(() => ReceiveTcp(stream)) { IsBackground = true }.Start();
            }
        }
        catch (Exception) { }
    }

    void ReceiveTcp(NetworkStream stream)
    {
        try
        {
            int size;
            while ((size = stream.ReadByte()) > 0)
            {
                byte[] packet = new byte[size];
                packet[0] = (byte)size;
                stream.ReadExactly(packet, 1, size - 1);
                Received(packet, null);
            }
        }
        catch (Exception) { }
    }

    void ReceiveUdp()
    {
        try
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] packet = udp.Receive(ref from);
                Received(packet, from);
            }
        }
        catch (Exception) { }
    }

    static string Str(byte[] p, int offset, int length)
    {
        length = Math.Max(0, Math.Min(length, p.Length - offset));
        int end = Array.IndexOf(p, (byte)0, offset, length);
        return Encoding.Latin1.GetString(p, offset, (end == -1 ? offset + length : end) - offset);
    }

    void Received(byte[] p, IPEndPoint from)
    {
        lock (conns)
        {
            if (from != null) udpPeer = from;
            // Received packets are only printed: unlike the game, this stub doesn't carry out an
            // MST command or show buttons. Of the TINY requests, it answers only SST, NCN and NPL,
            // so a PING gets no REPLY as it would from the game.
            switch (p[1])
            {
                case 1:
                    print("ISI " + Str(p, 28, 16) + " " + BitConverter.ToUInt16(p, 6));
                    if (p[2] != 0) Send(Ver(p[2]));
                    break;
                case 3:
                    print("TINY " + (p[3] < tinyNames.Length ? tinyNames[p[3]] : p[3].ToString()));
                    if (p[2] == 0) break;
                    if (p[3] == 7) Send(Sta(p[2]));
                    if (p[3] == 13) foreach (int ucid in conns.Keys) Send(Ncn(ucid, p[2]));
                    if (p[3] == 14) foreach (int plid in players.Keys) Send(Npl(plid, p[2]));
                    break;
                case 4: print("SMALL " + p[3] + " " + BitConverter.ToUInt32(p, 4)); break;
                case 8: print("SCC " + p[4] + " " + p[5]); break;
                case 13: print("MST " + Str(p, 4, 64)); break;
                case 14: print("MTC " + p[4] + " " + Str(p, 8, 64)); break;
                case 42: print("BFN " + p[3] + " " + p[4]); break;
                case 45: print("BTN " + p[3] + " " + p[4] + " " + Str(p, 12, p.Length - 12)); break;
                default: print("ISP " + p[1]); break;
            }
        }
    }

    void Send(byte[] packet)
    {
        if (udpPeer != null) udp.Send(packet, packet.Length, udpPeer);
        else if (tcp != null) tcp.Write(packet, 0, packet.Length);
    }

    // A packet of that size, type and ReqI, with the bytes given from offset 3 on.
    static byte[] P(int size, int type, int reqi, params int[] bytes)
    {
        byte[] p = new byte[size];
        p[0] = (byte)size; p[1] = (byte)type; p[2] = (byte)reqi;
        for (int i = 0; i < bytes.Length; i++) p[3 + i] = (byte)bytes[i];
        return p;
    }

    static void Text(byte[] p, int offset, int length, string text)
    {
        byte[] bytes = Encoding.Latin1.GetBytes(text);
        Array.Copy(bytes, 0, p, offset, Math.Min(bytes.Length, length - 1));
    }

    static void Put(byte[] p, int offset, long value, int bytes)
    {
        for (int i = 0; i < bytes; i++) p[offset + i] = (byte)(value >> (8 * i));
    }

    static int I(string s) { return int.Parse(s); }

    static long T(string time)
    {
        return (long)TimeSpan.ParseExact(time, new[] { @"m\:ss\.ff", @"h\:mm\:ss\.ff" }, CultureInfo.InvariantCulture).TotalMilliseconds;
    }

    byte[] Ver(int reqi)
    {
        byte[] p = P(20, 2, reqi);
        // Product, version and InSim version 4 are fixed here, while the game reports its own.
        Text(p, 4, 8, "0.5Z"); Text(p, 12, 6, "S2"); Put(p, 18, 4, 2);
        return p;
    }

    byte[] Sta(int reqi)
    {
        // Only the multiplayer flag, player and connection counts, race laps and track are filled
        // in; the game sets the rest of its state packet too.
        byte[] p = P(28, 5, reqi);
        Put(p, 8, 512, 2);  // ISS_MULTI
        p[12] = (byte)players.Count; p[13] = (byte)conns.Count; p[17] = (byte)laps;
        Text(p, 20, 6, track);
        return p;
    }

    byte[] Ncn(int ucid, int reqi)
    {
        string[] c = conns[ucid];
        byte[] p = P(56, 18, reqi, ucid);
        Text(p, 4, 24, c[0]); Text(p, 28, 24, c[1]);
        p[52] = (byte)I(c[2]); p[53] = (byte)conns.Count;
        return p;
    }

    byte[] Npl(int plid, int reqi)
    {
        Player pl = players[plid];
        byte[] p = P(76, 21, reqi, plid, pl.UCID);
        Put(p, 6, pl.Flags, 2); Text(p, 8, 24, conns[pl.UCID][1]); Text(p, 40, 4, pl.Car);
        return p;
    }

    public void Command(string line)
    {
        string[] a = line.Trim().Split(' ');
        byte[] p;
        lock (conns)
        {
            switch (a[0])
            {
                case "ncn":
                    conns[I(a[1])] = new[] { a[2], a[3], a.Length > 4 && a[4] == "admin" ? "1" : "0" };
                    Send(Ncn(I(a[1]), 0));
                    break;
                case "cnl": conns.Remove(I(a[1])); Send(P(8, 19, 0, I(a[1]), 0, conns.Count)); break;
                case "cpr":
                    conns[I(a[1])][1] = a[2];
                    p = P(36, 20, 0, I(a[1])); Text(p, 4, 24, a[2]); Send(p);
                    break;
                case "npl":
                    players[I(a[2])] = new Player { UCID = I(a[1]), Car = a[3], Flags = a.Length > 4 ? I(a[4]) : 0 };
                    Send(Npl(I(a[2]), 0));
                    break;
                case "plp": Send(P(4, 22, 0, I(a[1]))); break;
                case "pll": players.Remove(I(a[1])); Send(P(4, 23, 0, I(a[1]))); break;
                case "toc":
                    Send(P(8, 31, 0, I(a[1]), players[I(a[1])].UCID, I(a[2])));
                    players[I(a[1])].UCID = I(a[2]);
                    break;
                case "sta": track = a[1]; laps = a.Length > 2 ? I(a[2]) : 0; Send(Sta(0)); break;
                case "rst":
                    track = a[1]; laps = I(a[2]);
                    p = P(16, 17, 0, 0, laps, I(a[3]), players.Count); Text(p, 8, 6, track); Send(p);
                    break;
                case "ism": p = P(40, 10, 0, 0, 0); Text(p, 8, 32, "LfsHost"); Send(p); break;
                case "mso":
                    {
                        int ucid = I(a[1]);
                        string prefix = (conns.ContainsKey(ucid) ? conns[ucid][1] : "") + " ^7: ";
                        string msg = prefix + line.Trim().Substring(a[0].Length + a[1].Length + 2);
                        int plid = 0;
                        foreach (var pl in players) if (pl.Value.UCID == ucid) plid = pl.Key;
                        p = P(Math.Min(136, 8 + (Encoding.Latin1.GetByteCount(msg) + 4) / 4 * 4), 11, 0, 0, ucid, plid, 1, prefix.Length);
                        Text(p, 8, p.Length - 8, msg); Send(p);
                        break;
                    }
                case "lap":
                    {
                        Player pl = players[I(a[1])];
                        pl.Laps++; pl.ETime += T(a[2]);
                        p = P(20, 24, 0, I(a[1])); Put(p, 4, T(a[2]), 4); Put(p, 8, pl.ETime, 4); Put(p, 12, pl.Laps, 2); Send(p);
                        break;
                    }
                case "spx": p = P(16, 25, 0, I(a[1])); Put(p, 4, T(a[3]), 4); p[12] = (byte)I(a[2]); Send(p); break;
                case "mci":
                    p = P(32, 38, 0, 1);
                    p[8] = (byte)I(a[1]);
                    Put(p, 24, (long)Math.Round(double.Parse(a[2], CultureInfo.InvariantCulture) / 3.6 * 327.68), 2);
                    Put(p, 30, (long)Math.Round(double.Parse(a[3], CultureInfo.InvariantCulture) * 8192 / 180), 2);
                    Send(p);
                    break;
                case "pen": Send(P(8, 30, 0, I(a[1]), 0, I(a[2]))); break;
                case "pit": p = P(24, 26, 0, I(a[1])); Put(p, 16, I(a[2]), 4); Send(p); break;
                case "psf": p = P(12, 27, 0, I(a[1])); Put(p, 4, T(a[2]), 4); Send(p); break;
                case "pla": Send(P(8, 28, 0, I(a[1]), I(a[2]))); break;
                case "cch": Send(P(8, 29, 0, I(a[1]), I(a[2]))); break;
                case "vtn": Send(P(8, 16, 0, 0, I(a[1]), I(a[2]))); break;
                case "flg": Send(P(8, 32, 0, I(a[1]), I(a[2]), I(a[3]))); break;
                case "bfn": Send(P(8, 42, 0, I(a[2]), I(a[1]))); break;
                case "btc": Send(P(8, 46, 0, I(a[1]), I(a[2]))); break;
                case "res": p = P(84, 35, 0, I(a[1])); p[80] = (byte)I(a[2]); p[81] = (byte)players.Count; Send(p); break;
                case "fin": Send(P(20, 34, 0, I(a[1]))); break;
                case "tiny": Send(P(4, 3, 0, I(a[1]))); break;
                case "quit":
                    listener.Stop(); udp.Close();
                    if (tcp != null) tcp.Close();
                    break;
                default: print("unknown command: " + line); break;
            }
        }
    }
}
