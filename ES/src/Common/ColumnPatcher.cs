/*
 * Encodes column values through a shared BitPacker, taking bit widths from size so a column can be
 * packed narrower than its type. Single-argument overloads write the value alone. Two-argument
 * overloads encode val2 against val1: integers as val1 XOR val2, and floats, vectors, quaternions
 * and IDs as a 1-bit changed flag plus the new value only when it differs. The reader must call
 * the matching Unpack overload with the same val1. bitPacker and size, and referredIDs for IDs,
 * must be set first.
 */
using System;
using ES;
using Common;

namespace Common {
	public class ColumnPatcher {
		/// <summary>
		/// Widths for the column being coded; for floats, bits serves as the mantissa width
		/// alongside sign and exponent.
		/// </summary>
		public SizeAttribute size = new SizeAttribute(-1);
		//runtime objects
		public BitPacker bitPacker;

		//cache buffer to used to invert the foreign keys
		public ulong[] referredIDs;
		/// <summary>
		/// Only the first referredIDCount entries of referredIDs are searched, and they must be
		/// sorted ascending.
		/// </summary>
		public int referredIDCount;

		public UserTables users;
		public ItemTables items;
		public CardTables cards;

		//bool

		public void PackBool(bool val) {
			// A bool takes one bit.
			this.bitPacker.PackByte(val ? (byte)1 : (byte)0, 1);
		}
		public bool UnpackBool() {
			byte ret = this.bitPacker.UnpackByte(1);
			return ret == 0 ? false : true;
		}

		//byte

		public void PackByte(byte val) {
			this.bitPacker.PackByte(val, size.bits);
		}
		public void PackByte(byte val1, byte val2) {
			// Equal values write 0; UnpackByte(val1) XORs again to recover val2, e.g. 5 and 7
			// write 2, and 5 ^ 2 gives 7.
			this.bitPacker.PackByte((byte)(val1 ^ val2), size.bits);
		}
		public byte UnpackByte() {
			return this.bitPacker.UnpackByte(size.bits);
		}
		public byte UnpackByte(byte val1) {
			return (byte)(val1 ^ this.bitPacker.UnpackByte(size.bits));
		}

		//uint32

		public void PackUInt32(uint val) {
			this.bitPacker.PackUInt32(val, size.bits);
		}
		public void PackUInt32(uint val1, uint val2) {
			this.bitPacker.PackUInt32(val1 ^ val2, size.bits);
		}
		public uint UnpackUInt32() {
			return this.bitPacker.UnpackUInt32(size.bits);
		}
		public uint UnpackUInt32(uint val1) {
			return val1 ^ this.bitPacker.UnpackUInt32(size.bits);
		}

		//int32

		public void PackSInt32(int val) {
			this.bitPacker.PackSInt32(val, size.bits);
		}
		public void PackSInt32(int val1, int val2) {
			// A negative XOR result is masked by PackSInt32 and sign-extended by UnpackSInt32, so
			// the round trip holds while it fits in size.bits signed bits.
			this.bitPacker.PackSInt32(val1 ^ val2, size.bits);
		}
		public int UnpackSInt32() {
			return this.bitPacker.UnpackSInt32(size.bits);
		}
		public int UnpackSInt32(int val1) {
			return val1 ^ this.bitPacker.UnpackSInt32(size.bits);
		}

		//uint64

		public void PackUInt64(ulong val) {
			this.bitPacker.PackUInt64(val, size.bits);
		}
		public void PackUInt64(ulong val1, ulong val2) {
			this.bitPacker.PackUInt64(val1 ^ val2, size.bits);
		}
		public ulong UnpackUInt64() {
			return this.bitPacker.UnpackUInt64(size.bits);
		}
		public ulong UnpackUInt64(ulong val1) {
			return val1 ^ this.bitPacker.UnpackUInt64(size.bits);
		}
		
		//int64

