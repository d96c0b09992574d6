/*
 * Reads and writes values as one continuous stream of bits over a caller-supplied byte array, most
 * significant bit first, so a field can take any width and the next field may start mid-byte. The
 * cursor is bytePos plus bitPos, and every Pack or Unpack call advances it, so values must be
 * unpacked in exactly the order and widths they were packed. Integers, floats, strings, dates and
 * vectors are all built on PackByte and UnpackByte. A buffer must be attached through a
 * constructor or a Reset overload that takes an array before any call.
 */
using System;
using System.Text;
using Common;

namespace Common {
	public class BitPacker {
		/// <summary>
		/// Counts bytes touched since offset, including a partly filled last byte; e.g. offset 0,
		/// bytePos 2, bitPos 3 gives 3, while BitLength gives 19.
		/// </summary>
		public int Length {
			get {return (this.bitPos == 0 ? this.bytePos : this.bytePos + 1) - this.offset;}
		}
		public int BitLength {
			get {return (this.bytePos - this.offset) * 8 + this.bitPos;}
		}
		/// <summary>
		/// Returns a new instance each time with a null buffer; it must get an array through
		/// Reset(byte[]) or Reset(byte[], int, int), since Reset(int, int) keeps the current
		/// buffer.
		/// </summary>
		public static BitPacker EmptyPacker {
			get {return new BitPacker();}
		}

		private byte[] buffer;
		private int length;
		/// <summary>
		/// Start of the region inside buffer; the overflow checks compare bytePos against offset +
		/// length.
		/// </summary>
		public int offset;
		private int bytePos;
		/// <summary>
		/// Bits already used in buffer[bytePos], 0 to 7; zero means the cursor sits on a byte
		/// boundary.
		/// </summary>
		private int bitPos;
		private byte[] tmp;
		public const int DefaultStringBits = 512;

		/// <summary>
		/// Scratch arrays shared by every float call on this instance for reinterpreting float bits
		/// as uint, so float calls on one instance must not overlap.
		/// </summary>
		private float[] floatBuf = new float[1];
		private uint[] uint32Buf = new uint[1];

		//constructor

		private BitPacker() {}

		public BitPacker(byte[] buf, int offset, int len) {
			this.Reset(buf, offset, len);
		}
		public BitPacker(byte[] buf) {
			this.Reset(buf);
		}

		//housekeeping

		public void Skip(int bits) {
			// Moves the cursor without touching bytes; e.g. bitPos 5 plus 12 bits gives 17, so
			// bytePos grows by 2 and bitPos becomes 1.
			this.bitPos += bits;
			this.bytePos += this.bitPos / 8;
			this.bitPos %= 8;
		}
		public void Reset(byte[] buf) {
			this.buffer = buf;
			this.offset = 0;
			this.bytePos = 0;
			this.bitPos = 0;
			this.length = buf.Length;
		}
		public void Reset(byte[] buf, int offset, int len) {
			this.buffer = buf;
			this.offset = offset;
			this.bytePos = offset;
			this.bitPos = 0;
			this.length = len;
		}
		public void Reset(int offset, int len) {
			this.offset = offset;
			this.bytePos = offset;
			this.bitPos = 0;
			this.length = len;
		}

		//byte

