/*
 * Carries player input commands over the wire as a compact bit stream. Pack reads a window of
 * count commands from a ring buffer, using (index + i) & mask. Unpack writes the same window into
 * slots 0..count-1. Both sides rebuild each command's time from localTime and its position, so
 * they must pass the same localTime and count. Observe delta and buttons are delta coded within
 * one packet, starting from 16 and Buttons.None. Both methods must keep the same start values and
 * field order, or every later bit is misread.
 */
using System;
using Common.Game;
using Common.Game.Physics;
using Common.Game.Input;
using BEPUutilities;
using ES;
using ES.Constraints;
using static Common.Game.Protocol;
using Common.Debug;

namespace Common.Game
{
	public static class Commands
	{
		/// <summary>
		/// Pack and Unpack both carry Buttons in this many bits, so every flag has to fit in them
		/// to reach the other side.
		/// </summary>
		public const int ButtonBits = 19;

		public struct Command : IComponent
		{
			/// <summary>
			/// Attribute-driven packing skips client and alive. Pack below does not write client at
			/// all and sends alive as its own bit.
			/// </summary>
			[DontPackAttribute]
			public UInt64 client;
			[DontPackAttribute]
			public Boolean alive;

			// header
			[SizeAttribute(24)]
			public Int32 time;
			[SizeAttribute(24)]
			public Int32 observeTime;

			// inputs
			public Buttons buttons;
			// view direction
			public float yaw;
			public float pitch;
			// analog intensity of movement
			public Vector2 moveVector;
			//Raycast mannequinID
			public UInt64 hitMannequinID;
			public HitBoxType hitBoxType;
		}

		/// <summary>
		/// The commands array is used as a ring, with mask as its length minus one, and index is
		/// the slot of the oldest command in the window. Only the newest 16 commands are sent in
		/// full.
		/// </summary>
		public static void Pack(Command[] commands, Int32 count, Int32 mask, Int32 index, Int32 localTime, BitPacker packer)
		{
			Buttons previousButtons = Buttons.None;
			// Must match the start value in Unpack, because the first alive command with a delta
			// of 16 sends a single 0 bit.
			int observeDiff = 16;
			for (Int32 i = 0; i < count; ++i)
			{
				// false command is packed as only 1 zero bit
				Int32 c = (index + i) & mask;
				// Each position i expects time localTime - (count - 1) + i. With count 3 and
				// localTime 100, the slots must hold times 98, 99 and 100. A slot holding any
				// other time is sent as one 0 bit.
				if (commands[c].time != localTime - (count - 1) + i)
				{
					packer.PackByte(0, 1);
					continue;
				}
				packer.PackByte(1, 1);

				// Over 16 commands all but the newest 16 are packed as not alive, keeping only the
				// respawn bit.
				if (!commands[c].alive || count - i > 16)
				{
					packer.PackByte(0, 1); // Command is NOT Alive
					if ((commands[c].buttons & Buttons.Respawn) != 0)
						packer.PackByte(1, 1); // Respawn
					else
						packer.PackByte(0, 1); // NORespawn
				}
				else
				{
					packer.PackByte(1, 1); // Command is Alive

					// The gap is clamped to 0..127 so it fits the 7 bits below. For example, time
					// 500 and observeTime 480 give 20. A gap above 127 comes back as time - 127,
					// and a negative gap comes back as time.
					int observeDelta = Math.Max(Math.Min(commands[c].time - commands[c].observeTime, 127), 0);
					if (observeDelta == observeDiff)
						packer.PackByte(0, 1);
					else
					{
						packer.PackByte(1, 1);
						packer.PackByte((byte)observeDelta, 7);
						observeDiff = observeDelta;
					}

					// Yaw and pitch are elements of the interval [-PI, PI]
					packer.PackSingle(Utility.TruncateAngle(commands[c].yaw));
					packer.PackSingle(Utility.TruncateAngle(commands[c].pitch));

					// Each axis is quantized to one of seven levels in 3 bits, so exact analog
					// values are lost.
					packer.PackByte(GetMovementVectorCode(commands[c].moveVector.X), 3);
					packer.PackByte(GetMovementVectorCode(commands[c].moveVector.Y), 3);

					var currentButtons = commands[c].buttons;
					// Only alive commands update previousButtons, on both sides, so dead commands
					// in between do not break the delta.
					if (currentButtons == previousButtons)
						packer.PackByte(0, 1);
					else
					{
						packer.PackByte(1, 1);
						packer.PackUInt32((UInt32)currentButtons, ButtonBits);
						previousButtons = currentButtons;
					}

					var id = commands[c].hitMannequinID;
					// An id of 0 means no hit. Only the low 2 bits of hitBoxType are sent.
					if (id == 0)
						packer.PackByte(0, 1);
					else
					{
						packer.PackByte(1, 1);
						packer.PackUInt64(id, 64);
						packer.PackByte((byte)commands[c].hitBoxType, 2);
					}
				}
			}
		}

