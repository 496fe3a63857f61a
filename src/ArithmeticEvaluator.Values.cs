/*
 * Defines the nested value wrappers the arithmetic evaluator works on, one per runtime kind:
 * double, string, the small and unsigned integers, bool, char, plain object, unmanaged pointer,
 * boxed struct, array, plus two reference-style wrappers. Every wrapper overrides the same virtual
 * accessors: GetValueType, Clone, GetValue and SetValue, plus whichever To* conversions apply to
 * its kind. Integer kinds narrower than 32 bits, and also bool, char and uint, promote to
 * Int32Value through AsPrimitive, while ulong promotes to Int64Value. Their To* narrowing methods
 * use unchecked casts that keep the low bits, whereas DoubleValue.ConvertTo uses checked casts
 * that throw OverflowException. PointerValue keeps the boxed pointer alongside an integer Operand
 * that SetValue rebuilds from its address, and routes its numeric conversions through that
 * integer.
 */
using System;
using System.Reflection;

public partial class ArithmeticEvaluator
{
    private sealed partial class DoubleValue : DataValue
    {
        /// <summary>
        /// Truncates the double toward zero before wrapping it, so 3.9 yields 3.
        /// </summary>
        public override UIntPtr ToUIntPtr()
        {
            ulong value;
            // On a 32-bit process the UIntPtr constructor throws OverflowException for a ulong
            // above uint range, so the value is cast to uint first on that platform.
            if (IntPtr.Size != 4)
            {
                value = (ulong)doubleValue;
            }
            else
            {
                value = (uint)doubleValue;
            }

            return new UIntPtr(value);
        }

