/*
 * Maps each supported field type to the emitters that write Reflection.Emit IL for its bit packing
 * and table column diffing, and to its text form for JSON and the editor. SizeAttribute holds a
 * field's bit budget: an integer width, a sign/exponent/mantissa float layout, or a small float
 * layout that Fixed turns into the sign/exponent/mantissa form before any float emitter sees it.
 * FindPacker builds the type table on first use and adds enum types to it on demand.
 * InitComponentPackersAndComparers runs the static Init of the generic packer and comparer for
 * every concrete component type in the loaded assemblies.
 */
using System;

namespace Common
{
  // DontPack makes this metadata field not sent to client
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  public class DontPackAttribute : Attribute
  {
    public DontPackAttribute()
    {
    }
  }

  /// <summary>
  /// Field budget for packing; which fields carry meaning depends on the constructor used, and -1
  /// marks a field as unused.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  public class SizeAttribute : Attribute
  {
    /// <summary>
    /// bits is the integer or string width, or the mantissa width in the float forms; sign and
    /// exponent are -1 in the integer form.
    /// </summary>
    public int bits,sign,exponent;
    public SizeAttribute(int bits)
    {
      this.bits = bits;
      sign = exponent = -1;
    }

    // Construct a signed floating point packer field
    public SizeAttribute(int exponent,int mantissa)
    {
      sign = 1;
      this.exponent = exponent;
      this.bits = mantissa;
    }

    // Construct a floating point packer field. Note that sign must be 0 or 1, exponent must be numBits-mantissaBits. mantissa is signed,
    // meaning that numBits is 1+exponent+(mantissa-1)
    public SizeAttribute(int sign,int exponent,int mantissa)
    {
      this.sign = sign;
      this.exponent = exponent;
      bits = mantissa;
    }

    // the small float form of a component field: fractionBits >= 0 marks it
    public int index = -1, fractionBits = -1;

    // Construct a small float packer field of a sign bit, bits exponent bits and fractionBits mantissa
    // bits (as the two-argument form). index tells the fields of one component apart.
    public SizeAttribute(int index, int bits, int fractionBits, int sign = 1)
    {
      // With three arguments, C# overload resolution prefers the (sign, exponent, mantissa)
      // constructor over this one, so this form is chosen only when all four arguments are given.
      this.index = index;
      this.bits = bits;
      this.fractionBits = fractionBits;
      this.sign = sign;
      // bits holds the exponent width here; Fixed later moves it into exponent and fractionBits
      // into bits.
      exponent = -1;
    }
  }

}

namespace Common
{
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using System.Reflection;
  using System.Reflection.Emit;
  using System.Text;
  using BEPUutilities;
  using ES;

  /// <summary>
  /// Maps a field type to the IL emitters of DataPackerAssembler that pack it into a BitPacker
  /// and patch it as a table column, and to its text form in the table JSON and the editor.
  /// </summary>
  public class DataPacker
  {
    /// <summary>
    /// One entry of the type table; each delegate is filled in by InitPackers, Integer, EnumPacker
    /// or Vector.
    /// </summary>
    public class TypePacker
    {
      // the size used when a field has no Size attribute; null for the full width floats
      public SizeAttribute defaultSize;

      /// <summary>
      /// Diff and Apply emit the ColumnPatcher body for a table column; their SizeAttribute
      /// argument is null when the field has no Size attribute, and the float and vector packers
      /// then choose the Full methods.
      /// </summary>
      public Action<ILGenerator, FieldInfo, FieldInfo, SizeAttribute> GenerateTableComponentDiff;
      public Action<ILGenerator, FieldInfo, FieldInfo, SizeAttribute> GenerateTableComponentApply;
      /// <summary>
      /// Set only for float and the vector types in this file; the other packers leave it null.
      /// </summary>
      public Action<ILGenerator, LocalBuilder, FieldInfo, SizeAttribute> MakeTableColumnSizeInitialiser;

      /// <summary>
      /// The IL emitters read the field from argument 0 and use the BitPacker in argument 1.
      /// </summary>
      internal Action<ILGenerator, FieldInfo, SizeAttribute> packerCode;
      internal Action<ILGenerator, FieldInfo, SizeAttribute> unpackerCode;
      internal Func<object, string> toText;
      internal Func<string, Type, object> fromText;

      public void MakePackerCode(ILGenerator generator, FieldInfo field, SizeAttribute size)
      {
        packerCode(generator, field, size);
      }