		public void PackByte(byte val, int size = 8) {
			// Writes the low size bits of val; val must have no bits set above size, because it is
			// OR-ed in unmasked. The cases are: the value ends the current byte exactly, it
			// straddles into the next byte, or it stays inside the current byte.
			int bitPosNext = bitPos + size;
			if (bitPosNext == 8) {
				if (bitPos == 0) {
					buffer[bytePos++] = val;
				}else {
					buffer[bytePos++] |= val;
				}
				this.bitPos = 0;
			}else if (bitPosNext > 8) {
				// valPos1 bits finish this byte and valPos2 bits go to the top of the next; e.g.
				// val 5 (101), size 3, bitPos 6 puts 10 in the low two bits here, sets the next
				// byte to 0x80 and leaves bitPos 1.
				int valPos1 = 8 - bitPos;
				int valPos2 = size - valPos1;
				buffer[bytePos] |= (byte)(val >> valPos2);
				buffer[bytePos + 1] = (byte)(val << (8 - valPos2));
				++bytePos;
				this.bitPos = valPos2;
			}else {
				if (bitPos == 0) {
					// A fresh byte is cleared first because the OR below only sets bits; the other
					// branches assign whole new bytes for the same reason.
					buffer[bytePos] = 0;
				}
				buffer[bytePos] |= (byte)(val << (8 - bitPosNext));
				this.bitPos = bitPosNext;
			}
			// Ending exactly at offset + length on a byte boundary is allowed; any position past
			// that throws.
			if ((bytePos > offset + length) || (bytePos == offset + length && bitPos > 0)) {
				throw new System.OverflowException("buffer length = " + length);
			}
		}
		public byte UnpackByte(int size = 8) {
			byte val;
			int bitPosNext = bitPos + size;
			if (bitPosNext == 8) {
				val = (byte)(buffer[bytePos] & ~(0xff << size));
				++bytePos;
				this.bitPos = 0;
			}else if (bitPosNext > 8) {
				int valPos1 = 8 - bitPos;
				int valPos2 = size - valPos1;
				// Takes the low valPos1 bits of this byte as the high part and the top valPos2
				// bits of the next byte as the low part.
				val = (byte)(
					((buffer[bytePos] & ~(0xff << valPos1)) << valPos2) |
					(buffer[bytePos + 1] >> (8 - valPos2))
				);
				++bytePos;
				this.bitPos = valPos2;
			}else {
				val = (byte)((buffer[bytePos] >> (8 - bitPosNext)) & ~(0xff << size));
				this.bitPos = bitPosNext;
			}
			if ((bytePos > offset + length) || (bytePos == offset + length && bitPos > 0)) {
				throw new System.OverflowException("buffer length = " + length);
			}
			return val;
		}

		//sbyte

		public void PackSByte(sbyte val, int size = 8) {
			byte buf = (byte)val;
			// Negative values are masked to size bits so their sign bits don't spill into earlier
			// fields; e.g. -3 in 4 bits is written as 1101.
			if (val >= 0 || size == 8) {
				this.PackByte((byte)buf, size);
			}else {
				byte mask = (byte)~(0xff << size);
				this.PackByte((byte)(buf & mask), size);
			}
		}
		public sbyte UnpackSByte(int size = 8) {
			byte val = this.UnpackByte(size);
			// A set top bit means negative, so the bits above size are filled with ones; e.g. 110
			// in 3 bits gives 0x7FE, whose low byte 0xFE is -2.
			if (val >> (size - 1) == 0 || size == 8) {
				return (sbyte)val;
			}else {
				return (sbyte)((uint)0xff << size | val);
			}
		}

		//uint32

		public static void PackType(BitPacker packer, int val) => packer.PackSInt32(val);
		/// <summary>
		/// Like the int overload, these write at full width: signed 64 bits for long, unsigned 32
		/// for uint.
		/// </summary>
		public static void PackType(BitPacker packer, long val) => packer.PackSInt64(val);
		public static void PackType(BitPacker packer, uint val) => packer.PackUInt32(val);

		public void PackUInt32(uint val, int size = 32) {
			// Writes the size % 8 leading bits first, then whole bytes from the highest; val must
			// fit in size bits. E.g. size 12, val 0xABC writes 4 bits of 0xA, then 0xBC.
			int valRest = size % 8;
			if (valRest > 0) {
				this.PackByte((byte)(val >> (size - valRest)), valRest);
			}
			valRest = size - valRest;
			while (valRest > 0) {
				valRest -= 8;
				this.PackByte((byte)(val >> valRest));
			}
		}
		public uint UnpackUInt32(int size = 32) {
			uint val = (uint)0;
			int valRest = size;
			// Reads whole bytes while more than 8 bits remain, then the last 1 to 8; for size 12
			// that is 8 then 4 bits, the same big-endian bit sequence PackUInt32 wrote as 4 then
			// 8.
			while(valRest > 8) {
				valRest -= 8;
				val <<= 8;
				val |= this.UnpackByte();
			}
			if (valRest > 0) {
				val <<= valRest;
				val |= this.UnpackByte(valRest);
			}
			return val;
		}

