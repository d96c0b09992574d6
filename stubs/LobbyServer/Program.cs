// Stand-in for the game's lobby server, written for this repository: TCP on the address and port
// of the client's Config (default 127.0.0.1:4000), speaking the project's own lobby protocol
// through Common.Lobby (LobbyClient's framing, C2L requests in, L2C answers out, matched by
// messageId). It answers login and the main menu's first requests from the state kept in Lobby.
//
//   dotnet run --project stubs/LobbyServer -- [--address 127.0.0.1] [--port 4000] [--seed DIR]
//       [--state DIR] [--seconds N] [--game-server ADDR:PORT]... [--no-stdin]
//       [--game-server-address 127.0.0.1] [--game-server-port 5055] [--scenes DIR] [--match-seconds N]
//       [--score-to-win N] [--afk-seconds N]
//
// It starts the game server stand-in (stubs/GameServer) in this process, on UDP
// --game-server-address:--game-server-port, with the maps of --scenes; ToBattle puts players into
// its matches. It prints one line per request with its answer, and stops on Ctrl+C, SIGTERM, end of
// standard input (unless --no-stdin) or after --seconds N.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Common;
using Common.Lobby;
using Common.Lobby.Protocol;

namespace LobbyServer
{
    static class Program
    {
        static readonly ManualResetEventSlim stop = new ManualResetEventSlim();
        static readonly List<Socket> clients = new List<Socket>();
        static int connections;

        static int Main(string[] args)
        {
            string address = "127.0.0.1", seed = Path.Combine(AppContext.BaseDirectory, "seed");
            string state = Path.Combine(Path.GetTempPath(), "lobby-stand-in-state");
            string gameServerAddress = "127.0.0.1", scenes = Path.Combine(AppContext.BaseDirectory, "scenes");
            int port = 4000, seconds = 0, gameServerPort = 5055;
            float matchSeconds = 0, afkSeconds = 0;
            int scoreToWin = 0;
            bool readStdin = true;
            var gameServers = new List<ulong>();
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--address": address = args[++i]; break;
                        case "--port": port = int.Parse(args[++i]); break;
                        case "--seed": seed = args[++i]; break;
                        case "--state": state = args[++i]; break;
                        case "--seconds": seconds = int.Parse(args[++i]); break;
                        case "--game-server": gameServers.Add(GameServer(args[++i])); break;
                        case "--no-stdin": readStdin = false; break;
                        case "--game-server-address": gameServerAddress = args[++i]; break;
                        case "--game-server-port": gameServerPort = int.Parse(args[++i]); break;
                        case "--scenes": scenes = args[++i]; break;
                        case "--match-seconds": matchSeconds = float.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
                        case "--score-to-win": scoreToWin = int.Parse(args[++i]); break;
                        case "--afk-seconds": afkSeconds = float.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
                        default: throw new ArgumentException("unknown argument " + args[i]);
                    }
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            {
                Console.Error.WriteLine("lobby stand-in: " + e.Message);
                Console.Error.WriteLine("usage: LobbyServer [--address A] [--port P] [--seed DIR] [--state DIR] [--seconds N] [--game-server ADDR:PORT]... [--no-stdin] [--game-server-address A] [--game-server-port P] [--scenes DIR] [--match-seconds N] [--score-to-win N] [--afk-seconds N]");
                return 2;
            }

            // TableSet constructors need the emitted reset/copy actions; the message packers are
            // emitted by C2L/L2C.Init, and the stand-in's own result types need theirs too. The game
            // server's part (001) first, so that its table sets get theirs.
            global::GameServer.Server.Init();
            C2L.Init();
            L2C.Init();
            ComponentPacker<ItemsResult>.Init();
            ComponentPacker<CardsResult>.Init();
            ComponentPacker<MapsResult>.Init();

            var gameServer = new global::GameServer.Server(gameServerAddress, gameServerPort, scenes, matchSeconds, Log);
            gameServers.Insert(0, GameServer($"{gameServerAddress}:{gameServerPort}"));
            var lobby = new Lobby(seed, state, gameServers.ToArray()) { GameServer = gameServer };
            gameServer.scoreToWin = scoreToWin;
            if (afkSeconds > 0)
                gameServer.afkSeconds = afkSeconds;
            // the game server tells the lobby of a match's end and of a kick in this process
            gameServer.Finished = end => Log(lobby.MatchFinished(end));
            gameServer.Kicked = (user, match, health) => Log(lobby.Kicked(user, match, health));
            gameServer.Start();
            var listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            Log($"lobby stand-in listening on {address}:{port}; seed {seed}; state {state}; {lobby.Describe()}");

            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
            if (readStdin)
                new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            new Thread(() => Accept(listener, lobby)) { IsBackground = true }.Start();

            if (seconds > 0)
                stop.Wait(TimeSpan.FromSeconds(seconds));
            else
                stop.Wait();