      public void MakeUnpackerCode(ILGenerator generator, FieldInfo field, SizeAttribute size)
      {
        unpackerCode(generator, field, size);
      }

      /// <summary>
      /// Appends the value with no separator; for strings and DateTime the text already carries its
      /// quotes, and vectors come out as a bracketed list.
      /// </summary>
      public void PackJSON(IComponent row, FieldInfo field, StringBuilder sb)
      {
        sb.Append(toText(field.GetValue(row)));
      }

      // row is a boxed component: the field is set inside the box
      public void UnpackJSON2(IComponent row, FieldInfo field, string value)
      {
        // Whitespace is trimmed before quotes, so a value like "  \"abc\" " becomes abc; the
        // string packer's fromText returns it unchanged.
        field.SetValue(row, fromText(value.Trim().Trim('"', '\''), field.FieldType));
      }

      public void ApplyEditorUpdate(IComponent row, FieldInfo field, string value)
      {
        // Editor text is parsed as given, with no trimming of quotes or whitespace.
        field.SetValue(row, fromText(value, field.FieldType));
      }
    }

    /// <summary>
    /// Filled once by InitPackers; afterwards only FindPacker adds to it, and only enum types,
    /// under a lock on the dictionary.
    /// </summary>
    static Dictionary<Type, TypePacker> packers;

    // null when the type is not supported
    public static TypePacker FindPacker(Type type)
    {
      if (packers == null)
        InitPackers(true);

      TypePacker packer;
      lock (packers)
      {
        // Enums get a packer on first lookup, which is then cached; any other missing type returns
        // null.
        if (!packers.TryGetValue(type, out packer) && type.IsEnum)
          packers[type] = packer = EnumPacker(type);
      }
      return packer;
    }

    // a JSON string literal, quotes included
    public static string PrepareString(string s)
    {
      return "\"" + Utility.CleanForJSON(s) + "\"";
    }

