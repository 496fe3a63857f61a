/*
 * Wraps numbers for the evaluator, with one class per primitive width, each holding a single value
 * that its DataValue overrides expose. There are two conversion paths. The To* methods use plain
 * casts that keep low bits or drop fractions. ConvertTo(Type, bool) builds a value of a requested
 * runtime type with overflow checks and throws ArgumentException for types it has no case for.
 * GetValue boxes the held value, SetValue replaces it through System.Convert, and Clone copies it
 * into a new wrapper so later SetValue calls don't affect the copy.
 */
using System;

public partial class ArithmeticEvaluator
{
    private sealed partial class Int32Value : DataValue
    {
        /// <summary>
        /// Converts intValue to the requested type. The unsigned flag routes the value through uint
        /// first, but inside checked(...) that nested (uint) cast is also checked. So a negative
        /// value throws OverflowException there rather than being reinterpreted: 200 to SByte
        /// throws either way, 100 succeeds, and -1 with unsigned throws for every checked case.
        /// </summary>
        public override object ConvertTo(Type type, bool unsigned)
        {
            if (type == typeof(IntPtr))
            {
                // A 32-bit IntPtr needs an int, so the unsigned route throws for negatives. On
                // 64-bit, the uint cast outside checked zero-extends in an unchecked context, so
                // -1 becomes 4294967295.
                if (IntPtr.Size == 4)
                {
                    return new IntPtr(unsigned ? checked((int)(uint)intValue) : intValue);
                }
                return new IntPtr(unsigned ? (long)(uint)intValue : (long)intValue);
            }
            if (type == typeof(UIntPtr))
            {
                // With unsigned, the unchecked cast keeps the bit pattern (-1 gives 4294967295);
                // without it, a negative value throws.
                return new UIntPtr(unsigned ? (uint)intValue : checked((uint)intValue));
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                    return unsigned ? checked((sbyte)(uint)intValue) : checked((sbyte)intValue);
                case TypeCode.Byte:
                    return unsigned ? checked((byte)(uint)intValue) : checked((byte)intValue);
                case TypeCode.Int16:
                    return unsigned ? checked((short)(uint)intValue) : checked((short)intValue);
                case TypeCode.UInt16:
                    return unsigned ? checked((ushort)(uint)intValue) : checked((ushort)intValue);
                case TypeCode.Int32:
                    // The signed route needs no check because the value is already an int.
                    return unsigned ? checked((int)(uint)intValue) : intValue;
                case TypeCode.UInt32:
                    return unsigned ? (uint)intValue : checked((uint)intValue);
                case TypeCode.Int64:
                    return unsigned ? (long)(uint)intValue : (long)intValue;
                case TypeCode.UInt64:
                    return unsigned ? (ulong)(uint)intValue : checked((ulong)intValue);
                case TypeCode.Double:
                    // Double represents every int and uint exactly, so no check is needed here.
                    return unsigned ? (double)(uint)intValue : (double)intValue;
            }
            // Type codes without a case above, such as Boolean, Char or Decimal, are rejected.
            throw new ArgumentException();
        }
    }

    /// <summary>
    /// The To* methods below are unchecked casts that keep the low-order bits in an unchecked
    /// context, so 4294967297 gives 1 from ToInt32 and -1 gives 65535 from ToUInt16.
    /// </summary>
    private sealed class Int64Value : DataValue
    {
        private long int64Value;

        public Int64Value(long value)
        {
            int64Value = value;
        }

        public override Type GetValueType()
        {
            return typeof(long);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Int64;
        }

        /// <summary>
        /// Reinterprets the 64-bit pattern rather than checking the sign, so -1 yields
        /// 18446744073709551615.
        /// </summary>
        public override Operand ToUnsignedValue()
        {
            return new UInt64Value((ulong)int64Value);
        }

        public override Operand Clone()
        {
            return new Int64Value(int64Value);
        }

        public override object GetValue()
        {
            return int64Value;
        }

        public override void SetValue(object value)
        {
            // Convert.ToInt64 rounds fractional doubles to the nearest integer, with ties to even,
            // and throws OverflowException for values outside the long range.
            int64Value = Convert.ToInt64(value);
        }

        public override bool ToBoolean()
        {
            return int64Value != 0L;
        }

        public override char ToChar()
        {
            return (char)int64Value;
        }