		public void PackSInt64(long val) {
			this.bitPacker.PackSInt64(val, size.bits);
		}
		public void PackSInt64(long val1, long val2) {
			this.bitPacker.PackSInt64(val1 ^ val2, size.bits);
		}
		public long UnpackSInt64() {
			return this.bitPacker.UnpackSInt64(size.bits);
		}
		public long UnpackSInt64(long val1) {
			return val1 ^ this.bitPacker.UnpackSInt64(size.bits);
		}

		//float(32bit)

		public void PackSingleFull(float val) {
			this.bitPacker.PackSingle(val);
		}
		public void PackSingleFull(float val1, float val2) {
			// An unchanged value costs one 0 bit; otherwise a 1 bit precedes val2 in full 32-bit
			// form. The test is float ==, so NaN never matches and is written again.
			if (val1 == val2) {
				this.bitPacker.PackByte(0, 1);
				return;
			}
			this.bitPacker.PackByte(1, 1);
			this.bitPacker.PackSingle(val2);
		}
		public float UnpackSingleFull() {
			return this.bitPacker.UnpackSingle();
		}
		public float UnpackSingleFull(float val1) {
			// A 0 flag keeps val1, the value the caller already holds.
			if (this.bitPacker.UnpackByte(1) != 1) {
				return val1;
			}else {
				return this.bitPacker.UnpackSingle();
			}
		}

		public void PackSingle(float val) {
			// size.bits is passed as the mantissa width.
			this.bitPacker.PackSingle(val, this.size.sign, this.size.exponent, this.size.bits);
		}
		public void PackSingle(float val1, float val2) {
			if (val1 == val2) {
				this.bitPacker.PackByte(0, 1);
				return;
			}
			this.bitPacker.PackByte(1, 1);
			this.bitPacker.PackSingle(val2, this.size.sign, this.size.exponent, this.size.bits);
		}
		public float UnpackSingle() {
			return this.bitPacker.UnpackSingle(this.size.sign, this.size.exponent, this.size.bits);
		}
		public float UnpackSingle(float val1) {
			if (this.bitPacker.UnpackByte(1) != 1) {
				return val1;
			}else {
				return this.bitPacker.UnpackSingle(this.size.sign, this.size.exponent, this.size.bits);
			}
		}

		//string

		public void PackString(string val) {
			this.bitPacker.PackString(val, this.size.bits);
		}
		public string UnpackString() {
			return this.bitPacker.UnpackString(this.size.bits);
		}

		//System.DateTime

		public void PackDateTime(DateTime val) {
			this.bitPacker.PackDateTime(val);
		}
		public DateTime UnpackDateTime() {
			return this.bitPacker.UnpackDateTime();
		}

		//Quaternion

		public void PackQuaternionFull(BEPUutilities.Quaternion val) {
			this.bitPacker.PackQuaternion(val);
		}
		public void PackQuaternionFull(BEPUutilities.Quaternion val1, BEPUutilities.Quaternion val2) {
			// Compared with the Quaternion == operator; when equal, only the 0 flag is written.
			if (val1 == val2) {
				this.bitPacker.PackByte(0, 1);
				return;
			}
			this.bitPacker.PackByte(1, 1);
			this.bitPacker.PackQuaternion(val2);
		}
		public BEPUutilities.Quaternion UnpackQuaternionFull() {
			return this.bitPacker.UnpackQuaternion();
		}
		public BEPUutilities.Quaternion UnpackQuaternionFull(BEPUutilities.Quaternion val1) {
			if (this.bitPacker.UnpackByte(1) != 1) {
				return val1;
			}else {
				return this.bitPacker.UnpackQuaternion();
			}
		}

		public void PackQuaternion(BEPUutilities.Quaternion val) {
			this.bitPacker.PackQuaternion(val, this.size.sign, this.size.exponent, this.size.bits);
		}
		public void PackQuaternion(BEPUutilities.Quaternion val1, BEPUutilities.Quaternion val2) {
			if (val1 == val2) {
				this.bitPacker.PackByte(0, 1);
				return;
			}
			this.bitPacker.PackByte(1, 1);
			this.bitPacker.PackQuaternion(val2, this.size.sign, this.size.exponent, this.size.bits);
		}
		public BEPUutilities.Quaternion UnpackQuaternion() {
			return this.bitPacker.UnpackQuaternion(this.size.sign, this.size.exponent, this.size.bits);
		}
		public BEPUutilities.Quaternion UnpackQuaternion(BEPUutilities.Quaternion val1) {
			if (this.bitPacker.UnpackByte(1) != 1) {
				return val1;
			}else {
				return this.bitPacker.UnpackQuaternion(this.size.sign, this.size.exponent, this.size.bits);
			}
		}

