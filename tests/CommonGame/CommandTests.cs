/*
 * Checks that client commands survive packing and unpacking. The first test writes a 64-bit
 * session, then a ring of commands with their header, and reads them back through C2GS.Unpack and
 * then Commands.Unpack, comparing each decoded field with what was sent. The second test packs a
 * 20-command window straight through Commands.Pack and checks which commands arrive alive.
 */
using System;
using BEPUutilities;
using Common;
using Common.Game;
using Common.Game.Input;
using Common.Game.Physics;
using Xunit;

namespace Tests.CommonGame
{
	// the command message as Net.Send packs it (session first) and as the server reads it back:
	// C2GS.Unpack for the header, then Commands.Unpack for the commands that follow
	public class CommandTests
	{
		static CommandTests()
		{
			Startup.Run();
		}

		[Fact]
		public void CommandMessagePacksAndUnpacks()
		{
			// The ring has 64 slots and is indexed with mask 63, so a command with time t sits in
			// slot t & 63; for example, 98 & 63 = 34.
			var ring = new Commands.Command[64];
			ring[98 & 63] = new Commands.Command { time = 98, observeTime = 90, alive = true, yaw = -90, pitch = 10, moveVector = new Vector2(0.5f, -1), buttons = Buttons.Run | Buttons.Shoot, hitMannequinID = 4000, hitBoxType = HitBoxType.Head };
			// This slot holds a command whose time 7 does not match its slot, and the assert below
			// expects it back with time 0.
			ring[99 & 63] = new Commands.Command { time = 7, alive = true };
			ring[100 & 63] = new Commands.Command { time = 100, observeTime = 92, alive = true, buttons = Buttons.Run | Buttons.Shoot };
			var sent = new Protocol.C2GS.Command { commands = ring, mask = 63, index = 98, length = 3, localTime = 100, lastStateTime = 95, leadTime = 5, lerpTime = 3 };
			var datagram = new byte[1400];
			var packer = new BitPacker(datagram);
			// The session goes first, as 64 bits, because C2GS.Unpack reads it into
			// received.session before the header.
			packer.PackUInt64(1234, 64);
			sent.Pack(packer);

			var reader = new BitPacker(datagram);
			var received = new Protocol.C2GS.Command();
			Protocol.C2GS.Unpack(received, reader);
			var commands = new Commands.Command[received.length];
			// Length and localTime come from the header just read, so this call must follow
			// C2GS.Unpack on the same reader.
			Commands.Unpack(commands, (int)received.length, received.localTime, reader);

			Assert.Equal(1234ul, received.session);
			Assert.Equal((100, 95, 5, 3u, 3u), (received.localTime, received.lastStateTime, received.leadTime, received.lerpTime, received.length));
			// Yaw -90 is read back as 270.
			Assert.Equal((98, 90, 270f, 10f), (commands[0].time, commands[0].observeTime, commands[0].yaw, commands[0].pitch));
			Assert.Equal(new Vector2(0.65f, -1), commands[0].moveVector);
			Assert.Equal((Buttons.Run | Buttons.Shoot, 4000ul, HitBoxType.Head), (commands[0].buttons, commands[0].hitMannequinID, commands[0].hitBoxType));
			Assert.Equal(0, commands[1].time);
			Assert.Equal((100, 92, Buttons.Run | Buttons.Shoot, 0ul), (commands[2].time, commands[2].observeTime, commands[2].buttons, commands[2].hitMannequinID));
		}

		// a window of 20 commands, as after a stall: only the 4 oldest go as not alive
		[Fact]
		public void LongWindowKeepsTheNewestCommandsAlive()
		{
			var ring = new Commands.Command[64];
			for (int t = 81; t <= 100; t++)
				ring[t & 63] = new Commands.Command { time = t, observeTime = t - 8, alive = true, yaw = 90, buttons = Buttons.Shoot };
			var datagram = new byte[1400];
			Commands.Pack(ring, 20, 63, 81, 100, new BitPacker(datagram));
			var commands = new Commands.Command[20];
			Commands.Unpack(commands, 20, 100, new BitPacker(datagram));

			// Slots 3 and 4 hold times 84 and 85: the four oldest commands, 81 to 84, arrive not
			// alive.
			Assert.Equal((false, true), (commands[3].alive, commands[4].alive));
			Assert.Equal((100, 92, 90f, Buttons.Shoot), (commands[19].time, commands[19].observeTime, commands[19].yaw, commands[19].buttons));
		}
	}
}