        public override byte ToByte()
        {
            return (byte)int64Value;
        }

        public override sbyte ToSByte()
        {
            return (sbyte)int64Value;
        }

        public override short ToInt16()
        {
            return (short)int64Value;
        }

        public override int ToInt32()
        {
            return (int)int64Value;
        }

        public override long ToInt64()
        {
            return int64Value;
        }

        public override ushort ToUInt16()
        {
            return (ushort)int64Value;
        }

        public override uint ToUInt32()
        {
            return (uint)int64Value;
        }

        public override ulong ToUInt64()
        {
            return (ulong)int64Value;
        }

        public override float ToSingle()
        {
            // Implicit conversion; beyond 2^24 the low digits are rounded away.
            return int64Value;
        }

        public override double ToDouble()
        {
            // Exact up to 2^53; larger magnitudes are rounded to the nearest double.
            return int64Value;
        }

        public override IntPtr ToIntPtr()
        {
            // Truncating to int first means the 32-bit IntPtr(int) constructor always receives an
            // in-range value.
            if (IntPtr.Size == 4)
            {
                return new IntPtr((int)int64Value);
            }
            return new IntPtr(int64Value);
        }

        public override UIntPtr ToUIntPtr()
        {
            if (UIntPtr.Size == 4)
            {
                return new UIntPtr((uint)int64Value);
            }
            return new UIntPtr((ulong)int64Value);
        }

        /// <summary>
        /// Follows the same scheme as the Int32 version, with ulong as the unsigned route. Because
        /// the nested (ulong) cast is checked inside checked(...), unsigned changes results only in
        /// the unchecked UIntPtr, UInt64 and Double branches.
        /// </summary>
        public override object ConvertTo(Type type, bool unsigned)
        {
            if (type == typeof(IntPtr))
            {
                return new IntPtr(unsigned ? checked((long)(ulong)int64Value) : int64Value);
            }
            if (type == typeof(UIntPtr))
            {
                return new UIntPtr(unsigned ? (ulong)int64Value : checked((ulong)int64Value));
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                    return unsigned ? checked((sbyte)(ulong)int64Value) : checked((sbyte)int64Value);
                case TypeCode.Byte:
                    return unsigned ? checked((byte)(ulong)int64Value) : checked((byte)int64Value);
                case TypeCode.Int16:
                    return unsigned ? checked((short)(ulong)int64Value) : checked((short)int64Value);
                case TypeCode.UInt16:
                    return unsigned ? checked((ushort)(ulong)int64Value) : checked((ushort)int64Value);
                case TypeCode.Int32:
                    return unsigned ? checked((int)(ulong)int64Value) : checked((int)int64Value);
                case TypeCode.UInt32:
                    return unsigned ? checked((uint)(ulong)int64Value) : checked((uint)int64Value);
                case TypeCode.Int64:
                    return unsigned ? checked((long)(ulong)int64Value) : int64Value;
                case TypeCode.UInt64:
                    return unsigned ? (ulong)int64Value : checked((ulong)int64Value);
                case TypeCode.Double:
                    // With unsigned, in an unchecked context, -1 becomes 18446744073709551615,
                    // which rounds to 1.8446744073709552E19.
                    return unsigned ? (double)(ulong)int64Value : (double)int64Value;
            }
            throw new ArgumentException();
        }
    }

    /// <summary>
    /// The integral To* methods truncate toward zero, so 3.7f gives 3 and -3.7f gives -3. In an
    /// unchecked context, NaN or out-of-range inputs give unspecified results rather than
    /// exceptions.
    /// </summary>
    private sealed class SingleValue : DataValue
    {
        private float singleValue;

        public SingleValue(float value)
        {
            singleValue = value;
        }

        public override Type GetValueType()
        {
            return typeof(float);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Single;
        }

        public override Operand Clone()
        {
            return new SingleValue(singleValue);
        }

        public override object GetValue()
        {
            return singleValue;
        }

        public override void SetValue(object value)
        {
            singleValue = Convert.ToSingle(value);
        }

        public override bool ToBoolean()
        {
            // True for any nonzero value, including NaN.
            return Convert.ToBoolean(singleValue);
        }

        public override sbyte ToSByte()
        {
            return (sbyte)singleValue;
        }

        public override short ToInt16()
        {
            return (short)singleValue;
        }

        public override int ToInt32()
        {
            return (int)singleValue;
        }