		//int32

		public void PackSInt32(int val, int size = 32) {
			uint buf = (uint)val;
			// Size 32 skips masking because C# takes 32-bit shift counts modulo 32, so 0xffffffff
			// << 32 leaves all bits set and the mask would become 0.
			if (val >= 0 || size == 32) {
				this.PackUInt32((uint)buf, size);
			}else {
				uint mask = ~(0xffffffff << size);
				this.PackUInt32((uint)(buf & mask), size);
			}
		}
		public int UnpackSInt32(int size = 32) {
			uint val = this.UnpackUInt32(size);
			// E.g. size 4 read as 13 (1101) gives (-1 << 4) | 13 = -3; size 32 is excluded for the
			// same shift-count reason.
			if (val >> (size - 1) == 0 || size == 32) {
				return (int)val;
			}else {
				return (int)(-1 << size) | (int)val;
			}
		}
		
		//uint64

		public void PackUInt64(ulong val, int size = 64) {
			int valRest = size % 8;
			if (valRest > 0) {
				this.PackByte((byte)(val >> (size - valRest)), valRest);
			}
			valRest = size - valRest;
			while (valRest > 0) {
				valRest -= 8;
				this.PackByte((byte)(val >> valRest));
			}
		}
		public ulong UnpackUInt64(int size = 64) {
			ulong val = (ulong)0;
			int valRest = size;
			while(valRest > 8) {
				valRest -= 8;
				val <<= 8;
				val |= this.UnpackByte();
			}
			if (valRest > 0) {
				val <<= valRest;
				val |= this.UnpackByte(valRest);
			}
			return val;
		}
		
		//int64

		public void PackSInt64(long val, int size = 64) {
			ulong buf = (ulong)val;
			if (val >= 0 || size == 64) {
				this.PackUInt64((ulong)buf, size);
			}else {
				ulong mask = ~(0xffffffffffffffff << size);
				this.PackUInt64((ulong)(buf & mask), size);
			}
		}
		public long UnpackSInt64(int size = 64) {
			ulong val = this.UnpackUInt64(size);
			if (val >> (size - 1) == 0 || size == 64) {
				return (long)val;
			}else {
				return (-1L << size) | (long)val;
			}
		}

		//float(32bit)

		public void PackSingle(float val) {
			floatBuf[0] = val;
			System.Buffer.BlockCopy(floatBuf, 0, uint32Buf, 0, sizeof(float));
			this.PackUInt32(uint32Buf[0]);
		}
		public float UnpackSingle() {
			uint32Buf[0] = this.UnpackUInt32();
			System.Buffer.BlockCopy(uint32Buf, 0, floatBuf, 0, sizeof(uint));
			return floatBuf[0];
		}

