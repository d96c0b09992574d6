/*
 * Keeps one TCP connection to a lobby server: it sends packed Protocol messages and turns received
 * bytes into messages for the caller. Socket completion events drive the connect, a continuous
 * receive loop and a chain of sends that runs one at a time. Received messages go from
 * ProcessReceive through LobbyMessageParser into incomingMessagesQueue, which hands them from the
 * socket thread to whichever thread calls ProcessIncomingMessages; that call runs the reply
 * callbacks and the per-kind handlers. The usual order is to construct, register handlers with
 * SetHandler, then call Connect; Close stops further work, and RestoreCallbacks moves outstanding
 * requests onto a replacement client.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Common.Lobby
{
    public class LobbyClient
    {
        private readonly LobbyMessageParser lobbyMessageParser;

        public System.Action connectCallback;
        public Action<String> errorCallback;
        public Action<Protocol.Message> incomingMessageCallback;

        private readonly SocketAsyncEventArgs connectArgs;
        private readonly SocketAsyncEventArgs receiveArgs;
        private readonly SocketAsyncEventArgs sendArgs;

        /// <summary>
        /// A pending request: the reply delegate to run, and an action that sends the original
        /// request again through a given client, which RestoreCallbacks uses.
        /// </summary>
        private class Callback
        {
            public Action<LobbyClient> messageSendAction;
            public Delegate callback;
        }

        private readonly Queue<Action> outgoingSendMessageActionsQueue = new Queue<Action>();
        /// <summary>
        /// Counts sends in flight plus those waiting in outgoingSendMessageActionsQueue; the sender
        /// that raises it from 0 to 1 sends at once, and every other sender enqueues instead.
        /// </summary>
        private int outgoingMessageQueueSize;
        /// <summary>
        /// Guards isClosed and the socket event args, so connect and receive completions that
        /// arrive after Close see isClosed and return.
        /// </summary>
        private readonly Object disposeLockObject = new Object();
        private bool isClosed;
        /// <summary>
        /// Raised with Interlocked to give each request that has a callback its own id, starting at
        /// 1.
        /// </summary>
        private long lastMessageId;

        private readonly Socket socket;
        /// <summary>
        /// Bytes in the receive buffer that the parser has not consumed yet, including a partial
        /// message carried over from the previous receive.
        /// </summary>
        private int bytesAvailable;
        private readonly Queue<LobbyMessageParser.IncomingMessage> incomingMessagesQueue = new Queue<LobbyMessageParser.IncomingMessage>();
        /// <summary>
        /// Keyed by the messageId of the request; it has its own lock because Send and
        /// ProcessIncomingMessages run outside disposeLockObject.
        /// </summary>
        private readonly Dictionary<ulong, Callback> callbacks = new Dictionary<ulong, Callback>();

        public bool Connected { get { return socket.Connected; } }
        public bool IsClosed { get { return isClosed; } }
        public bool CallbacksIsEmpty { get { lock (callbacks) return callbacks.Count == 0; } }

        public LobbyClient(int maxSendMessageSize, Func<byte, BitPacker, Protocol.Message> messageUnpacker, IPEndPoint remoteEndPoint, int maxHandlers, int receiverBufferCustomSize = -1)
        {
            lobbyMessageParser = new LobbyMessageParser(
                messageUnpacker, incomingMessage => {
                    // Runs inside ProcessReceive's lock: the message is queued for
                    // ProcessIncomingMessages, and incomingMessageCallback sees it at once on the
                    // receive thread.
                    lock (incomingMessagesQueue)
                        incomingMessagesQueue.Enqueue(incomingMessage);
    
                    if (incomingMessageCallback != null)
                        incomingMessageCallback(incomingMessage.message);
                }, maxHandlers
            );

            connectArgs = new SocketAsyncEventArgs();
            connectArgs.Completed += (sender, args) => ProcessConnect();

            receiveArgs = new SocketAsyncEventArgs();
            receiveArgs.Completed += (sender, args) => ProcessReceive();
            // A negative receiverBufferCustomSize selects the 131072-byte default; this buffer
            // bounds the largest incoming message, header included.
            var receivedBufferSize = receiverBufferCustomSize < 0 ? 131072 : receiverBufferCustomSize;
            receiveArgs.SetBuffer(new Byte[receivedBufferSize], 0, receivedBufferSize);

            sendArgs = new SocketAsyncEventArgs();
            sendArgs.Completed += (sender, args) => SendComplete();
            // One buffer is shared by every send, so maxSendMessageSize bounds a packed message
            // plus its 4-byte header, and only one send can use it at a time.
            sendArgs.SetBuffer(new Byte[maxSendMessageSize], 0, maxSendMessageSize);

            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            connectArgs.RemoteEndPoint = remoteEndPoint;
        }

        public LobbyClient()
        {
        }

        public void Connect()
        {
            bool pending;
            lock (disposeLockObject)
            {
                if (isClosed)
                    return;
                
                pending = socket.ConnectAsync(connectArgs);
            }
            // ConnectAsync returns false when it finished synchronously, and then no Completed
            // event is raised, so ProcessConnect is called here after the lock is released.
            if (!pending)
                ProcessConnect();
        }

        public void SetHandler<T>(Byte kind, Action<T> handler) where T : Protocol.Message
        {
            // kind indexes the parser's handler array, so it must be below maxHandlers.
            lobbyMessageParser.SetHandler<T>(kind, handler);
        }

        public void Close()
        {
            lock (disposeLockObject)
            {
                // Set first under the lock, so a connect or receive completion waiting on the lock
                // returns without touching the disposed event args.
                isClosed = true;
                connectCallback = null;
                errorCallback = null;
                incomingMessageCallback = null;
                socket.Close();
                lobbyMessageParser.ClearHandlers();
                lock (callbacks)
                    callbacks.Clear();
                lock (incomingMessagesQueue)
                    incomingMessagesQueue.Clear();

                connectArgs.Dispose();
                receiveArgs.Dispose();
                sendArgs.Dispose();
            }
        }

        private void ProcessConnect()
        {
            lock (disposeLockObject)
            {
                if (isClosed)
                    return;

                // On failure the error is reported and the socket closed; no receive loop starts
                // and connectCallback is not called.
                if (connectArgs.SocketError != SocketError.Success)
                {
                    if (errorCallback != null)
                        errorCallback("Connect error: " + connectArgs.SocketError);
                    socket.Close();
                    return;
                }

                // Receiving starts before connectCallback runs; a synchronous completion is
                // handled right here, since the lock is reentrant for this thread.
                if (!socket.ReceiveAsync(receiveArgs))
                    ProcessReceive();

                if (connectCallback != null)
                    connectCallback();
            }
        }

        private void ProcessReceive()
        {
            lock (disposeLockObject)
            {
                if (isClosed)
                    return;

				// Zero bytes transferred means the peer closed the connection, and that is treated
				// like a socket error.
				if (receiveArgs.BytesTransferred == 0 || receiveArgs.SocketError != SocketError.Success)
                {
                    if (errorCallback != null)
						errorCallback("Receive error: " + receiveArgs.SocketError);
                    socket.Close();
                    return;
                }

                // Example: 3 leftover bytes plus 7 new ones give 10; if the parser consumes one
                // 7-byte message (4-byte header, size 3), bytesAvailable drops to 3 and
                // passedBytes becomes 7.
                bytesAvailable += receiveArgs.BytesTransferred;
                var bytesAvailableBeforeParse = bytesAvailable;
                var buffer = receiveArgs.Buffer;
                try
                {
                    // Parse always starts at offset 0 and queues each complete message through
                    // LobbyMessageParser; any exception, such as a kind outside the handler array,
                    // closes the connection.
                    lobbyMessageParser.Parse(buffer, 0, receiveArgs.Buffer.Length, ref bytesAvailable, null);
                }
                catch (Exception e)
                {
                    if (errorCallback != null)
                        errorCallback("Incoming lobby message parsing failed! Error: " + e);
                    socket.Close();
                    return;
                }
                var passedBytes = bytesAvailableBeforeParse - bytesAvailable;

                if (bytesAvailable > 0)
                {
                    // Moves the unconsumed tail to the front and points the next receive just
                    // after it, so the rest of a split message is appended in place; in the
                    // example, bytes 7..9 move to 0..2 and receiving resumes at offset 3.
                    Array.Copy(buffer, passedBytes, buffer, 0, bytesAvailable);
                    receiveArgs.SetBuffer(bytesAvailable, receiveArgs.Buffer.Length - bytesAvailable);
                }
                else
                {
                    // Everything was consumed, so the next receive may fill the whole buffer from
                    // the start.
                    receiveArgs.SetBuffer(0, receiveArgs.Buffer.Length);
                }

                bool pending;                
                try
                {
                    pending = socket.ReceiveAsync(receiveArgs);
                }
                catch
                {
                    if (errorCallback != null)
                        errorCallback("Receive failed!");
                    socket.Close();
                    return;
                }

                // A synchronous completion raises no Completed event, so it is handled by
                // recursion on this thread.
                if (!pending)
                    ProcessReceive();
            }
        }

        public void Send<T>(T message) where T : Protocol.Message
        {
            // Messages sent while the socket is not connected are dropped without any report.
            if (socket == null || !socket.Connected)
                return;

            // Example with three quick sends: the first raises the count to 1 and sends; the next
            // two raise it to 2 and 3 and queue their ProcessSend calls, which SendComplete then
            // runs one after another.
            if (Interlocked.Increment(ref outgoingMessageQueueSize) == 1)
                ProcessSend(message);
            else
            {
                lock (outgoingSendMessageActionsQueue)
                    outgoingSendMessageActionsQueue.Enqueue(() => ProcessSend(message));
            }
        }

        public void Send<TM, TC>(TM message, Action<TC> callback) where TM : Protocol.Message where TC : Protocol.Message
        {
            // The callback is registered before the request goes out, so the entry already exists
            // when a reply carrying the same messageId is processed; the re-send action reuses
            // this message object and its id.
            var messageId = (ulong)Interlocked.Increment(ref lastMessageId);
            lock (callbacks)
                callbacks.Add(
                    messageId, 
                    new Callback
                    {
                        messageSendAction = lobbyClient => lobbyClient.Send(message), 
                        callback = callback
                    }
                );
            message.messageId = messageId;
            Send(message);
        }

        private void ProcessSend<T>(T message) where T : Protocol.Message
        {
            try
            {
                // The body is packed after space left for the header, then the header is written
                // in front with the body size, so that size excludes the header's own 4 bytes.
                var messageOffset = LobbyMessageParser.MessageHeaderSize;
                var bitPacker = new BitPacker(sendArgs.Buffer, messageOffset, sendArgs.Buffer.Length - LobbyMessageParser.MessageHeaderSize);
                Protocol.Utility.Pack(message, bitPacker);
                var messageSize = bitPacker.Length;
                Protocol.Utility.PackHeader(message.Kind, (uint)messageSize, sendArgs.Buffer, 0);
                // Limits the send to header plus body rather than the whole buffer.
                sendArgs.SetBuffer(0, messageSize + LobbyMessageParser.MessageHeaderSize);

                if (!socket.SendAsync(sendArgs))
                    SendComplete();   // Last send operation completed synchronously
            }
            catch (Exception e)
            {
                if (errorCallback != null)
                    errorCallback("Could not send message! Error: " + e);
                if (socket != null && socket.Connected)
                    socket.Close();
            }
        }

        public void ForceError(string msg)
        {
            // Unlike Close, this leaves isClosed false and keeps the callbacks and handlers in
            // place.
            if (errorCallback != null)
                errorCallback(msg);
            if (socket != null && socket.Connected)
                socket.Close();
        }

        private void SendComplete()
        {
            // Reaching 0 means no other send was waiting. Send increments the count before it
            // enqueues, so a count above 0 here can come before its action is in the queue; the
            // queue is therefore polled every millisecond until the action appears.
            if (Interlocked.Decrement(ref outgoingMessageQueueSize) == 0)
                return;

            Action action = null;
            do
            {
                lock (outgoingSendMessageActionsQueue)
                {
                    if (outgoingSendMessageActionsQueue.Count > 0)
                        action = outgoingSendMessageActionsQueue.Dequeue();
                }
                if (action == null)
                    Thread.Sleep(1);
            } while (action == null);
            // Runs the next send on this completion thread; that send's own completion continues
            // the chain.
            action();
        }

        /// <summary>
        /// Empties incomingMessagesQueue on the calling thread and returns how many messages it
        /// handled, 0 when none were queued.
        /// </summary>
        public int ProcessIncomingMessages()
        {
            var processed = 0;
            {
                while (true)
                {
                    LobbyMessageParser.IncomingMessage incomingMessage;
                    lock (incomingMessagesQueue)
                    {
                        if (incomingMessagesQueue.Count == 0)
                            break;
                        incomingMessage = incomingMessagesQueue.Dequeue();
                    }

                    ++processed;

                    Callback callback;
                    // A reply whose messageId matches a pending request removes that entry, so
                    // each callback runs at most once; the per-kind handler still runs afterwards
                    // for the same message.
                    lock (callbacks)
                        if (callbacks.TryGetValue(incomingMessage.message.messageId, out callback))
                            callbacks.Remove(incomingMessage.message.messageId);

                    if (callback != null)
                        callback.callback.DynamicInvoke(incomingMessage.message);

                    if (incomingMessage.handler != null)
                        incomingMessage.handler.DynamicInvoke(incomingMessage.message);
                }
            }
            return processed;
        }

        public void RestoreCallbacks(LobbyClient newClient)
        {
            // Copying lastMessageId stops new ids on newClient from colliding with the restored
            // ones. Each pending request is sent again with its original messageId, so its reply
            // still finds its callback; newClient's Send drops these requests if it is not
            // connected yet.
            newClient.lastMessageId = lastMessageId;
            foreach (var pair in callbacks)
            {
				newClient.callbacks.Add(pair.Key, pair.Value);
                pair.Value.messageSendAction(newClient);  // resend lost messages                
            }
        }
    }
}