    public static void InitPackers(bool generateIL)
    {
      // Repeat calls do nothing once the table exists.
      if (packers != null)
        return;

      // The map is filled locally and published to packers only once complete, so FindPacker never
      // reads a partly built table.
      var map = new Dictionary<Type, TypePacker>();
      // A bool goes as a one-bit byte; text accepts "1" as well as anything bool.Parse takes, such
      // as true or False.
      map[typeof(bool)] = new TypePacker {
        defaultSize = new SizeAttribute(1),
        packerCode = (g, f, s) => DataPackerAssembler.GeneratePackBoolCode(g, f),
        unpackerCode = (g, f, s) => DataPackerAssembler.GenerateUnpackCode(g, f, new SizeAttribute(1), "UnpackByte"),
        GenerateTableComponentDiff = (g, tf, f, s) => DataPackerAssembler.GenerateTableComponentFieldDiffNoDelta(g, tf, f, "PackBool"),
        GenerateTableComponentApply = (g, tf, f, s) => DataPackerAssembler.GenerateTableComponentFieldApplyNoDelta(g, tf, f, "UnpackBool"),
        toText = v => (bool)v ? "true" : "false",
        fromText = (v, t) => v == "1" || bool.Parse(v)
      };
      map[typeof(byte)] = Integer(8, "PackByte", "UnpackByte");
      map[typeof(int)] = Integer(32, "PackSInt32", "UnpackSInt32");
      map[typeof(uint)] = Integer(32, "PackUInt32", "UnpackUInt32");
      map[typeof(long)] = Integer(64, "PackSInt64", "UnpackSInt64");
      map[typeof(ulong)] = Integer(64, "PackUInt64", "UnpackUInt64");
      // No defaultSize: without a Size attribute the one-argument PackSingle and UnpackSingle are
      // used at full width, and "R" keeps the text round-trippable.
      map[typeof(float)] = new TypePacker {
        packerCode = (g, f, s) => DataPackerAssembler.GeneratePackSingleCode(g, f, Fixed(s) ?? s, "PackSingle"),
        unpackerCode = (g, f, s) => DataPackerAssembler.GenerateUnpackSingleCode(g, f, Fixed(s) ?? s, "UnpackSingle"),
        GenerateTableComponentDiff = (g, tf, f, s) => DataPackerAssembler.GenerateTableComponentFieldDiff(g, tf, f, s == null ? "PackSingleFull" : "PackSingle"),
        GenerateTableComponentApply = (g, tf, f, s) => DataPackerAssembler.GenerateTableComponentFieldApply(g, tf, f, s == null ? "UnpackSingleFull" : "UnpackSingle"),
        MakeTableColumnSizeInitialiser = FloatSizeInitialiser,
        toText = v => ((float)v).ToString("R", CultureInfo.InvariantCulture),
        fromText = (v, t) => float.Parse(v, CultureInfo.InvariantCulture)
      };
      // fromText returns the text as is; quotes are removed by UnpackJSON2 before it.
      map[typeof(string)] = new TypePacker {
        defaultSize = new SizeAttribute(BitPacker.DefaultStringBits),
        packerCode = (g, f, s) => DataPackerAssembler.GeneratePackStringCode(g, f, s),
        unpackerCode = (g, f, s) => DataPackerAssembler.GenerateUnpackCode(g, f, s, "UnpackString"),
        GenerateTableComponentDiff = (g, tf, f, s) => DataPackerAssembler.GenerateTableComponentFieldDiffNoDelta(g, tf, f, "PackString"),
        GenerateTableComponentApply = (g, tf, f, s) => DataPackerAssembler.GenerateTableComponentFieldApplyNoDelta(g, tf, f, "UnpackString"),
        toText = v => PrepareString((string)v),
        fromText = (v, t) => v
      };
      // The "o" format with RoundtripKind keeps the DateTimeKind through text, and the value is
      // always packed in 64 bits.
      map[typeof(DateTime)] = new TypePacker {
        defaultSize = new SizeAttribute(64),
        packerCode = (g, f, s) => DataPackerAssembler.GeneratePackCode(g, f, s, "PackDateTime"),
        unpackerCode = (g, f, s) => DataPackerAssembler.GenerateUnpackCode(g, f, s, "UnpackDateTime"),
        GenerateTableComponentDiff = (g, tf, f, s) => DataPackerAssembler.GenerateTableComponentFieldDiffNoDelta(g, tf, f, "PackDateTime"),
        GenerateTableComponentApply = (g, tf, f, s) => DataPackerAssembler.GenerateTableComponentFieldApplyNoDelta(g, tf, f, "UnpackDateTime"),
        toText = v => "\"" + ((DateTime)v).ToString("o", CultureInfo.InvariantCulture) + "\"",
        fromText = (v, t) => DateTime.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
      };
      // Vector2 columns are written whole on every diff; Vector3 and Quaternion take the delta
      // path against the previous snapshot.
      map[typeof(Vector2)] = Vector<Vector2>("Vector2", false, v => new[] { v.X, v.Y }, a => new Vector2(a[0], a[1]));
      map[typeof(Vector3)] = Vector<Vector3>("Vector3", true, v => new[] { v.X, v.Y, v.Z }, a => new Vector3(a[0], a[1], a[2]));
      map[typeof(Quaternion)] = Vector<Quaternion>("Quaternion", true, v => new[] { v.X, v.Y, v.Z, v.W }, a => new Quaternion(a[0], a[1], a[2], a[3]));
      packers = map;
    }

    static TypePacker Integer(int bits, string packer, string unpacker)
    {
      return new TypePacker {
        defaultSize = new SizeAttribute(bits),
        packerCode = (g, f, s) => DataPackerAssembler.GeneratePackCode(g, f, s, packer),
        unpackerCode = (g, f, s) => DataPackerAssembler.GenerateUnpackCode(g, f, s, unpacker),
        GenerateTableComponentDiff = (g, tf, f, s) => DataPackerAssembler.GenerateTableComponentFieldDiff(g, tf, f, packer),
        GenerateTableComponentApply = (g, tf, f, s) => DataPackerAssembler.GenerateTableComponentFieldApply(g, tf, f, unpacker),
        toText = v => Convert.ToString(v, CultureInfo.InvariantCulture),
        fromText = (v, t) => Convert.ChangeType(v, t, CultureInfo.InvariantCulture)
      };
    }

    // enums go as UInt32 of just the bits that their largest value needs
    static TypePacker EnumPacker(Type type)
    {
      // OR of all values rather than the largest, so values 1, 2 and 4 give 7; a negative member
      // makes Convert.ToUInt32 throw an OverflowException.
      uint max = 0;
      foreach (var value in Enum.GetValues(type))
        max |= Convert.ToUInt32(value);

      // An enum whose values are all zero still gets one bit.
      return new TypePacker {
        defaultSize = new SizeAttribute(max == 0 ? 1 : Utility.CalcUsedBits(max)),
        packerCode = (g, f, s) => DataPackerAssembler.GeneratePackEnumCode(g, f, s.bits),
        unpackerCode = (g, f, s) => DataPackerAssembler.GenerateUnpackEnumCode(g, f, s.bits),
        GenerateTableComponentDiff = (g, tf, f, s) => DataPackerAssembler.GenerateTableComponentFieldDiff(g, tf, typeof(uint), f, "PackUInt32"),
        GenerateTableComponentApply = (g, tf, f, s) => DataPackerAssembler.GenerateTableComponentFieldApply(g, tf, typeof(uint), f, "UnpackUInt32"),
        toText = v => Convert.ToInt32(v).ToString(CultureInfo.InvariantCulture),
        fromText = (v, t) => Enum.ToObject(t, int.Parse(v, CultureInfo.InvariantCulture))
      };
    }

