/*
 * These nested classes wrap storage locations as Operand objects so the evaluator can read, write
 * and convert them in one uniform way. The locations are a reflected field, an array element, a
 * method reference, a native-sized integer, an enum value and raw unmanaged memory. IntPtrSlot,
 * UIntPtrSlot and EnumSlot keep a cached integer Operand in inner, which SetValue rebuilds on
 * every write. Their numeric conversions, type code and ConvertTo all go through that mirror, so
 * it must be set before any conversion runs. RawPointerValue reads and writes unmanaged memory
 * directly through Marshal.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

public partial class ArithmeticEvaluator
{
    private sealed partial class ConvertedOperand : ObjectSlotBase
    {
        public override Operand Clone()
        {
            // The copy is built over the same first and second operands, so it shares them rather
            // than duplicating them.
            return new ConvertedOperand(first, second);
        }

        public override object GetValue()
        {
            // Reads come only from first; second is written to but never read here.
            return first.GetValue();
        }

        public override void SetValue(object value)
        {
            // first is written before second is updated, so second receives first's stored value
            // after any conversion first applies, not the raw input.
            first.SetValue(value);
            second.SetValue(first.GetValue());
        }

        public override bool ToBoolean()
        {
            // The truth test also follows first alone.
            return first.ToBoolean();
        }
    }

    private sealed class FieldOperand : ObjectSlotBase
    {
        private FieldInfo field;
        /// <summary>
        /// The object whose field is accessed; FieldInfo ignores it for static fields.
        /// </summary>
        private object target;

        public FieldOperand(FieldInfo field, object target)
        {
            this.field = field;
            this.target = target;
        }

        public override Type GetValueType()
        {
            // This is the field's declared type, not the runtime type of whatever value it
            // currently holds.
            return field.FieldType;
        }

        public override Operand Clone()
        {
            // The clone shares the same FieldInfo and target, so writes through either one change
            // the same field.
            return new FieldOperand(field, target);
        }

        public override object GetValue()
        {
            // Each read goes to the live field, so changes made elsewhere are seen.
            return field.GetValue(target);
        }

        public override void SetValue(object value)
        {
            field.SetValue(target, value);
        }
    }

    private sealed class ArrayElementValue : ObjectSlotBase
    {
        private Array array;
        /// <summary>
        /// The index is not checked here; an out-of-range index only fails when Array.GetValue or
        /// SetValue runs.
        /// </summary>
        private int index;

        public ArrayElementValue(Array array, int index)
        {
            this.array = array;
            this.index = index;
        }

        public override Type GetValueType()
        {
            // Taken from the array's runtime type, so an int[] reports Int32 even if it is
            // referenced as Array.
            return array.GetType().GetElementType();
        }

        public override Operand Clone()
        {
            return new ArrayElementValue(array, index);
        }

        public override object GetValue()
        {
            return array.GetValue(index);
        }

        public override void SetValue(object value)
        {
            array.SetValue(value, index);
        }

        public override UIntPtr ToUIntPtr()
        {
            // Builds a small dynamic method taking the array and the index that returns the
            // address of that element. This is needed because C# has no direct way to take an
            // element address from an untyped Array.
            DynamicMethod method = new DynamicMethod("", typeof(UIntPtr), new Type[] { array.GetType(), typeof(int) }, typeof(ArithmeticEvaluator).Module, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg, 0);
            il.Emit(OpCodes.Ldarg, 1);
            // ldelema needs the element type as its token; using the runtime array's element type
            // keeps the token matching the actual array.
            il.Emit(OpCodes.Ldelema, array.GetType().GetElementType());
            // conv.u turns the managed element reference into an unsigned native-sized integer
            // that can be returned as UIntPtr.
            il.Emit(OpCodes.Conv_U);
            il.Emit(OpCodes.Ret);
            // The array and index are passed boxed to Invoke, and the boxed UIntPtr result is
            // unboxed.
            return (UIntPtr)method.Invoke(null, new object[] { array, index });
        }
    }

    private sealed partial class MethodSlot : DataValue
    {
        private MethodBase method;

        public override Type GetValueType()
        {
            // Always reports MethodBase, whatever the concrete type of the stored method is.
            return typeof(MethodBase);
        }

        public override Operand Clone()
        {
            return new MethodSlot(method);
        }

        public override object GetValue()
        {
            return method;
        }

        public override void SetValue(object value)
        {
            method = (MethodBase)value;
        }

        public override bool ToBoolean()
        {
            // Counts as true only when a method is stored.
            return method != null;
        }

        public override IntPtr ToIntPtr()
        {
            // Uses the runtime handle's native entry address; if no method is set, reading
            // MethodHandle throws.
            RuntimeMethodHandle handle = method.MethodHandle;
            return handle.GetFunctionPointer();
        }
    }

    private sealed partial class IntPtrSlot : DataValue
    {
        private IntPtr pointer;
        /// <summary>
        /// This mirror is an Int32Value or Int64Value depending on process bitness; SetValue keeps
        /// it in step with pointer.
        /// </summary>
        private Operand inner;

        private static Operand FromIntPtr(IntPtr value)
        {
            // The size check avoids IntPtr.ToInt32 on 64-bit, where it throws for addresses
            // outside the int range. For example, 0x10 gives Int32Value(16) on 32-bit and
            // Int64Value(16) on 64-bit.
            if (IntPtr.Size == 4)
            {
                return new Int32Value(value.ToInt32());
            }
            return new Int64Value(value.ToInt64());
        }

        public override Type GetValueType()
        {
            return typeof(IntPtr);
        }

        public override TypeCode GetTypeCode()
        {
            // The type code follows the integer mirror rather than IntPtr, so arithmetic treats
            // the pointer as a plain integer of native width.
            return inner.GetTypeCode();
        }

        public override Operand Clone()
        {
            // Copies the pointer value, so the clone is independent of this slot.
            return new IntPtrSlot(pointer);
        }

        public override object GetValue()
        {
            return pointer;
        }

        public override void SetValue(object value)
        {
            // Unboxing throws InvalidCastException unless value is a boxed IntPtr. inner is
            // rebuilt only after pointer is stored, so both always describe the same value.
            pointer = (IntPtr)value;
            inner = FromIntPtr(pointer);
        }

        public override bool ToBoolean()
        {
            return pointer != IntPtr.Zero;
        }

        public override sbyte ToSByte()
        {
            // Every narrowing or widening conversion goes through the integer mirror.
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
            // Returns the stored pointer directly instead of a round trip through inner.
            return pointer;
        }

        public override UIntPtr ToUIntPtr()
        {
            return inner.ToUIntPtr();
        }

        public override unsafe void* ToPointer()
        {
            return pointer.ToPointer();
        }

        public override object ConvertTo(Type type, bool unsigned)
        {
            // Conversion to other types is also delegated to the mirror.
            return inner.ConvertTo(type, unsigned);
        }
    }

    private sealed partial class UIntPtrSlot : DataValue
    {
        private UIntPtr pointer;
        private Operand inner;

        private static Operand FromUIntPtr(UIntPtr value)
        {
            // The casts keep the bit pattern in an unchecked context, so a 32-bit 0xFFFFFFFF is
            // mirrored as Int32Value(-1).
            if (IntPtr.Size == 4)
            {
                return new Int32Value((int)value.ToUInt32());
            }
            return new Int64Value((long)value.ToUInt64());
        }

        public override Type GetValueType()
        {
            return typeof(UIntPtr);
        }

        public override TypeCode GetTypeCode()
        {
            // Reports the signed mirror's type code, because the mirror is built with the signed
            // value types.
            return inner.GetTypeCode();
        }

        public override Operand Clone()
        {
            return new UIntPtrSlot(pointer);
        }

        public override object GetValue()
        {
            return pointer;
        }

        public override void SetValue(object value)
        {
            pointer = (UIntPtr)value;
            inner = FromUIntPtr(pointer);
        }

        public override bool ToBoolean()
        {
            return pointer != UIntPtr.Zero;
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
            // Goes through the signed mirror, so large unsigned values come back as negative
            // IntPtr values.
            return inner.ToIntPtr();
        }

        public override UIntPtr ToUIntPtr()
        {
            // Returns the stored value unchanged.
            return pointer;
        }

        public override unsafe void* ToPointer()
        {
            return pointer.ToPointer();
        }

        public override object ConvertTo(Type type, bool unsigned)
        {
            return inner.ConvertTo(type, unsigned);
        }
    }

    private sealed partial class EnumSlot : DataValue
    {
        private Enum enumValue;
        /// <summary>
        /// Integer mirror of the enum's underlying value, rebuilt by SetValue.
        /// </summary>
        private Operand inner;

        private static Operand FromEnum(Enum value)
        {
            // Enum.GetTypeCode reports the underlying integer type. Small signed types widen to
            // Int32Value, while small unsigned types go through UInt32 and an int cast. For
            // example, a Byte 200 becomes 200, and a UInt32 4294967295 becomes -1 with the same
            // bits. 64-bit underlying types map to Int64Value.
            switch (value.GetTypeCode())
            {
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                    return new Int32Value(Convert.ToInt32(value));
                case TypeCode.Byte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                    return new Int32Value((int)Convert.ToUInt32(value));
                case TypeCode.Int64:
                    return new Int64Value(Convert.ToInt64(value));
                case TypeCode.UInt64:
                    return new Int64Value((long)Convert.ToUInt64(value));
                default:
                    // Any other underlying type code cannot be mirrored and throws.
                    throw new InvalidOperationException();
            }
        }

        public override Operand ToUnsignedValue()
        {
            return inner.ToUnsignedValue();
        }

        public override Type GetValueType()
        {
            // Returns the enum's own type, while GetTypeCode reports the integer mirror's code.
            return enumValue.GetType();
        }

        public override TypeCode GetTypeCode()
        {
            return inner.GetTypeCode();
        }

        public override Operand Clone()
        {
            return new EnumSlot(enumValue);
        }

        public override object GetValue()
        {
            return enumValue;
        }

        public override void SetValue(object value)
        {
            // null is rejected before the cast; a non-Enum value throws InvalidCastException at
            // the cast instead.
            if (value == null)
            {
                throw new ArgumentException();
            }
            enumValue = (Enum)value;
            inner = FromEnum(enumValue);
        }

        public override byte ToByte()
        {
            return inner.ToByte();
        }

        public override sbyte ToSByte()
        {
            return inner.ToSByte();
        }

        public override short ToInt16()
        {
            return inner.ToInt16();
        }

        public override ushort ToUInt16()
        {
            return inner.ToUInt16();
        }

        public override int ToInt32()
        {
            return inner.ToInt32();
        }

        public override uint ToUInt32()
        {
            return inner.ToUInt32();
        }

        public override long ToInt64()
        {
            return inner.ToInt64();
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
            long value;
            // The width follows IntPtr.Size. On 32-bit the Int32 reading is widened to long, so
            // the IntPtr constructor never overflows.
            if (IntPtr.Size != 4)
            {
                value = ToInt64();
            }
            else
            {
                value = ToInt32();
            }
            return new IntPtr(value);
        }

        public override UIntPtr ToUIntPtr()
        {
            ulong value;
            // Same width choice for the unsigned pointer, using the unsigned conversions of the
            // mirror.
            if (IntPtr.Size == 4)
            {
                value = ToUInt32();
            }
            else
            {
                value = ToUInt64();
            }
            return new UIntPtr(value);
        }

        public override object ConvertTo(Type type, bool unsigned)
        {
            return inner.ConvertTo(type, unsigned);
        }
    }

    private sealed partial class RawPointerValue : ObjectSlotBase
    {
        private IntPtr address;
        /// <summary>
        /// Type the memory at address is read or written as; only its IsValueType flag is
        /// consulted.
        /// </summary>
        private Type elementType;

        public RawPointerValue(IntPtr address, Type elementType)
        {
            this.address = address;
            this.elementType = elementType;
        }

        public override Type GetValueType()
        {
            // Reports Pointer with TypeCode.Empty, so this slot never presents itself as a numeric
            // type.
            return typeof(Pointer);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Empty;
        }

        public override Operand Clone()
        {
            return new RawPointerValue(address, elementType);
        }

        public override object GetValue()
        {
            // Value types are copied out of memory into a new boxed value; reference element types
            // cannot be read and throw.
            if (elementType.IsValueType)
            {
                return Marshal.PtrToStructure(address, elementType);
            }
            throw new InvalidOperationException();
        }

        public override void SetValue(object value)
        {
            if (value == null)
            {
                throw new ArgumentException();
            }
            if (elementType.IsValueType)
            {
                // fDeleteOld is false, so whatever the old contents at address point to is not
                // freed before the overwrite.
                Marshal.StructureToPtr(value, address, false);
                return;
            }
            // For reference element types, the write width follows the runtime type of value, not
            // elementType. For example, UInt16 65535 is written as the 16-bit pattern of short -1.
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Char:
                    // A char is stored as its 16-bit code unit, matching what ToChar reads back.
                    Marshal.WriteInt16(address, Convert.ToChar(value));
                    return;
                case TypeCode.SByte:
                    // The byte cast keeps the bit pattern, so -1 is written as 0xFF.
                    Marshal.WriteByte(address, (byte)Convert.ToSByte(value));
                    return;
                case TypeCode.Byte:
                    Marshal.WriteByte(address, Convert.ToByte(value));
                    return;
                case TypeCode.Int16:
                    Marshal.WriteInt16(address, Convert.ToInt16(value));
                    return;
                case TypeCode.UInt16:
                    Marshal.WriteInt16(address, (short)Convert.ToUInt16(value));
                    return;
                case TypeCode.Int32:
                    Marshal.WriteInt32(address, Convert.ToInt32(value));
                    return;
                case TypeCode.UInt32:
                    Marshal.WriteInt32(address, (int)Convert.ToUInt32(value));
                    return;
                case TypeCode.Int64:
                    Marshal.WriteInt64(address, Convert.ToInt64(value));
                    return;
                case TypeCode.UInt64:
                    Marshal.WriteInt64(address, (long)Convert.ToUInt64(value));
                    return;
                case TypeCode.Single:
                    // The float's bytes are reinterpreted as an Int32 on the same machine, so its
                    // exact IEEE bits are written rather than a numeric conversion.
                    Marshal.WriteInt32(address, BitConverter.ToInt32(BitConverter.GetBytes(Convert.ToSingle(value)), 0));
                    return;
                case TypeCode.Double:
                    // Same bit reinterpretation for double through Int64.
                    Marshal.WriteInt64(address, BitConverter.ToInt64(BitConverter.GetBytes(Convert.ToDouble(value)), 0));
                    return;
                default:
                    // Types without a fixed numeric width, such as Boolean, Decimal or String,
                    // throw.
                    throw new ArgumentException();
            }
        }

        public override sbyte ToSByte()
        {
            // The reads ignore elementType and take their width from the method called; a stored
            // 0xFF reads back here as -1.
            return (sbyte)Marshal.ReadByte(address);
        }

        public override short ToInt16()
        {
            return Marshal.ReadInt16(address);
        }

        public override int ToInt32()
        {
            return Marshal.ReadInt32(address);
        }

        public override long ToInt64()
        {
            return Marshal.ReadInt64(address);
        }

        public override char ToChar()
        {
            // Reads the same 16 bits that a Char write stores.
            return (char)Marshal.ReadInt16(address);
        }
    }
}