		/// <summary>
		/// Reads the same bit sequence Pack writes, in the same order. Slots with no command get
		/// time 0, and their other fields keep whatever they held before.
		/// </summary>
		public static void Unpack(Command[] commands, Int32 count, Int32 localTime, BitPacker packer)
		{
			Buttons previousButtons = Buttons.None;
			Buttons currentButtons;
			int observeDiff = 16;
			for (Int32 i = 0; i < count; ++i)
			{
				if (packer.UnpackByte(1) == 0)
				{
					// false command
					commands[i].time = 0;
					continue;
				}
				commands[i].time = localTime - (count - 1) + i;

				if (packer.UnpackByte(1) == 0)
				{
					// A dead command restores only the respawn flag in buttons. Its yaw, pitch,
					// move vector, observe time and hit fields are left as they were.
					commands[i].alive = false;
					bool resp = packer.UnpackByte(1) == 1;
					commands[i].buttons = resp ? Buttons.Respawn : 0;
				}
				else
				{
					commands[i].alive = true;

					// A 0 bit reuses the last gap read in this packet, or 16 if none was read yet.
					if (packer.UnpackByte(1) == 0)
						commands[i].observeTime = commands[i].time - observeDiff;
					else
					{
						observeDiff = packer.UnpackByte(7);
						commands[i].observeTime = commands[i].time - observeDiff;
					}

					// Yaw and pitch are elements of the interval [-PI, PI]
					commands[i].yaw = packer.UnpackSingle();
					commands[i].pitch = packer.UnpackSingle();

					commands[i].moveVector.X = GetMovementVectorSpeed(packer.UnpackByte(3));
					commands[i].moveVector.Y = GetMovementVectorSpeed(packer.UnpackByte(3));

					if (packer.UnpackByte(1) == 1)
					{
						currentButtons = (Buttons)packer.UnpackUInt32(ButtonBits);
						commands[i].buttons = currentButtons;
						previousButtons = currentButtons;
					}
					else
						commands[i].buttons = previousButtons;

					if (packer.UnpackByte(1) == 1)
					{
						commands[i].hitMannequinID = packer.UnpackUInt64(64);
						commands[i].hitBoxType = (HitBoxType)packer.UnpackByte(2);
					}
					else
						commands[i].hitMannequinID = 0;
				}
			}
		}

		/// <summary>
		/// Maps a speed to a 3-bit code by threshold bands. For example, 0.5 gives code 2, which
		/// decodes to 0.65, and -0.05 gives code 0, which decodes to 0. A NaN fails every
		/// comparison and gives code 3.
		/// </summary>
		private static byte GetMovementVectorCode(float speed)
		{
			if (speed < 0)
			{
				if (speed > -0.1f)
					return 0; // 0
				if (speed > -0.4f)
					return 4; // 0.3
				if (speed > -0.7f)
					return 5; // 0.65
				return 6; // 1.0
			}
			else
			{
				if (speed < 0.1f)
					return 0; // 0
				if (speed < 0.4f)
					return 1; // 0.3
				if (speed < 0.7f)
					return 2; // 0.65
				return 3; // 1.0
			}
		}

		/// <summary>
		/// This is the inverse of GetMovementVectorCode. Code 0 and the unused code 7 both decode
		/// to 0 through the default branch.
		/// </summary>
		private static float GetMovementVectorSpeed(byte code)
		{
			switch (code)
			{
				case 1:
					return 0.30f;
				case 2:
					return 0.65f;
				case 3:
					return 1.00f;
				case 4:
					return -0.30f;
				case 5:
					return -0.65f;
				case 6:
					return -1.00f;
				default:
					return 0.00f;
			}
		}
	}
}
