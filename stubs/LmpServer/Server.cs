// Stand-in for the multiplayer server: LmpServer.exe PORT PASSWORD TERRAIN. It listens on loopback,
// answers each client's password line with its terrain quality (Low, Default or High), or with a
// refusal after which it closes, and keeps the accepted connections open until it stops.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LmpServer
{
    public class Server
    {
        private readonly TcpListener _listener;
        private readonly string _password, _terrain;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        public Server(int port, string password, string terrain)
        {
            // This listens on loopback and TCP only, unlike the real server, which takes players
            // over UDP.
            _listener = new TcpListener(IPAddress.Loopback, port);
            _password = password;
            _terrain = terrain;
        }

        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: mono LmpServer.exe PORT PASSWORD TERRAIN");
                return 1;
            }
            new Server(int.Parse(args[0]), args[1], args[2]).Start();
            Console.WriteLine("server listening on loopback port " + args[0] + ", terrain quality " + args[2]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_clients) _clients.ForEach(c => c.Close());
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Answer(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { } // stopped
        }

        private void Answer(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                var password = new StreamReader(stream).ReadLine();
                var writer = new StreamWriter(stream) { AutoFlush = true };
                if (password == _password)
                {
                    writer.WriteLine(_terrain);
                    lock (_clients) _clients.Add(client);
                    Console.WriteLine("a player joined");
                    return;
                }
                writer.WriteLine("Refused: wrong password");
                Console.WriteLine("a player was refused: wrong password");
            }
            catch (IOException) { }
            client.Close();
        }
    }
}
