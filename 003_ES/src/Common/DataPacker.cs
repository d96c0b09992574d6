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
  /// bits is the plain width for integers and strings, and the mantissa width for floats; sign and
  /// exponent are -1 when unused.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  public class SizeAttribute : Attribute
  {
    public int bits,sign,exponent;
    public SizeAttribute(int bits)
    {
      this.bits = bits;
      // -1 marks a non-float size; the float emitters push sign and exponent as given, so this
      // form should not be used on float fields.
      sign = exponent = -1;
    }

    // Construct a signed floating point packer field
    public SizeAttribute(int exponent,int mantissa)
    {
      // The two-argument form always reserves a sign bit.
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
  }

}