		//Vector3

		public void PackVector3Full(BEPUutilities.Vector3 val) {
			this.bitPacker.PackVector3(val);
		}
		public void PackVector3Full(BEPUutilities.Vector3 val1, BEPUutilities.Vector3 val2) {
			if (val1 == val2) {
				this.bitPacker.PackByte(0, 1);
				return;
			}
			this.bitPacker.PackByte(1, 1);
			this.bitPacker.PackVector3(val2);
		}
		public BEPUutilities.Vector3 UnpackVector3Full() {
			return this.bitPacker.UnpackVector3();
		}
		public BEPUutilities.Vector3 UnpackVector3Full(BEPUutilities.Vector3 val1) {
			if (this.bitPacker.UnpackByte(1) != 1) {
				return val1;
			}else {
				return this.bitPacker.UnpackVector3();
			}
		}

		public void PackVector3(BEPUutilities.Vector3 val) {
			this.bitPacker.PackVector3(val, this.size.sign, this.size.exponent, this.size.bits);
		}
		public void PackVector3(BEPUutilities.Vector3 val1, BEPUutilities.Vector3 val2) {
			if (val1 == val2) {
				this.bitPacker.PackByte(0, 1);
				return;
			}
			this.bitPacker.PackByte(1, 1);
			this.bitPacker.PackVector3(val2, this.size.sign, this.size.exponent, this.size.bits);
		}
		public BEPUutilities.Vector3 UnpackVector3() {
			return this.bitPacker.UnpackVector3(this.size.sign, this.size.exponent, this.size.bits);
		}
		public BEPUutilities.Vector3 UnpackVector3(BEPUutilities.Vector3 val1) {
			if (this.bitPacker.UnpackByte(1) != 1) {
				return val1;
			}else {
				return this.bitPacker.UnpackVector3(this.size.sign, this.size.exponent, this.size.bits);
			}
		}

		//Vector2

		public void PackVector2Full(BEPUutilities.Vector2 val) {
			this.bitPacker.PackVector2(val);
		}
		public BEPUutilities.Vector2 UnpackVector2Full() {
			return this.bitPacker.UnpackVector2();
		}

		public void PackVector2(BEPUutilities.Vector2 val) {
			this.bitPacker.PackVector2(val, this.size.sign, this.size.exponent, this.size.bits);
		}
		public BEPUutilities.Vector2 UnpackVector2() {
			return this.bitPacker.UnpackVector2(this.size.sign, this.size.exponent, this.size.bits);
		}
		
		//id
		
		public void PackID(ulong id) {
			// Writes the position of id in referredIDs instead of the 64-bit id, so size.bits need
			// only cover referredIDCount; BinarySearch needs the range sorted and id present.
			int idIndex = Array.BinarySearch(this.referredIDs, 0, this.referredIDCount, id);
			this.bitPacker.PackUInt32((uint)idIndex, this.size.bits);
		}
		public void PackID(ulong id1, ulong id2) {
			if (id1 == id2) {
				this.bitPacker.PackByte(0, 1);
				return;
			}
			this.bitPacker.PackByte(1, 1);
			// After the 1 flag, the changed id is written as its index.
			PackID(id2);
		}
		public ulong UnpackID() {
			int idIndex = (int)this.bitPacker.UnpackUInt32(this.size.bits);
			// Maps the index back through referredIDs, so reader and writer need identical arrays.
			return this.referredIDs[idIndex];
		}
		public ulong UnpackID(ulong id1) {
			if (this.bitPacker.UnpackByte(1) != 1) {
				return id1;
			}else {
				return UnpackID();
			}
		}
	}
}
