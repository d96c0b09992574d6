/*
 * Checks that the collector rebuilds the newest version's full state even when fragments arrive
 * out of order. Receive writes each fragment as a real datagram and hands the collector the
 * unpacked header and the same reader, so Add reads on from where Unpack stopped.
 */
using System;
using System.Linq;
using Common;
using Common.Game;
using Xunit;

namespace Tests.CommonGame
{
	// full-state datagrams as the server sends them (session, message, fragment bytes; the last
	// fragment leads with its 16-bit length), read back as GameMatchBase reads them
	public class FragmentCollectorTests
	{
		static FragmentCollectorTests()
		{
			Startup.Run();
		}

		static void Receive(GameMatchBase.FragmentCollector collector, int version, byte fragment, byte totalFragments, byte[] payload)
		{
			// 1400 bytes holds the 8-byte session, the header, the length and up to 1300 payload
			// bytes.
			var datagram = new byte[1400];
			var packer = new BitPacker(datagram);
			packer.PackUInt64(77, 64);
			new Protocol.GS2C.FullState { tablesVersion = version, fragment = fragment, totalFragments = totalFragments }.Pack(packer);
			// With two fragments, fragment 1 is the last and carries the 40-byte length.
			if (fragment == totalFragments - 1)
				packer.PackUInt32((uint)payload.Length, 16);
			packer.PackBlock(payload, 0, payload.Length);

			var reader = new BitPacker(datagram);
			collector.Add(Protocol.GS2C.Unpack<Protocol.GS2C.FullState>(reader), reader);
		}

		static byte[] Bytes(int count, byte value)
		{
			return Enumerable.Repeat(value, count).ToArray();
		}

		[Fact]
		public void OutOfOrderFragmentsRebuildTheNewestVersion()
		{
			var collector = new GameMatchBase.FragmentCollector();

			Receive(collector, 5, 0, 2, Bytes(1300, 5));
			Receive(collector, 6, 1, 2, Bytes(40, 62));
			Assert.False(collector.IsComplete());

			// Version 6 supersedes version 5, so its 1300 bytes of 61 replace the 5s and join the
			// 40 bytes of 62 received earlier: 1300 + 40 = 1340.
			Receive(collector, 6, 0, 2, Bytes(1300, 61));
			Assert.True(collector.IsComplete());
			Assert.Equal(1340, collector.fullSize);
			Assert.All(collector.buffer.Take(1300), b => Assert.Equal(61, b));
			Assert.All(collector.buffer.Skip(1300).Take(40), b => Assert.Equal(62, b));
		}
	}
}