        public override long ToInt64()
        {
            return (long)singleValue;
        }

        public override char ToChar()
        {
            // Going through ushort gives char the same truncation as ToUInt16.
            return (char)(ushort)singleValue;
        }

        public override byte ToByte()
        {
            return (byte)singleValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort)singleValue;
        }

        public override uint ToUInt32()
        {
            return (uint)singleValue;
        }

        public override ulong ToUInt64()
        {
            return (ulong)singleValue;
        }

        public override float ToSingle()
        {
            return singleValue;
        }

        public override double ToDouble()
        {
            return singleValue;
        }

        public override IntPtr ToIntPtr()
        {
            if (IntPtr.Size == 4)
            {
                return new IntPtr((int)singleValue);
            }
            return new IntPtr((long)singleValue);
        }

        public override UIntPtr ToUIntPtr()
        {
            if (IntPtr.Size == 4)
            {
                return new UIntPtr((uint)singleValue);
            }
            return new UIntPtr((ulong)singleValue);
        }

        /// <summary>
        /// Each checked conversion truncates toward zero and then throws OverflowException if the
        /// result is outside the target range or the value is NaN or infinite. The unsigned flag
        /// matters only for SByte and Int16, where the value must first fit uint. So -1.5f throws
        /// with unsigned but yields -1 without it, while -0.5f yields 0 either way.
        /// </summary>
        public override object ConvertTo(Type type, bool unsigned)
        {
            if (type == typeof(IntPtr))
            {
                return new IntPtr(checked((long)singleValue));
            }
            if (type == typeof(UIntPtr))
            {
                return new UIntPtr(checked((ulong)singleValue));
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                    return unsigned ? checked((sbyte)(uint)singleValue) : checked((sbyte)singleValue);
                case TypeCode.Byte:
                    return checked((byte)singleValue);
                case TypeCode.Int16:
                    return unsigned ? checked((short)(uint)singleValue) : checked((short)singleValue);
                case TypeCode.UInt16:
                    return checked((ushort)singleValue);
                case TypeCode.Int32:
                    return checked((int)singleValue);
                case TypeCode.UInt32:
                    return checked((uint)singleValue);
                case TypeCode.UInt64:
                    return checked((ulong)singleValue);
            }
            // Type codes without a case above are rejected.
            throw new ArgumentException();
        }
    }

    private sealed partial class DoubleValue : DataValue
    {
        /// <summary>
        /// The wrapped number; SetValue overwrites it in place, while Clone copies it into a
        /// separate instance.
        /// </summary>
        private double doubleValue;

        public override Type GetValueType()
        {
            return typeof(double);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Double;
        }

        public override Operand Clone()
        {
            return new DoubleValue(doubleValue);
        }

        public override object GetValue()
        {
            return doubleValue;
        }

        public override void SetValue(object value)
        {
            doubleValue = Convert.ToDouble(value);
        }

        public override bool ToBoolean()
        {
            // True for any nonzero value, including NaN.
            return Convert.ToBoolean(doubleValue);
        }

        public override sbyte ToSByte()
        {
            return (sbyte)doubleValue;
        }

        public override short ToInt16()
        {
            return (short)doubleValue;
        }

        public override int ToInt32()
        {
            return (int)doubleValue;
        }

        public override long ToInt64()
        {
            return (long)doubleValue;
        }

        public override char ToChar()
        {
            // Going through ushort gives char the same truncation as ToUInt16.
            return (char)(ushort)doubleValue;
        }

        public override byte ToByte()
        {
            return (byte)doubleValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort)doubleValue;
        }

        public override uint ToUInt32()
        {
            return (uint)doubleValue;
        }

        public override ulong ToUInt64()
        {
            return (ulong)doubleValue;
        }

        public override float ToSingle()
        {
            // Narrowing rounds to the nearest float; magnitudes beyond float's range become
            // infinity rather than throwing.
            return (float)doubleValue;
        }

        public override double ToDouble()
        {
            return doubleValue;
        }

        public override IntPtr ToIntPtr()
        {
            if (IntPtr.Size == 4)
            {
                // On 32-bit the value is truncated to int before construction; out-of-range input
                // gives an unspecified result in an unchecked context.
                return new IntPtr((int)doubleValue);
            }
            return new IntPtr((long)doubleValue);
        }
    }
}