		/// <summary>
		/// Packs val into a smaller float format with an optional sign bit, exponent bits (up to 8)
		/// and mantissa bits (up to 23); the exponent is re-biased and the mantissa keeps only its
		/// top bits, truncated rather than rounded.
		/// </summary>
		public void PackSingle(float val, int sign, int exponent, int mantissa) {
			floatBuf[0] = val;
			System.Buffer.BlockCopy(floatBuf, 0, uint32Buf, 0, sizeof(float));
			uint val32 = uint32Buf[0];
			uint sign32 = val32 >> 31;
			uint exp32 = (val32 >> 23) & 0xff;
			uint man32 = val32 & 0x7fffff;
			uint buf32;
			// expMax is the small format's bias; e.g. exponent 5 gives 15, so exponents below 113
			// flush to zero and those from 144 up become all-ones with zero mantissa.
			uint expMax = (0x7fu >> (8 - exponent));
			if ((0x80u - expMax) > exp32) {
				buf32 = (uint)0;
			}else if ((0x80u + expMax + 1) <= exp32) {
				buf32 = (0xffu >> (8 - exponent)) << mantissa;
			}else {
				// E.g. 1.0f has exp32 127, stored as 127 + 15 - 127 = 15 with mantissa 0.
				buf32 = ((exp32 + expMax - 0x7fu) << mantissa) | (man32 >> (23 - mantissa));
			}
			if (sign == 1) {
				this.PackUInt32((sign32 << (exponent + mantissa)) | buf32, 1 + exponent + mantissa);
			}else {
				this.PackUInt32(buf32, exponent + mantissa);
			}
		}
		public float UnpackSingle(int sign, int exponent, int mantissa) {
			uint val;
			if (sign == 1) {
				val = this.UnpackUInt32(1 + exponent + mantissa);
			}else {
				val = this.UnpackUInt32(exponent + mantissa);
			}
			// With no packed sign bit this shift leaves 0, so the result is non-negative.
			uint sign32 = (val >> (exponent + mantissa));
			uint exp32 = (val >> mantissa) & (0xffu >> (8 - exponent));
			uint man32 = (val & (0x7fffffu >> (23 - mantissa)));
			uint buf32 = (sign32 << 31) | (man32 << (23 - mantissa));
			uint expMax = (0x7fu >> (8 - exponent));
			// An all-ones exponent maps back to 255, zero keeps exponent 0 with the mantissa bits,
			// and anything else is re-biased, e.g. 15 + 127 - 15 = 127 for 1.0.
			if (exp32 == (uint)(0xffu >> (8 - exponent))) {
				buf32 |= (uint)0x7f800000;
			}else if (exp32 > 0) {
				buf32 |= (exp32 + 0x7fu - expMax) << 23;
			}
			uint32Buf[0] = buf32;
			System.Buffer.BlockCopy(uint32Buf, 0, floatBuf, 0, 4);
			return floatBuf[0];
		}

		//string

		public void PackString(string val, int size = BitPacker.DefaultStringBits) {
			// Writes a UTF-8 byte count, then the bytes; counts below 255 take one byte, larger
			// ones take the 0xFF marker followed by a 12-bit count.
			byte[] temp = Encoding.UTF8.GetBytes(val);
			int bytes = temp.Length;
			if (bytes >= 0xff) {
				this.PackByte(0xff);
				this.PackUInt32((uint)bytes, 12);
			}else {
				this.PackByte((byte)bytes);
			}
			for (int i = 0; i < bytes; ++i) {
				this.PackByte(temp[i]);
			}
		}
		public string UnpackString(int size = BitPacker.DefaultStringBits) {
			// 4096 bytes hold the largest count a 12-bit length can express, 4095.
			if (tmp == null) {
				tmp = new byte[4096];
			}
			int bytes = this.UnpackByte();
			if (bytes == 0xFF) {
				bytes = (int)this.UnpackUInt32(12);
			}
			for (int i = 0; i < bytes; ++i) {
				tmp[i] = this.UnpackByte();
			}
			return Encoding.UTF8.GetString(tmp, 0, bytes);
		}

		//System.DateTime

		public void PackDateTime(DateTime val, int size = 64) {
			// ToBinary folds ticks and Kind into one long, so the round trip keeps Kind.
			this.PackSInt64(val.ToBinary(), size);
		}
		public DateTime UnpackDateTime(int size = 64) {
			return DateTime.FromBinary(this.UnpackSInt64(size));
		}

		//Quaternion

