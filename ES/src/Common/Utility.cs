/*
 * Collects shared helpers: draining queues and stacks, XML serialization to and from bytes or
 * streams, float interpolation and angle wrapping, bit tricks, a deterministic text description of
 * a type's fields, a CRC-32 checksum, and string cleaning for JSON, file names and typed-in names.
 * It also declares UserTables, the table set whose tables the lobby functions edit.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Common
{
	public static class SystemExtensions
	{
		public static void Pump<T>(this Queue<T> queue, Action<T> f)
		{
			// Items that f enqueues while pumping are processed too, since the loop runs until the
			// queue is empty.
			while (queue.Count > 0)
			{
				f(queue.Dequeue ());
			}
		}

		public static void Pump<T>(this Stack<T> stack, Action<T> f)
		{
			while (stack.Count > 0)
			{
				f(stack.Pop ());
			}
		}
	}

	public class UserTables : ES.TableSet<UserTables>
	{
		public ES.Table<Account> account;
		public ES.Table<Possession> possession;
		public ES.Table<PossessionUpgrade> possessionUpgrade;
		public ES.Table<Loadout> loadout;
		public ES.Table<Equipped> equipped;
		public ES.Table<FittedWeaponModifier> fittedWeaponModifier;
		public ES.Table<ActiveExtractor> activeExtractor;
		public ES.Table<Rating> rating;
		public ES.Table<GrantedAchievement> grantedAchievement;
		public ES.Table<PossessionHealth> possessionHealth;
		public ES.Table<CurrentSubscriptionStatus> currentSubscriptionStatus;
	}

	public static class Utility
	{
		public static byte[] SerializeCustomObject<T>(T customObject, Type[] extraTypes)
		{
			using (var memoryStream = new MemoryStream())
			{
				var ser = new XmlSerializer(typeof(T), extraTypes);
				Encoding enc = Encoding.GetEncoding("utf-8");
				using (var writer = XmlWriter.Create(memoryStream, new XmlWriterSettings() {CloseOutput = false, Encoding = enc, OmitXmlDeclaration = false, Indent = true}))
				{
					ser.Serialize(writer, customObject);
					
					return memoryStream.ToArray();
				}
			}
		}

		public static void SerializeCustomObject<T>(T customObject, Type[] extraTypes, 
			Stream streamToWrite)
		{
			// Writes the whole serialized buffer at the stream's current position and leaves the
			// stream open.
			byte[] res = SerializeCustomObject<T>(customObject, extraTypes);
			streamToWrite.Write(res, 0, res.Length);
		}

		public static T DeserializeCustomObject<T>(byte[] bytesArray, Type[] extraTypes)
		{
			using (var memoryStream = new MemoryStream(bytesArray))
			{
				var s = new XmlSerializer(typeof(T), extraTypes);
				using (XmlReader reader = XmlReader.Create(memoryStream, new XmlReaderSettings()))
				{
					T obj = (T)s.Deserialize(reader);
					return obj;
				}
			}
		}

		public static T DeserializeCustomObject<T>(Stream streamToRead, Type[] extraTypes)
		{
			var s = new XmlSerializer(typeof(T), extraTypes);
			// The reader reads from the caller's stream, and with default settings it does not
			// close that stream.
			using (XmlReader reader = XmlReader.Create(streamToRead, new XmlReaderSettings()))
			{
				T obj = (T)s.Deserialize(reader);
				return obj;
			}
		}

		public static float InverseLerp(float from, float to, float value)
		{
			// Ascending range: value is clamped and then scaled, so from 10 to 20 with value 15
			// gives 0.5.
			if (from < to)
			{
				if (value < from)
				{
					return 0.0f;
				}
				if (value > to)
				{
					return 1.0f;
				}
				value -= from;
				value /= to - from;
				return value;
			}
			// This point is reached only when from >= to, so this branch means equal endpoints,
			// which return 0.
			if (from <= to)
			{
				return 0.0f;
			}
			// Descending range: from 20 to 10 with value 12 gives 1 - 2/10 = 0.8, so 0 still maps
			// to from and 1 to to.
			if (value < to)
			{
				return 1.0f;
			}
			if (value > from)
			{
				return 0.0f;
			}
			return (1.0f - ((value - to) / (from - to)));
		}

		public static float Clamp01(float value)
		{
			if (value < 0.0f)
			{
				return 0;
			}
			else if (value > 1.0f)
			{
				return 1f;
			}
			else
			{
				return value;
			}
		}

		public static float Lerp(float from, float to, float t)
		{
			// t is clamped, so Lerp(0, 10, 1.5) returns 10.
			return from + (to - from) * Clamp01(t);
		}

		// Keep a normalized in a proper range
		public static float TruncateAngle(float a)
		{
			// Adds or subtracts one turn at a time, so -30 becomes 330 and 725 becomes 5; the
			// number of loop passes grows with the size of the input.
			while (a < 0.0f)
			{
				a += 360.0f;
			}
			while (a >= 360.0f)
			{
				a -= 360.0f;
			}
			return a;
		}

		// Returns (int)Math.Floor(Math.Log(v, 2)) + 1:
		// It returns how long to write v as binary string,
		// given v > 0
		// taken from
		// https://graphics.stanford.edu/~seander/bithacks.html#IntegerLog
		private static int[] multiplyDeBruijnBitPosition = new int[] {
			0, 9, 1, 10, 13, 21, 2, 29, 11, 14, 16, 18, 22, 25, 3, 30,
			8, 12, 20, 28, 15, 17, 24, 7, 19, 27, 23, 6, 26, 5, 4, 31
		};
		
		public static int CalcUsedBits(uint v)
		{
			// Examples: 5 gives 3 and 8 gives 4; 0 gives 1, the same as 1.
			v |= v >> 1; // first round down to one less than a power of 2 
			v |= v >> 2;
			v |= v >> 4;
			v |= v >> 8;
			v |= v >> 16;
			return multiplyDeBruijnBitPosition[(uint)((v * 0x07C4ACDDU) >> 27)] + 1;
		}

		public static int CalcUsedBits(int v)
		{
			// A negative value is reinterpreted as a uint with the top bit set, so it gives 32.
			return CalcUsedBits((uint)v);
		}

		public static int CalcUsedBits(ulong x)
		{
			// Example: 1UL << 40 has a high half of 256, which gives 32 + 9 = 41.
			if (x >> 32 == 0) 
				return CalcUsedBits((uint)(x & uint.MaxValue));
			else
				return 32 + CalcUsedBits((uint)(x >> 32));
		}

		// Counts how many 1's are set in a word
		// taken from https://graphics.stanford.edu/~seander/bithacks.html#CountBitsSetSideways
		// never mind wikipedia: https://en.wikipedia.org/wiki/Hamming_weight
		public static int CountBits(int i)
		{
			// Example: 11 (binary 1011) gives 3.
			i = i - ((i >> 1) & 0x55555555);
			i = (i & 0x33333333) + ((i >> 2) & 0x33333333);
			return (((i + (i >> 4)) & 0x0F0F0F0F) * 0x01010101) >> 24;
		}

		public static int FirstMask(int i)
		{
			// Keeps only the run of ones starting at bit 0, so adding 1 yields the lowest zero
			// bit: 1011 gives 0100, 0 gives 1 and -1 gives 0.
			i &= i<<16 | 0xFFFF;
			i &= i<<8 | 0xFF;
			i &= i<<4 | 0x0F;
			i &= i<<2 | 0x03;
			i &= i<<1 | 0x01;
			return i+1;
		}

		public static void GenerateTypeString(Type type, StringBuilder buffer)
		{
			// Fields and attributes are sorted by name so the text does not depend on reflection
			// order; only public fields are listed, and nested types follow the outer type's
			// fields recursively.
			foreach (var fld in type.GetFields().OrderBy(fld => fld.Name))
			{
				buffer.Append(fld.FieldType.Name + " " + fld.Name);
				if (fld.IsLiteral)
				{
					// Constants are read with a null instance because they belong to no object.
					buffer.Append("=" + fld.GetValue(null).ToString());
				}
				foreach (object atr in fld.GetCustomAttributes(true).OrderBy(atr => atr.GetType().Name))
				{
					buffer.Append(" [");
					buffer.Append(atr.GetType().Name);
					foreach (var atrfld in atr.GetType().GetFields().OrderBy(fld => fld.Name))
					{
						// Attribute field values are appended back to back with no separator.
						buffer.Append(atrfld.GetValue(atr).ToString());
					}
					buffer.Append("]");
				}
				buffer.Append("\n");
			}
			foreach (var nested in type.GetNestedTypes().OrderBy(fld => fld.Name))
			{
				GenerateTypeString(nested, buffer);
			}
		}

		// Implemented according to ethernet specifications, taken from link below.
		// https://code.google.com/archive/p/crcsharp/source/default/source

		static uint[] crc32Table = null;

		static void BuildCrc32Table()
		{
			crc32Table = new uint[256];

			for(uint i=0; i<256; i++)
			{
				uint value = i;
				for (int j=0; j<8; ++j)
				{
					value = (value & 1) == 1? (value >> 1) ^ 0xEDB88320 : (value >> 1);
				}
				crc32Table[i] = value;
			}
		}

		public static uint ComputeCrc32Hash(byte[] array)
		{
			// The table is built on the first call and kept in the static field.
			if (crc32Table == null)
				BuildCrc32Table();

			// The register starts with all bits set and is returned as it is after the last byte,
			// so an empty array gives 0xFFFFFFFF.
			uint crc = 0xFFFFFFFF;

			for(int i=0; i<array.Length; i++)
			{
				byte index = (byte)((crc & 0xFF));
				crc = (crc >> 8);
				crc = crc ^ crc32Table[index ^ array[i]];
			}

			return crc;
		}

		public static string LimitByteLengthUtf8(string input, int maxLength)
		{
			// Keeps the longest prefix whose UTF-8 byte count fits, recounting the whole prefix
			// for each character; "héllo" with maxLength 2 gives "h", because "hé" takes 3 bytes.
			return new string(input.TakeWhile((c, i) => Encoding.UTF8.GetByteCount(input.Substring(0, i + 1)) <= maxLength).ToArray());
		}

		public static string CleanForJSON(string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				return "";
			}

			char c = '\0';
			int i;
			int len = s.Length;
			var sb = new StringBuilder(len + 4);
			for (i = 0; i < len; i++)
			{
				c = s[i];
				switch (c)
				{
					case '\\':
					case '"':
						sb.Append('\\');
						sb.Append(c);
						break;
					case '/':
						sb.Append('\\');
						sb.Append(c);
						break;
					case '\b':
						sb.Append("\\b");
						break;
					case '\t':
						sb.Append("\\t");
						break;
					case '\n':
						sb.Append("\\n");
						break;
					case '\f':
						sb.Append("\\f");
						break;
					case '\r':
						sb.Append("\\r");
						break;
					default:
						if (c < ' ')
						{
							string t = "000" + ((int)c).ToString("X");
							sb.Append("\\u" + t.Substring(t.Length - 4));
						}
						else
						{
							sb.Append(c);
						}
						break;
				}
			}
			return sb.ToString();
		}

		public static string RemoveInvalidPathSymbols(string fileName)
		{
			foreach (char c in Path.GetInvalidFileNameChars())
			{
				// Removes each character that the current platform rejects in file names.
				fileName = fileName.Replace(c.ToString(), string.Empty);
			}
			return fileName;
		}

		public static string FixInputName(string input)
		{
			// The class matches the listed symbols and the hyphen. Runs of whitespace then
			// collapse to one space and all spaces are removed, so "a - b\tc" ends as "abc".
			Regex r = new Regex("[\\~#%&*{}/:<>?|\"-]");
			input = r.Replace(input, "");
			input = Regex.Replace(input, @"\s+"," ");
			return input.Replace(" ", "");
		}
	}
}
