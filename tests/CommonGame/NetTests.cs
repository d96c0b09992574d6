/*
 * Checks that Net keeps only datagrams with the session key passed to SetServer. The test reads
 * the bound port from the captured log, sends one FullState with a foreign key and one with the
 * right key, then polls Net.Update and inspects the FullState queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Common;
using Common.Debug;
using Common.Game;
using Xunit;

namespace Tests.CommonGame
{
	// datagrams sent to the socket Net binds, read by Net.Update as GameMatchBase drives it
	public class NetTests
	{
		/// <summary>
		/// Keeps every message at every level, so the test can find the bound-port line.
		/// </summary>
		class Lines : ILogger
		{
			public readonly List<string> lines = new List<string>();
			public void Log(LogTag type, string message, ulong entity = 0) { lines.Add(message); }
			public void Trace(LogTag type, string message, ulong entity = 0) { lines.Add(message); }
			public void Warning(LogTag type, string message, ulong entity = 0) { lines.Add(message); }
			public void Error(LogTag type, string message, ulong entity = 0) { lines.Add(message); }
			public void Fatal(LogTag type, string message, ulong entity = 0) { lines.Add(message); }
		}

		/// <summary>
		/// Packs 8 bytes of session, then the kind byte at offset 8 and the mark byte at offset 9.
		/// </summary>
		static byte[] Datagram(ulong session, byte kind, byte mark)
		{
			var buffer = new byte[16];
			var packer = new BitPacker(buffer);
			packer.PackUInt64(session, 64);
			packer.PackByte(kind, 8);
			packer.PackByte(mark, 8);
			return buffer;
		}

		[Fact]
		public void DatagramWithForeignSessionKeyIsDropped()
		{
			var log = new Lines();
			var net = new Net { log = log };
			net.Start();
			try
			{
				int port = int.Parse(log.lines.Find(l => l.StartsWith("UDP socket bound to ")).Split(':')[1]);
				net.SetServer("127.0.0.1:9", 0xABCDEF, 1, 2);
				using (var server = new UdpClient())
				{
					var to = new IPEndPoint(IPAddress.Loopback, port);
					server.Send(Datagram(0x123456, (byte)Protocol.MessageKind.FullState, 1), 16, to);
					server.Send(Datagram(0xABCDEF, (byte)Protocol.MessageKind.FullState, 2), 16, to);
				}

				var fullStates = net.incoming[(int)Protocol.MessageKind.FullState];
				var clock = Stopwatch.StartNew();
				while (fullStates.Count < 1 && clock.ElapsedMilliseconds < 2000)
				{
					net.Update();
					Thread.Sleep(5);
				}
				// A final wait and Update give a later foreign datagram the chance to be queued,
				// so a count of 1 shows it was dropped.
				Thread.Sleep(50);
				net.Update();

				Assert.Equal(1, fullStates.Count);
				// Mark 2 at offset 9 identifies the datagram sent with 0xABCDEF.
				Assert.Equal(2, fullStates.Peek()[9]);
			}
			finally
			{
				// Runs in finally, so the socket is released even when an assertion fails.
				net.Kill();
			}
		}
	}
}
