/*
 * Turns each complete frame from MessageParser into a Protocol.Message using the supplied
 * unpacker, pairs it with the handler registered for its kind byte and passes both to
 * incomingMessageCallback, which decides when to dispatch them.
 */
using System;
using Action = System.Action;
using Delegate = System.Delegate;

namespace Common.Lobby 
{
    public class LobbyMessageParser : MessageParser
    {
        public class IncomingMessage
        {
            public Protocol.Message message;
            public Delegate handler;
        }

        /// <summary>
        /// Indexed by kind byte; a kind at or above maxHandlers throws IndexOutOfRangeException in
        /// SetHandler and in ParseMessage.
        /// </summary>
        private readonly object[] handlers;
        private readonly Func<byte, BitPacker, Protocol.Message> unpacker;

        public Action<IncomingMessage> incomingMessageCallback;

        public LobbyMessageParser(Func<byte, BitPacker, Protocol.Message> unpacker, Action<IncomingMessage> incomingMessageCallback, int maxHandlers)
        {
            this.unpacker = unpacker;
            this.incomingMessageCallback = incomingMessageCallback;
            handlers = new object[maxHandlers];
        }

        public void SetHandler<T>(Byte kind, Action<T> handler) where T : Protocol.Message
        {
            handlers[kind] = handler;
        }

        public void ClearHandlers()
        {
            Array.Clear(handlers, 0, handlers.Length);
        }

        protected override void ParseMessage(byte kind, BitPacker packer, object userToken)
        {
            var message = unpacker(kind, packer);
            var handler = handlers[kind];
            // An unset slot gives a null handler, and a stored object that is not a Delegate also
            // becomes null through the as cast.
            incomingMessageCallback(new IncomingMessage { message = message, handler = handler as Delegate });
        }
    }   
}
