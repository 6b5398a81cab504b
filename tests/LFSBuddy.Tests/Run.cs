using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LFSBuddy.Tests
{
    /// <summary>
    /// One run of the program as Main starts it (LFSClient on a background thread) against the stand-in
    /// host, in a temporary working folder, on the repository's LFSBuddy.cfg with the settings given.
    /// The host's printed lines and the program's console lines go to one list.
    /// </summary>
    public sealed class Run : IDisposable
    {
        public static readonly string Root = FindRoot();
        static Action<string> sink = delegate { };
        public readonly string Dir = Directory.CreateTempSubdirectory("lfsbuddy").FullName;
        public int Port, Cursor;
        public readonly List<string> Lines = new List<string>();
        readonly string[] settings;
        LfsHost host;
        Thread client;

        static Run()
        {
            Console.SetOut(new ConsoleLines());
        }

        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "LFSBuddy.cfg"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public Run(params string[] settings)
        {
            this.settings = settings;
            Directory.SetCurrentDirectory(Dir);
            sink = Add;
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Waits until a server started in another process takes connections on the port.
        public static void WaitForPort(int port)
        {
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
                try { new TcpClient("127.0.0.1", port).Dispose(); return; } catch (SocketException) { }
        }

        public void Write(string file, params string[] lines) => File.WriteAllLines(Path.Combine(Dir, file), lines);

        public string Read(string file) => File.ReadAllText(Path.Combine(Dir, file));

        void Add(string line) { lock (Lines) Lines.Add(line); }

        /// <summary>Starts the host and the program, and waits until the program has asked for the players.</summary>
        public Run Start(bool inProcess = true)
        {
            Port = FreePort();
            Write("LFSBuddy.cfg", File.ReadAllLines(Path.Combine(Root, "LFSBuddy.cfg")).Concat(settings).Append("Port=" + Port).ToArray());
            host = new LfsHost(Port, Add);
            host.Start();
            if (inProcess)
            {
                client = new Thread(() => { try { new LFSClient("LFSBuddy.cfg", new LFSDebug.debug(), false); } catch (Exception) { } }) { IsBackground = true };
                client.Start();
                Expect("TINY NPL");
            }
            return this;
        }

        public void Stop()
        {
            host?.Command("quit");
            client?.Join(2000);
        }

        public Run Send(params string[] commands)
        {
            foreach (string command in commands) host.Command(command);
            return this;
        }

        /// <summary>Waits for a line after the cursor that holds the text, and moves the cursor past it.</summary>
        public string Expect(string text, int ms = 5000)
        {
            for (Stopwatch watch = Stopwatch.StartNew(); ; Thread.Sleep(20))
            {
                lock (Lines)
                {
                    int i = Lines.FindIndex(Cursor, l => l.Contains(text));
                    if (i != -1) { Cursor = i + 1; return Lines[i]; }
                    if (watch.ElapsedMilliseconds > ms)
                        Assert.Fail("no line with \"" + text + "\" in:\n" + string.Join("\n", Lines.Skip(Cursor)));
                }
            }
        }

        /// <summary>Waits a moment, then checks that no line after the cursor holds the text.</summary>
        public void None(string text, int ms = 600)
        {
            Thread.Sleep(ms);
            lock (Lines) Assert.DoesNotContain(Lines.Skip(Cursor), l => l.Contains(text));
        }

        public void Dispose()
        {
            Stop();
            Directory.SetCurrentDirectory(Root);
        }

        class ConsoleLines : TextWriter
        {
            readonly StringBuilder line = new StringBuilder();
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char c)
            {
                if (c == '\n') { sink(line.ToString()); line.Clear(); }
                else if (c != '\r') line.Append(c);
            }
        }
    }
}
