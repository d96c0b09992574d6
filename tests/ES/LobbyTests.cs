/*
 * Tests of the lobby's wire framing over a loopback TCP connection, of a frame that arrives one
 * byte short, of the debug HTTP server and of the RLE0 compressor. The static constructor runs
 * both protocol Init calls before any test indexes the unpacker tables by message kind.
 * ClientMessages decodes client-to-lobby frames into a list, and Frame builds a
 * header-plus-payload frame the way a sender does, so a test can play either end of the
 * connection.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Common;
using Common.Lobby;
using Common.Lobby.Protocol;
using Xunit;

namespace Tests.ES
{
	// the lobby framing, the debug HTTP server and the RLE0 compressor
	public class LobbyTests
	{
		static LobbyTests()
		{
			C2L.Init();
			L2C.Init();
		}

		// frames kept by a LobbyMessageParser that unpacks client messages, as the lobby reads them
		static LobbyMessageParser ClientMessages(System.Collections.Generic.List<Message> into)
		{
			// Each decoded frame's message is appended to the caller's list, so a test reads
			// results in arrival order.
			return new LobbyMessageParser((kind, packer) => C2L.unpackers[kind](packer), m => into.Add(m.message), 64);
		}

		static byte[] Frame<T>(T message) where T : Message
		{
			var buffer = new byte[1024];
			// The payload is packed after a gap of MessageHeaderSize bytes, because the header
			// written afterwards at offset 0 needs the payload's length.
			var packer = new BitPacker(buffer, MessageParser.MessageHeaderSize, buffer.Length - MessageParser.MessageHeaderSize);
			Common.Lobby.Protocol.Utility.Pack(message, packer);
			Common.Lobby.Protocol.Utility.PackHeader(message.Kind, (uint)packer.Length, buffer, 0);
			// The frame is trimmed to header plus payload, so a p-byte payload gives a
			// MessageHeaderSize + p byte frame with no trailing padding.
			Array.Resize(ref buffer, packer.Length + MessageParser.MessageHeaderSize);
			return buffer;
		}

		[Fact]
		public void RequestFramedByClientAndReplyMatchedToCallback()
		{
			// Port 0 lets the system pick a free port, which the client then reads from
			// LocalEndpoint.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var client = new LobbyClient(4096, (kind, packer) => L2C.unpackers[kind](packer), (IPEndPoint)listener.LocalEndpoint, 64);
			client.Connect();
			var server = listener.AcceptSocket();
			// Connected is polled for up to 200 × 10 ms, about two seconds, because it need not be
			// true as soon as Connect returns.
			for (int i = 0; i < 200 && !client.Connected; i++)
				Thread.Sleep(10);

			L2C.AuthorizationResult reply = null;
			client.Send<C2L.Authorization, L2C.AuthorizationResult>(
				new C2L.Authorization { authorizationType = C2L.AuthorizationType.GuestSignIn, id = "7", key = "secret" },
				r => reply = r);

			var received = new System.Collections.Generic.List<Message>();
			var parser = ClientMessages(received);
			var buffer = new byte[4096];
			int available = 0;
			// Bytes pile up after the unparsed ones; Parse lowers available as it consumes whole
			// frames, and the loop ends once one message has been decoded.
			while (received.Count == 0)
			{
				available += server.Receive(buffer, available, buffer.Length - available, SocketFlags.None);
				parser.Parse(buffer, 0, buffer.Length, ref available, null);
			}
			var request = Assert.IsType<C2L.Authorization>(received[0]);
			Assert.Equal(C2L.AuthorizationType.GuestSignIn, request.authorizationType);
			Assert.Equal("secret", request.key);

			// The reply reuses the request's messageId, which is what lets the client find the
			// callback that was passed to Send.
			server.Send(Frame(new L2C.AuthorizationResult { messageId = request.messageId, userId = 7, restoreSessionKey = 99 }));
			for (int i = 0; i < 200 && reply == null; i++)
			{
				Thread.Sleep(10);
				// The reply reaches the callback only when this is called, so reply stays null
				// until then.
				client.ProcessIncomingMessages();
			}
			Assert.Equal(7ul, reply.userId);
			Assert.Equal(99, reply.restoreSessionKey);

			client.Close();
			server.Close();
			listener.Stop();
		}

		[Fact]
		public void TruncatedFrameWaitsForTheRest()
		{
			var frame = Frame(new C2L.SetName { name = "player" });
			var received = new System.Collections.Generic.List<Message>();
			var parser = ClientMessages(received);

			// One byte short of a full frame: Parse must emit nothing and leave all the bytes
			// counted as available.
			int available = frame.Length - 1;
			parser.Parse(frame, 0, frame.Length, ref available, null);
			Assert.Empty(received);
			Assert.Equal(frame.Length - 1, available);

			available = frame.Length;
			parser.Parse(frame, 0, frame.Length, ref available, null);
			Assert.Equal("player", Assert.IsType<C2L.SetName>(Assert.Single(received)).name);
			// Available drops to zero once the whole frame has been consumed.
			Assert.Equal(0, available);
		}

		[Fact]
		public async System.Threading.Tasks.Task AutoServerAnswersItsHandler()
		{
			// The probe only finds a free port and releases it so that the AutoServer can bind it.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			var www = AutoServer.Server.NewServer("test", "/nonexistent", port, (query, run) => run());
			www.AddHandler("/echo/", body => "got " + body);
			using (var http = new HttpClient())
			{
				var answer = await http.PostAsync("http://127.0.0.1:" + www.Port + "/echo/", new StringContent("hello"));
				Assert.Equal("got hello", await answer.Content.ReadAsStringAsync());
				// A path with no registered handler is answered with 404.
				var missing = await http.GetAsync("http://127.0.0.1:" + www.Port + "/nothing/here");
				Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
			}
			www.Stop();
		}

		[Fact]
		public void Rle0RoundTrip()
		{
			// There are 100 bytes with only three nonzero, so long zero runs should shrink the
			// output below 20 bytes.
			var data = new byte[100];
			data[3] = 7;
			data[50] = 1;
			data[51] = 2;
			var compressed = new byte[100];
			var packer = new BitPacker(compressed);
			new Compressor.RLE0().Compress(data, data.Length, packer);
			Assert.True(packer.Length < 20);

			var restored = new byte[100];
			new Compressor.RLE0().Decompress(restored, restored.Length, new BitPacker(compressed));
			Assert.Equal(data, restored);
		}
	}
}