		public void PackQuaternion(BEPUutilities.Quaternion val) {
			this.PackSingle(val.X);
			this.PackSingle(val.Y);
			this.PackSingle(val.Z);
			this.PackSingle(val.W);
		}
		public BEPUutilities.Quaternion UnpackQuaternion() {
			float w = this.UnpackSingle();
			float x = this.UnpackSingle();
			float y = this.UnpackSingle();
			float z = this.UnpackSingle();
			return new BEPUutilities.Quaternion(w, x, y, z);
		}

		public void PackQuaternion(BEPUutilities.Quaternion val, int sign, int exponent, int mantissa) {
			this.PackSingle(val.X, sign, exponent, mantissa);
			this.PackSingle(val.Y, sign, exponent, mantissa);
			this.PackSingle(val.Z, sign, exponent, mantissa);
			this.PackSingle(val.W, sign, exponent, mantissa);
		}
		public BEPUutilities.Quaternion UnpackQuaternion(int sign, int exponent, int mantissa) {
			float w = this.UnpackSingle(sign, exponent, mantissa);
			float x = this.UnpackSingle(sign, exponent, mantissa);
			float y = this.UnpackSingle(sign, exponent, mantissa);
			float z = this.UnpackSingle(sign, exponent, mantissa);
			return new BEPUutilities.Quaternion(w, x, y, z);
		}

		//Vector3

		public void PackVector3(BEPUutilities.Vector3 val) {
			this.PackSingle(val.X);
			this.PackSingle(val.Y);
			this.PackSingle(val.Z);
		}
		public BEPUutilities.Vector3 UnpackVector3() {
			float x = this.UnpackSingle();
			float y = this.UnpackSingle();
			float z = this.UnpackSingle();
			return new BEPUutilities.Vector3(x, y, z);
		}

		public void PackVector3(BEPUutilities.Vector3 val, int sign, int exponent, int mantissa) {
			this.PackSingle(val.X, sign, exponent, mantissa);
			this.PackSingle(val.Y, sign, exponent, mantissa);
			this.PackSingle(val.Z, sign, exponent, mantissa);
		}
		public BEPUutilities.Vector3 UnpackVector3(int sign, int exponent, int mantissa) {
			float x = this.UnpackSingle(sign, exponent, mantissa);
			float y = this.UnpackSingle(sign, exponent, mantissa);
			float z = this.UnpackSingle(sign, exponent, mantissa);
			return new BEPUutilities.Vector3(x, y, z);
		}

		//Vector2

		public void PackVector2(BEPUutilities.Vector2 val) {
			this.PackSingle(val.X);
			this.PackSingle(val.Y);
		}
		public BEPUutilities.Vector2 UnpackVector2() {
			float x = this.UnpackSingle();
			float y = this.UnpackSingle();
			return new BEPUutilities.Vector2(x, y);
		}

		public void PackVector2(BEPUutilities.Vector2 val, int sign, int exponent, int mantissa) {
			this.PackSingle(val.X, sign, exponent, mantissa);
			this.PackSingle(val.Y, sign, exponent, mantissa);
		}
		public BEPUutilities.Vector2 UnpackVector2(int sign, int exponent, int mantissa) {
			float x = this.UnpackSingle(sign, exponent, mantissa);
			float y = this.UnpackSingle(sign, exponent, mantissa);
			return new BEPUutilities.Vector2(x, y);
		}

		//block

		public void PackBlock(byte[] block, int blockOfs, int bytes) {
			// Blocks start on a byte boundary, skipping unused bits of the current byte;
			// UnpackBlock skips the same way, so both sides stay aligned.
			if (this.bitPos != 0) {
				++this.bytePos;
				this.bitPos = 0;
			}
			Buffer.BlockCopy(block, blockOfs, this.buffer, this.bytePos, bytes);
			this.bytePos += bytes;
		}
		public void UnpackBlock(byte[] block, int blockOfs, int bytes) {
			if (this.bitPos != 0) {
				++this.bytePos;
				this.bitPos = 0;
			}
			Buffer.BlockCopy(this.buffer, this.bytePos, block, blockOfs, bytes);
			this.bytePos += bytes;
		}
	}
}
