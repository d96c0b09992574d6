using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Collections.Generic;

namespace AutoServer
{
    public class Server
    {
        public Dictionary<string, string> headers;
        public int Port { get; private set; }
        Socket listenSocket;
        private static readonly Dictionary<string, string> mimeByExtension = new Dictionary<string, string> {
            { ".html", "text/html" },
            { ".js", "application/javascript" },
            { ".json", "application/json" },
            { ".css", "text/css" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".png", "image/png" },
            { ".gif", "image/gif" },
            { "", "application/octet-stream" },
        };
        Dictionary<string, Func<string, string>> handlers;
        string docRoot;
        string serverName;
        string sessionID;
        Thread thread;
        Action<string, Action> handlerWrapper;
#pragma warning disable 0420
        volatile bool stop;
#pragma warning restore 0420

        public Action<string> log = (string s) => { /* Do nothing by default */ };
        public Func<string, byte[]> loadFile = (string fn) => { return File.Exists(fn) ? File.ReadAllBytes(fn) : null; };
        public Action<Socket> responseFinished;

        public Server(string name, Action<string, Action> wrapper, string docroot, int port, bool reuseAddr = true)
        {
            docRoot = docroot;
            headers = new Dictionary<string, string>();
            serverName = name;
            sessionID = Guid.NewGuid().ToString();
            headers["X-AutoServer-Session"] = sessionID;
            handlerWrapper = wrapper;
            handlers = new Dictionary<string, Func<string, string>>();

            handlers["/autoserver/name/"] = (string req) => { return serverName; };

            responseFinished = (Socket socket) => { socket.Shutdown(SocketShutdown.Both); socket.Close(); };

            Port = port;
            if (port > 0)
            {
                listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // On Linux the option also lets another process listen on the same port, so that
                // NewServer would never move on to a free one.
                if (reuseAddr && !OperatingSystem.IsLinux())
                    listenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                IPEndPoint ep = new IPEndPoint(IPAddress.Any, port);
                listenSocket.Bind(ep);
                // Listening here, not in the thread, lets NewServer see a port another process
                // bound at the same moment and move on.
                listenSocket.Listen(100);
                thread = new Thread(ServerThread);
                thread.Name = "AutoServer " + name;
                thread.Start();
            }
        }

        public static Server NewServer(string name, string docroot, int port, Action<string, Action> wrapper, bool reuseAddr = true)
        {
            if (port <= 0)
                return new Server(name, wrapper, docroot, port, reuseAddr);
            for (int a=0; a<100; ++a)
            {
                try
                {
                    Server s = new Server(name, wrapper, docroot, port, reuseAddr);
                    return s;
                }
                catch (Exception)
                {
                    ++port;
                }
            }
            return null;
        }


        public void AddHandler(string query, Func<string, string> handler)
        {
            handlers[query] = handler;
        }

        string GetFileMIMEType(string fn)
        {
            string[] split = fn.Split('.');
            string ext = "." + split[split.Length - 1];
            string type;
            if (mimeByExtension.TryGetValue(ext, out type))
                return type;
            return mimeByExtension[""];
        }        

        void SendResponse(Socket socket, int code, string contentType, byte[] buf, Dictionary<string, string> extraHeaders = null)
        {
            StringBuilder response = new StringBuilder();
            response.AppendFormat("HTTP/1.0 {0}\r\n", code);
            foreach (KeyValuePair<string, string> hv in headers)
                response.AppendFormat("{0}: {1}\r\n", hv.Key, hv.Value);
            if (extraHeaders != null)
                foreach (KeyValuePair<string, string> hv in extraHeaders)
                    response.AppendFormat("{0}: {1}\r\n", hv.Key, hv.Value);
            response.AppendFormat("Content-Type: {0}\r\n", contentType);
            response.Append("\r\n");
            try
            {

                byte[] b = Encoding.UTF8.GetBytes(response.ToString());
                socket.Send(b);
                socket.Send(buf);
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    responseFinished(socket);
                }
                catch (Exception)
                {
                }
            }
        }

        void SendResponse(Socket socket, int code, string contentType, string resp, Dictionary<string, string> extraHeaders = null)
        {
            SendResponse(socket, code, contentType, Encoding.UTF8.GetBytes(resp), extraHeaders);
        }

