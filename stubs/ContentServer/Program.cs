// Stand-in for the game's content server, written for this repository: plain HTTP on this machine,
// serving the files of a folder (GET and HEAD, 404 for a missing file), one log line per request.
// The client reads two files from it at start: <resourceUrl>Version.txt and the logger control
// config (Config.loggerControlConfigUrl); www/ beside this file holds both, at the client's
// default URLs http://localhost:8080/content_android/Version.txt and
// http://localhost:8080/logger_control.config.
//
//   dotnet run --project stubs/ContentServer -- [--root DIR] [--address 127.0.0.1] [--port 8080]
//       [--seconds N] [--no-stdin]
//
// It stops on Ctrl+C, SIGTERM, end of standard input (unless --no-stdin) or after --seconds N.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ContentServer
{
    /// <summary>
    /// A background thread accepts connections and queues each one to the thread pool, where Serve
    /// reads the head, maps the path under root and answers once. Main parses arguments, starts
    /// listening, then blocks on the shared stop event until a handler or the timeout sets it.
    /// </summary>
    static class Program
    {
        static readonly ManualResetEventSlim stop = new ManualResetEventSlim();

        static int Main(string[] args)
        {
            string root = Path.Combine(AppContext.BaseDirectory, "www"), address = "127.0.0.1";
            int port = 8080, seconds = 0;
            bool readStdin = true;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--root": root = args[++i]; break;
                        case "--address": address = args[++i]; break;
                        case "--port": port = int.Parse(args[++i]); break;
                        case "--seconds": seconds = int.Parse(args[++i]); break;
                        case "--no-stdin": readStdin = false; break;
                        default: throw new ArgumentException("unknown argument " + args[i]);
                    }
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            {
                Console.Error.WriteLine("content stand-in: " + e.Message);
                Console.Error.WriteLine("usage: ContentServer [--root DIR] [--address A] [--port P] [--seconds N] [--no-stdin]");
                return 2;
            }
            root = Path.GetFullPath(root);

            var listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            Log($"content stand-in serving {root} on http://{address}:{port}/");

            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
            if (readStdin)
                new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            new Thread(() =>
            {
                while (!stop.IsSet)
                {
                    Socket socket;
                    try { socket = listener.AcceptSocket(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(socket, root));
                }
            }) { IsBackground = true }.Start();

            if (seconds > 0)
                stop.Wait(TimeSpan.FromSeconds(seconds));
            else
                stop.Wait();
            listener.Stop();
            Log("content stand-in stopped");
            return 0;
        }

        // one request per connection, answered with Connection: close
        static void Serve(Socket socket, string root)
        {
            string requestLine = "";
            try
            {
                using var stream = new NetworkStream(socket, true);
                stream.ReadTimeout = 10000;
                var head = ReadHead(stream);
                if (head == null)
                    return;
                requestLine = head.Split("\r\n")[0];
                var parts = requestLine.Split(' ');
                if (parts.Length != 3 || !parts[2].StartsWith("HTTP/"))
                {
                    Answer(stream, 400, "Bad Request", null, false, requestLine);
                    return;
                }
                bool isHead = parts[0] == "HEAD";
                if (parts[0] != "GET" && !isHead)
                {
                    Answer(stream, 405, "Method Not Allowed", null, false, requestLine);
                    return;
                }
                var file = Resolve(root, parts[1]);
                if (file == null || !File.Exists(file))
                {
                    Answer(stream, 404, "Not Found", null, isHead, requestLine);
                    return;
                }
                Answer(stream, 200, "OK", File.ReadAllBytes(file), isHead, requestLine, ContentType(file));
            }
            catch (Exception e)
            {
                Log($"{requestLine} -> failed: {e.Message}");
            }
        }

        // the request line and headers, up to the empty line; a body is not read
        static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                head.Append((char)b);
                // Bytes become chars one by one, so reading stops right after CRLF CRLF and no
                // body byte is consumed; past 16384 chars the request goes unanswered.
                if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n")
                    return head.ToString();
                if (head.Length > 16384)
                    return null;
            }
            return head.Length > 0 ? head.ToString() : null;
        }

        // the file under root that a request path names, or null for one that leaves root
        static string Resolve(string root, string target)
        {
            var path = target.Split('?', '#')[0];
            path = Uri.UnescapeDataString(path).TrimStart('/');
            var full = Path.GetFullPath(Path.Combine(root, path));
            // GetFullPath collapses "..", so "/../x" lands outside root and gets null; the added
            // separator keeps a sibling such as root2 from matching.
            return full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
        }

        static string ContentType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".txt": return "text/plain; charset=utf-8";
                case ".xml": case ".config": return "application/xml; charset=utf-8";
                case ".json": return "application/json";
                case ".html": return "text/html; charset=utf-8";
                case ".png": return "image/png";
                case ".jpg": return "image/jpeg";
                default: return "application/octet-stream";
            }
        }

        static void Answer(Stream stream, int status, string reason, byte[] body, bool isHead, string requestLine, string type = "text/plain; charset=utf-8")
        {
            if (body == null)
                body = Encoding.UTF8.GetBytes(status + " " + reason + "\n");
            var head = $"HTTP/1.1 {status} {reason}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
            stream.Write(Encoding.ASCII.GetBytes(head));
            if (!isHead)
                stream.Write(body);
            Log($"{requestLine} -> {status} {reason}, {body.Length} bytes");
        }

        static void Log(string line)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + line);
        }
    }
}