    // float vectors: full width without a Size attribute, else sign, exponent and mantissa of the attribute
    static TypePacker Vector<V>(string name, bool delta, Func<V, float[]> split, Func<float[], V> join)
    {
      // Method names are built from name; for "Vector3" with no Size attribute the table column
      // uses PackVector3Full and UnpackVector3Full, with one it uses PackVector3 and
      // UnpackVector3.
      return new TypePacker {
        packerCode = (g, f, s) => DataPackerAssembler.GeneratePackCustomSingleCode<V>(g, f, Fixed(s) ?? s, "Pack" + name),
        unpackerCode = (g, f, s) => DataPackerAssembler.GenerateUnpackCustomSingleCode(g, f, Fixed(s) ?? s, "Unpack" + name),
        GenerateTableComponentDiff = (g, tf, f, s) => {
          if (delta)
            DataPackerAssembler.GenerateTableComponentFieldDiff(g, tf, f, "Pack" + name + (s == null ? "Full" : ""));
          else
            DataPackerAssembler.GenerateTableComponentFieldDiffNoDelta(g, tf, f, "Pack" + name + (s == null ? "Full" : ""));
        },
        GenerateTableComponentApply = (g, tf, f, s) => {
          if (delta)
            DataPackerAssembler.GenerateTableComponentFieldApply(g, tf, f, "Unpack" + name + (s == null ? "Full" : ""));
          else
            DataPackerAssembler.GenerateTableComponentFieldApplyNoDelta(g, tf, f, "Unpack" + name + (s == null ? "Full" : ""));
        },
        MakeTableColumnSizeInitialiser = FloatSizeInitialiser,
        toText = v => "[" + string.Join(",", split((V)v).Select(x => x.ToString("R", CultureInfo.InvariantCulture))) + "]",
        fromText = (v, t) => join(v.Trim('[', ']').Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray())
      };
    }

    /// <summary>
    /// Names looked up by reflection on SizeAttribute, so renaming those fields breaks the emitted
    /// initialiser.
    /// </summary>
    static readonly string[] floatSizeFields = new string[] { "sign", "exponent", "bits" };

    static void FloatSizeInitialiser(ILGenerator generator, LocalBuilder sizeVar, FieldInfo field, SizeAttribute size)
    {
      // Emits stores of sign, exponent and bits into the column's size local; with no Size
      // attribute nothing is emitted, which matches the Full methods that take no size.
      if (size != null)
        DataPackerAssembler.MakeTableColumnSizeInitialiser(generator, sizeVar, Fixed(size) ?? size, floatSizeFields);
    }

    // the small float form as the sign, exponent and mantissa that the float emitters pass on
    static SizeAttribute Fixed(SizeAttribute size)
    {
      // Example: Size(0, 5, 10, 1) has bits 5 and fractionBits 10, and becomes sign 1, exponent 5,
      // bits 10; any other size, or null, gives null so callers keep the original.
      return size != null && size.fractionBits >= 0 ? new SizeAttribute(size.sign, size.bits, size.fractionBits) : null;
    }

    /// <summary>
    /// Emits the packer and comparer of every component type in the loaded assemblies.
    /// </summary>
    public static void InitComponentPackersAndComparers()
    {
      // Only assemblies already loaded at call time are scanned, so this must run after they are
      // loaded.
      foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
      {
        foreach (var type in assembly.GetTypes().Where(t => typeof(IComponent).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract && !t.ContainsGenericParameters))
        {
          // Init is a static method found by name on each closed generic type and invoked with no
          // arguments.
          typeof(ComponentPacker<>).MakeGenericType(type).GetMethod("Init").Invoke(null, null);
          typeof(ComponentComparer<>).MakeGenericType(type).GetMethod("Init").Invoke(null, null);
        }
      }
    }
  }
}