        /// <summary>
        /// Converts with checked casts, so a double outside the target range throws
        /// OverflowException and a fraction is dropped. For example, 255.9 to Byte gives 255, while
        /// 300.7 to Byte throws.
        /// </summary>
        public override object ConvertTo(Type type, bool unsignedSource)
        {
            // IntPtr and UIntPtr must be tested before the switch because Type.GetTypeCode reports
            // Object for them, which would fall to the default branch.
            if (type == typeof(IntPtr))
            {
                return new IntPtr(checked((long)doubleValue));
            }

            if (type == typeof(UIntPtr))
            {
                return new UIntPtr(checked((ulong)doubleValue));
            }

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                    // With a signed source the double goes straight to sbyte, so -1.0 yields -1.
                    if (!unsignedSource)
                    {
                        return checked((sbyte)doubleValue);
                    }
                    // With an unsigned source the value passes through a checked uint first, so a
                    // negative double throws and the result must lie in 0..127. For example, -1.0
                    // throws here but 5.0 yields 5.
                    return checked((sbyte)(uint)doubleValue);
                case TypeCode.Byte:
                    return checked((byte)doubleValue);
                case TypeCode.Int16:
                    // Follows the same rule as SByte: an unsigned source must lie in 0..32767
                    // because the intermediate uint cast is also checked.
                    if (!unsignedSource)
                    {
                        return checked((short)doubleValue);
                    }
                    return checked((short)(uint)doubleValue);
                case TypeCode.UInt16:
                    return checked((ushort)doubleValue);
                case TypeCode.Int32:
                    return checked((int)doubleValue);
                case TypeCode.UInt32:
                    return checked((uint)doubleValue);
                case TypeCode.Int64:
                    return checked((long)doubleValue);
                case TypeCode.UInt64:
                    return checked((ulong)doubleValue);
                // A Double target returns the stored double unchanged, without any range check.
                case TypeCode.Double:
                    return doubleValue;
                // Every other type code, including Single, Decimal, Boolean, Char, String and
                // Object, is rejected with ArgumentException.
                default:
                    throw new ArgumentException();
            }
        }
    }

    /// <summary>
    /// Wraps a string but reports TypeCode.Object rather than TypeCode.String, so type-code
    /// dispatch treats it like any other object.
    /// </summary>
    private sealed class StringValue : DataValue
    {
        private string text;

        public StringValue(string value)
        {
            text = value;
        }

        public override Type GetValueType()
        {
            return typeof(string);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Object;
        }

        public override Operand Clone()
        {
            return new StringValue(text);
        }

        public override object GetValue()
        {
            return text;
        }

        /// <summary>
        /// A non-null value is converted with Convert.ToString. Null is stored as null instead of
        /// being converted, because Convert.ToString would turn it into an empty string and
        /// ToBoolean would then return true.
        /// </summary>
        public override void SetValue(object value)
        {
            string converted;
            if (value != null)
            {
                converted = Convert.ToString(value);
            }
            else
            {
                converted = null;
            }
            text = converted;
        }

        /// <summary>
        /// Returns true for any non-null string, including the empty string.
        /// </summary>
        public override bool ToBoolean()
        {
            return text != null;
        }

        public override string ToString()
        {
            return text;
        }
    }

    /// <summary>
    /// Holds a short. ToInt32 sign-extends it, and AsPrimitive promotes through that, so arithmetic
    /// runs on an Int32Value.
    /// </summary>
    private sealed class Int16Value : Operand
    {
        private short shortValue;

        public Int16Value(short value)
        {
            shortValue = value;
        }

        public override Type GetValueType()
        {
            return typeof(short);
        }

        public override Operand Clone()
        {
            return new Int16Value(shortValue);
        }

        public override object GetValue()
        {
            return shortValue;
        }

        public override void SetValue(object value)
        {
            shortValue = Convert.ToInt16(value);
        }

        public override DataValue AsPrimitive()
        {
            return new Int32Value(ToInt32());
        }

        public override sbyte ToSByte()
        {
            return (sbyte)shortValue;
        }

        /// <summary>
        /// Keeps only the low 8 bits, so 300 yields 44.
        /// </summary>
        public override byte ToByte()
        {
            return (byte)shortValue;
        }

        public override short ToInt16()
        {
            return shortValue;
        }

        /// <summary>
        /// An unchecked cast reinterprets negative values, so -1 yields 65535 here and 4294967295
        /// from ToUInt32.
        /// </summary>
        public override ushort ToUInt16()
        {
            return (ushort)shortValue;
        }

        public override int ToInt32()
        {
            return shortValue;
        }

        public override uint ToUInt32()
        {
            return (uint)shortValue;
        }
    }

    /// <summary>
    /// Holds a ushort that widens to int and uint by zero-extension, so 65535 stays 65535 after
    /// AsPrimitive.
    /// </summary>
    private sealed class UInt16Value : Operand
    {
        private ushort ushortValue;

        public UInt16Value(ushort value)
        {
            ushortValue = value;
        }

        public override Type GetValueType()
        {
            return typeof(ushort);
        }

        public override Operand Clone()
        {
            return new UInt16Value(ushortValue);
        }

        public override object GetValue()
        {
            return ushortValue;
        }

        public override void SetValue(object value)
        {
            ushortValue = Convert.ToUInt16(value);
        }

        public override DataValue AsPrimitive()
        {
            return new Int32Value(ToInt32());
        }

        public override sbyte ToSByte()
        {
            return (sbyte)ushortValue;
        }

        public override byte ToByte()
        {
            return (byte)ushortValue;
        }

        /// <summary>
        /// Values above 32767 wrap to negative, so 65535 yields -1.
        /// </summary>
        public override short ToInt16()
        {
            return (short)ushortValue;
        }

        public override ushort ToUInt16()
        {
            return ushortValue;
        }

        public override int ToInt32()
        {
            return ushortValue;
        }

        public override uint ToUInt32()
        {
            return ushortValue;
        }
    }

    private sealed partial class BooleanValue : Operand
    {
        private bool boolValue;

        public override Type GetValueType()
        {
            return typeof(bool);
        }

        public override Operand Clone()
        {
            return new BooleanValue(boolValue);
        }

        public override object GetValue()
        {
            return boolValue;
        }

        public override void SetValue(object value)
        {
            boolValue = Convert.ToBoolean(value);
        }

        public override DataValue AsPrimitive()
        {
            return new Int32Value(ToInt32());
        }

        public override int ToInt32()
        {
            if (!boolValue)
            {
                return 0;
            }

            return 1;
        }
    }

    private sealed partial class CharValue : Operand
    {
        private char charValue;

        public override Type GetValueType()
        {
            return typeof(char);
        }

        public override Operand Clone()
        {
            return new CharValue(charValue);
        }

        public override object GetValue()
        {
            return charValue;
        }

        public override void SetValue(object value)
        {
            charValue = Convert.ToChar(value);
        }

        public override DataValue AsPrimitive()
        {
            return new Int32Value(ToInt32());
        }

        public override sbyte ToSByte()
        {
            return (sbyte)charValue;
        }

        public override byte ToByte()
        {
            return (byte)charValue;
        }

        public override short ToInt16()
        {
            return (short)charValue;
        }

        public override ushort ToUInt16()
        {
            return charValue;
        }

        public override int ToInt32()
        {
            return charValue;
        }

        public override uint ToUInt32()
        {
            return charValue;
        }
    }

    private sealed partial class ByteValue : Operand
    {
        private byte byteValue;

        public override Type GetValueType()
        {
            return typeof(byte);
        }

        public override Operand Clone()
        {
            return new ByteValue(byteValue);
        }

        public override object GetValue()
        {
            return byteValue;
        }

        public override void SetValue(object value)
        {
            byteValue = Convert.ToByte(value);
        }

        public override DataValue AsPrimitive()
        {
            return new Int32Value(ToInt32());
        }

        public override sbyte ToSByte()
        {
            return (sbyte)byteValue;
        }

        public override byte ToByte()
        {
            return byteValue;
        }

        public override short ToInt16()
        {
            return byteValue;
        }

        public override ushort ToUInt16()
        {
            return byteValue;
        }

        public override int ToInt32()
        {
            return byteValue;
        }

        public override uint ToUInt32()
        {
            return byteValue;
        }
    }

    /// <summary>
    /// Holds an sbyte that sign-extends to short and int. The unsigned targets reinterpret
    /// negatives, so -1 yields 255 from ToByte, 65535 from ToUInt16 and 4294967295 from ToUInt32.
    /// </summary>
    private sealed class SByteValue : Operand
    {
        private sbyte sbyteValue;

        public SByteValue(sbyte value)
        {
            sbyteValue = value;
        }

        public override Type GetValueType()
        {
            return typeof(sbyte);
        }

        public override Operand Clone()
        {
            return new SByteValue(sbyteValue);
        }

        public override object GetValue()
        {
            return sbyteValue;
        }

        public override void SetValue(object value)
        {
            sbyteValue = Convert.ToSByte(value);
        }

        public override DataValue AsPrimitive()
        {
            return new Int32Value(ToInt32());
        }

        public override sbyte ToSByte()
        {
            return sbyteValue;
        }

        public override byte ToByte()
        {
            return (byte)sbyteValue;
        }

        public override short ToInt16()
        {
            return sbyteValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort)sbyteValue;
        }

        public override int ToInt32()
        {
            return sbyteValue;
        }

        public override uint ToUInt32()
        {
            return (uint)sbyteValue;
        }
    }

    private sealed partial class UInt32Value : Operand
    {
        private uint uintValue;

        public override Type GetValueType()
        {
            return typeof(uint);
        }

        public override Operand Clone()
        {
            return new UInt32Value(uintValue);
        }

        public override object GetValue()
        {
            return uintValue;
        }

        public override void SetValue(object value)
        {
            uintValue = Convert.ToUInt32(value);
        }

        public override DataValue AsPrimitive()
        {
            return new Int32Value(ToInt32());
        }

        public override sbyte ToSByte()
        {
            return (sbyte)uintValue;
        }

        public override byte ToByte()
        {
            return (byte)uintValue;
        }

        public override short ToInt16()
        {
            return (short)uintValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort)uintValue;
        }

        public override int ToInt32()
        {
            return (int)uintValue;
        }

        public override uint ToUInt32()
        {
            return uintValue;
        }
    }

    private sealed partial class UInt64Value : Operand
    {
        private ulong ulongValue;

        public override Type GetValueType()
        {
            return typeof(ulong);
        }

        public override Operand Clone()
        {
            return new UInt64Value(ulongValue);
        }

        public override object GetValue()
        {
            return ulongValue;
        }

        public override void SetValue(object value)
        {
            ulongValue = Convert.ToUInt64(value);
        }

        public override DataValue AsPrimitive()
        {
            return new Int64Value(ToInt64());
        }

        public override sbyte ToSByte()
        {
            return (sbyte)ulongValue;
        }

        public override byte ToByte()
        {
            return (byte)ulongValue;
        }

        public override short ToInt16()
        {
            return (short)ulongValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort)ulongValue;
        }

        public override int ToInt32()
        {
            return (int)ulongValue;
        }

        public override uint ToUInt32()
        {
            return (uint)ulongValue;
        }

        public override long ToInt64()
        {
            return (long)ulongValue;
        }

        public override ulong ToUInt64()
        {
            return ulongValue;
        }
    }

    /// <summary>
    /// Wraps an arbitrary object reference and reports TypeCode.Object.
    /// </summary>
    private sealed class ObjectValue : DataValue
    {
        private object content;

        public ObjectValue(object value)
        {
            content = value;
        }

        public override Type GetValueType()
        {
            return typeof(object);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Object;
        }

        /// <summary>
        /// The clone shares the same object reference, so changes made through that object are
        /// visible from both wrappers.
        /// </summary>
        public override Operand Clone()
        {
            return new ObjectValue(content);
        }

        public override object GetValue()
        {
            return content;
        }

        public override void SetValue(object value)
        {
            content = value;
        }

        /// <summary>
        /// Truthiness is reference presence: any non-null object counts as true, whatever its
        /// content.
        /// </summary>
        public override bool ToBoolean()
        {
            return content != null;
        }
    }

    private sealed partial class PointerValue : DataValue
    {
        /// <summary>
        /// Holds the boxed System.Reflection.Pointer that GetValue and ToPointer expose.
        /// </summary>
        private object pointer;

        private Type valueType;

        /// <summary>
        /// Holds the integer form of the address, which every numeric conversion and ConvertTo
        /// reads.
        /// </summary>
        private Operand inner;

        /// <summary>
        /// Turns a boxed pointer into an integer Operand of the process's pointer width. Null maps
        /// to address zero, and any non-null value must be a boxed Pointer, because Pointer.Unbox
        /// rejects other objects with ArgumentException.
        /// </summary>
        private static unsafe Operand WrapPointer(object value)
        {
            IntPtr address;
            if (value != null)
            {
                address = new IntPtr(Pointer.Unbox(value));
            }
            else
            {
                address = IntPtr.Zero;
            }

            if (IntPtr.Size == 4)
            {
                return new Int32Value(address.ToInt32());
            }

            return new Int64Value(address.ToInt64());
        }

        public override Type GetValueType()
        {
            return valueType;
        }

        /// <summary>
        /// Reports an unsigned type code sized to the pointer, UInt32 or UInt64, even though the
        /// inner operand that holds the address is signed.
        /// </summary>
        public override TypeCode GetTypeCode()
        {
            if (IntPtr.Size != 4)
            {
                return TypeCode.UInt64;
            }

            return TypeCode.UInt32;
        }

        public override Operand Clone()
        {
            return new PointerValue(pointer, valueType);
        }

        public override object GetValue()
        {
            return pointer;
        }

        /// <summary>
        /// Both fields are replaced together, so the address behind the numeric conversions always
        /// matches the pointer returned by GetValue.
        /// </summary>
        public override void SetValue(object value)
        {
            pointer = value;
            inner = WrapPointer(value);
        }

        /// <summary>
        /// Tests whether a pointer object is present, not whether its address is zero.
        /// </summary>
        public override bool ToBoolean()
        {
            return pointer != null;
        }

        public override sbyte ToSByte()
        {
            return inner.ToSByte();
        }

        public override short ToInt16()
        {
            return inner.ToInt16();
        }

        public override int ToInt32()
        {
            return inner.ToInt32();
        }

        public override long ToInt64()
        {
            return inner.ToInt64();
        }

        public override byte ToByte()
        {
            return inner.ToByte();
        }

        public override ushort ToUInt16()
        {
            return inner.ToUInt16();
        }

        public override uint ToUInt32()
        {
            return inner.ToUInt32();
        }

        public override ulong ToUInt64()
        {
            return inner.ToUInt64();
        }

        public override float ToSingle()
        {
            return inner.ToSingle();
        }

        public override double ToDouble()
        {
            return inner.ToDouble();
        }

        public override IntPtr ToIntPtr()
        {
            return inner.ToIntPtr();
        }

        public override UIntPtr ToUIntPtr()
        {
            return inner.ToUIntPtr();
        }

        public unsafe override void* ToPointer()
        {
            // Returns a null pointer when no pointer object is stored, rather than calling
            // Pointer.Unbox on null.
            return pointer != null ? Pointer.Unbox(pointer) : null;
        }

        /// <summary>
        /// Delegates to the inner integer, so the conversion rules are those of Int32Value or
        /// Int64Value rather than of the pointer type.
        /// </summary>
        public override object ConvertTo(Type type, bool unsignedSource)
        {
            return inner.ConvertTo(type, unsignedSource);
        }
    }

    private sealed partial class ValueTypeValue : DataValue
    {
        private object boxed;

        public override Type GetValueType()
        {
            return typeof(ValueType);
        }

        /// <summary>
        /// The clone shares the boxed object rather than copying the struct.
        /// </summary>
        public override Operand Clone()
        {
            return new ValueTypeValue(boxed);
        }

        public override object GetValue()
        {
            return boxed;
        }

        public override void SetValue(object value)
        {
            // Null passes, and so does any boxed struct or enum. A reference-type value is
            // rejected with ArgumentException.
            if (value != null && !(value is ValueType))
            {
                throw new ArgumentException();
            }

            boxed = value;
        }
    }

    /// <summary>
    /// Wraps an Array reference. Clone shares the same array, so element writes through either
    /// wrapper affect both.
    /// </summary>
    private sealed class ArrayValue : DataValue
    {
        private Array array;

        public ArrayValue(Array value)
        {
            array = value;
        }

        public override Type GetValueType()
        {
            return typeof(Array);
        }

        public override Operand Clone()
        {
            return new ArrayValue(array);
        }

        public override object GetValue()
        {
            return array;
        }

        /// <summary>
        /// Null is accepted. A value that is not an Array fails the cast with InvalidCastException
        /// before the field changes.
        /// </summary>
        public override void SetValue(object value)
        {
            array = (Array)value;
        }

        public override bool ToBoolean()
        {
            return array != null;
        }
    }

    /// <summary>
    /// Base for wrappers that stand for a reference slot. IsReference returns true for each
    /// subclass.
    /// </summary>
    private abstract class ObjectSlotBase : DataValue
    {
        public override bool IsReference()
        {
            return true;
        }
    }

    private sealed partial class ForwardingValue : ObjectSlotBase
    {
        private Operand inner;

        public override Type GetValueType()
        {
            return inner.GetValueType();
        }

        public override Operand Clone()
        {
            return new ForwardingValue(inner);
        }

        public override object GetValue()
        {
            return inner.GetValue();
        }

        public override void SetValue(object value)
        {
            inner.SetValue(value);
        }

        /// <summary>
        /// Reports whether an inner operand is present, not whether the value it holds is truthy.
        /// </summary>
        public override bool ToBoolean()
        {
            return inner != null;
        }
    }

    private sealed partial class ConvertedOperand : ObjectSlotBase
    {
        private Operand first;

        private Operand second;

        public ConvertedOperand(Operand first, Operand second)
        {
            this.first = first;
            this.second = second;
        }

        public override Type GetValueType()
        {
            return first.GetValueType();
        }
    }
}