            listener.Stop();
            gameServer.Stop();
            lock (clients)
                foreach (var c in clients)
                    c.Close();
            Log("lobby stand-in stopped");
            return 0;
        }

        // ADDR:PORT as GetGameServersResult carries it: the IPv4 address as IPAddress.Address
        // (what the client's Pinger gives back to IPEndPoint), shifted up 16 bits, and the port
        static ulong GameServer(string text)
        {
            var colon = text.LastIndexOf(':');
            var ip = IPAddress.Parse(text.Substring(0, colon));
            var port = ushort.Parse(text.Substring(colon + 1));
            return ((ulong)BitConverter.ToUInt32(ip.GetAddressBytes(), 0) << 16) | port;
        }

        static void Accept(TcpListener listener, Lobby lobby)
        {
            while (!stop.IsSet)
            {
                Socket socket;
                try { socket = listener.AcceptSocket(); }
                catch (Exception) { return; }
                int id = Interlocked.Increment(ref connections);
                lock (clients)
                    clients.Add(socket);
                new Thread(() => Serve(socket, id, lobby)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// One client connection: reads frames with the project's LobbyMessageParser, answers each
        /// request in order.
        /// </summary>
        static void Serve(Socket socket, int id, Lobby lobby)
        {
            var tag = $"#{id}";
            Log($"{tag} connected from {socket.RemoteEndPoint}");
            var session = new Session();
            var replier = new Replier(socket);
            var requests = new List<Message>();
            var parser = new LobbyMessageParser(Unpack, m => requests.Add(m.message), 256);
            // the client's own receive buffer size: its messages to the lobby are far smaller
            var buffer = new byte[131072];
            int available = 0;
            string end = "disconnected";
            try
            {
                while (true)
                {
                    int read = socket.Receive(buffer, available, buffer.Length - available, SocketFlags.None);
                    if (read == 0)
                        break;
                    available += read;
                    int before = available;
                    parser.Parse(buffer, 0, buffer.Length, ref available, null);
                    // the unparsed tail moves to the front, as LobbyClient does it
                    if (available > 0 && before != available)
                        Array.Copy(buffer, before - available, buffer, 0, available);
                    if (available == buffer.Length)
                        throw new Exception("a request larger than " + buffer.Length + " bytes");

                    foreach (var request in requests)
                    {
                        var answer = lobby.Handle(session, request, replier);
                        Log($"{tag} {Describe(request)} -> {answer}");
                    }
                    requests.Clear();
                }
            }
            catch (Exception e) when ((stop.IsSet && e is SocketException) || e is ObjectDisposedException)
            {
                end = "closed";
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
            {
                end = "disconnected (reset)";
            }
            catch (Exception e)
            {
                end = "dropped: " + e.Message;
            }
            lock (clients)
                clients.Remove(socket);
            socket.Close();
            Log($"{tag} {end}");
        }

        static Message Unpack(byte kind, BitPacker packer)
        {
            if (kind >= C2L.unpackers.Length || C2L.unpackers[kind] == null)
                throw new Exception("unknown request kind " + kind);
            return C2L.unpackers[kind](packer);
        }

        static string Describe(Message m)
        {
            var name = ((C2L.MessageKind)m.Kind).ToString();
            switch (m)
            {
                case C2L.Authorization a: return $"{name}({a.authorizationType}, id \"{a.id}\") [{m.messageId}]";
                case C2L.RestoreSession r: return $"{name}(user {r.userId}) [{m.messageId}]";
                default: return $"{name} [{m.messageId}]";
            }
        }

        static void Log(string line)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + line);
        }

        /// <summary>
        /// Frames an answer as LobbyClient reads it: the 4-byte header (24-bit body size, kind)
        /// and the body packed by Utility.Pack with the message's own type.
        /// </summary>
        sealed class Replier : IReplier
        {
            readonly Socket socket;
            readonly byte[] buffer = new byte[1 << 20];

            public Replier(Socket socket) { this.socket = socket; }

            // the connection's answers and the lobby's pushes (from the game server's thread)
            public void Send<T>(T message) where T : Message
            {
                lock (buffer)
                    SendFrame(message);
            }

            public void Close() { socket.Shutdown(SocketShutdown.Both); }

            void SendFrame<T>(T message) where T : Message
            {
                var packer = new BitPacker(buffer, MessageParser.MessageHeaderSize, buffer.Length - MessageParser.MessageHeaderSize);
                Common.Lobby.Protocol.Utility.Pack(message, packer);
                Common.Lobby.Protocol.Utility.PackHeader(message.Kind, (uint)packer.Length, buffer, 0);
                int size = packer.Length + MessageParser.MessageHeaderSize;
                if (size > 131072)
                    Log($"warning: {typeof(T).Name} is {size} bytes, more than the client's 131072-byte receive buffer");
                socket.Send(buffer, 0, size, SocketFlags.None);
            }
        }
    }
}