        void ServerThread()
        {
            while (!stop)
            {
                try
                {
                    Socket socket = listenSocket.Accept();
                    ThreadPool.QueueUserWorkItem((o) => 
                    {
                        try
                        {
                            ServeRequest(socket);
                        }
                        catch (Exception ex)
                        {
#if DEBUG
                            if (ex.Message == "crash")
                                throw ex;
#endif
                        }
                    });
                }
                catch (Exception ex)
                {
#if DEBUG
                    if (ex.Message == "crash")
                        throw ex;
#endif
                }
            }
        }

        static bool StaysInsideRoot(string query)
        {
            int depth = 0;
            foreach (string part in query.Split('/', '\\'))
            {
                string trimmed = part.TrimEnd(' ', '.');
                if (trimmed.Length == 0)
                {
                    if (part.Contains("..") && --depth < 0)
                        return false;
                }
                else
                    ++depth;
            }
            return true;
        }

        int FindHeaderEnd(byte[] buf, int len)
        {
            for (int a = 0; a < len - 3; ++a)
                if (buf[a] == '\r' && buf[a+1] == '\n' && buf[a+2] == '\r' && buf[a+3] == '\n')
                    return a + 4;
            for (int a = 0; a < len - 1; ++a)
                if (buf[a] == '\n' && buf[a + 1] == '\n')
                    return a + 2;
            return -1;
        }

        public bool ServeRequest(Socket socket)
        {
            byte[] buf = new byte[8192];
            int bodyStart = -1, bufLen = 0;
            while (bodyStart < 0)
            {
                int amountReceived = socket.Receive(buf, bufLen, buf.Length - bufLen, SocketFlags.None);
                if (amountReceived == 0)
                {
                    socket.Close();
                    return false;
                }
                bufLen += amountReceived;
                bodyStart = FindHeaderEnd(buf, bufLen);
            }

            Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
            string[] reqHeaders = Encoding.UTF8.GetString(buf, 0, bodyStart).Replace("\r", "").Split('\n');
            string[] q = reqHeaders[0].Split(' ');
            string query = q[1];
            for (int a = 1; a < reqHeaders.Length - 2; ++a)
            {
                int colonAt = reqHeaders[a].IndexOf(':');
                string key = reqHeaders[a].Substring(0, colonAt).Trim();
                string val = reqHeaders[a].Substring(colonAt + 1).Trim();
                requestHeaders[key] = val;
            }
            if (requestHeaders.ContainsKey("Content-Length"))
            {
                int contentLength = int.Parse(requestHeaders["Content-Length"]);
                if (buf.Length < bodyStart + contentLength)
                    Array.Resize(ref buf, bodyStart + contentLength);
                while (bufLen < bodyStart + contentLength)
                {
                    int bodyReceived = socket.Receive(buf, bufLen, buf.Length - bufLen, SocketFlags.None);
                    if (bodyReceived == 0)
                        break;
                    bufLen += bodyReceived;
                }
            }

            string reqBody = Encoding.UTF8.GetString(buf, bodyStart, bufLen - bodyStart);
            string reqSessionID;
            if (requestHeaders.TryGetValue("X-AutoServer-Session", out reqSessionID) && reqSessionID != sessionID)
            {
                SendResponse(socket, 403, "text/plain", "ERROR: session is obsolette", new Dictionary<string, string>{ {"X-AutoServer-Error", sessionID } } );
                return false;
            }            
            if (handlers.ContainsKey(query))
            {
                handlerWrapper(query, () => 
                {
                    int code = 200;
                    string contentType = "application/json";
                    string resp;
                    try
                    {
                        resp = handlers[query].Invoke(reqBody);
                    }
                    catch (Exception ex)
                    {
#if DEBUG
                        if (ex.Message == "crash")
                            throw ex;
#endif
                        code = 500;
                        contentType = "text/plain";
                        resp = "Internal Server Error: " + ex.ToString();
                    }
                    SendResponse(socket, code, contentType, resp);
                });
                // Handled by someone else. Don't close the connection/socket.
                return true;
            }
            string fn = docRoot + query;
            if (query == "/")
                fn = docRoot + "/index.html";
            byte[] body = StaysInsideRoot(query) ? loadFile(fn) : null;
            if (body != null)
            {
                SendResponse(socket, 200, GetFileMIMEType(fn), body);
            }
            else
            {
                SendResponse(socket, 404, "text/plain", "File not found\n" + query);
            }      
            return false;
        }

        public void Stop()
        {
            stop = true;
            if (listenSocket != null)
                listenSocket.Close();
            if (thread != null)
                thread.Join();
        }
    }
}
