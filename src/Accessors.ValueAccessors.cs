/*
 * Exposes fields, array elements, method handles, native-sized integers, enum values and raw
 * native memory through one ValueSlot shape of get, set, clone and typed conversions.
 * ComposedValue reads from its first slot and, on a write, copies that slot's stored result into
 * its second slot. The pointer-sized and enum accessors hold the raw value beside a cached integer
 * slot (converted or underlying) that SetValue rebuilds; their narrowing conversions, TypeCode and
 * ConvertTo all delegate to that cache. Pointer-width choices test IntPtr.Size when they run, so
 * 64-bit processes use Int64Value and 32-bit ones use Int32Value. RawPointerValue reads and writes
 * unmanaged memory through Marshal.
 */
using System;
using System.Text;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

public partial class Accessors
{
    private sealed partial class ComposedValue : AccessorBase
    {
        public override ValueSlot Clone()
        {
            return new ComposedValue(this.first, this.second);
        }

        public override object GetValue()
        {
            // Reads come from first alone; second is only kept in step by SetValue.
            return this.first.GetValue();
        }

        public override void SetValue(object value)
        {
            this.first.SetValue(value);
            // second gets first's value as read back after the store, not the raw argument, so any
            // conversion first applies on store is what second receives.
            this.second.SetValue(this.first.GetValue());
        }

        public override bool ToBoolean()
        {
            return this.first.ToBoolean();
        }
    }

	private sealed partial class FieldAccess : AccessorBase
	{
		private FieldInfo field;

		/// <summary>
		/// Passed as the target object to FieldInfo.GetValue and SetValue; for a static field
		/// reflection ignores it.
		/// </summary>
		private object instance;

		public override Type GetClrType()
		{
			// This is the declared field type, which can differ from the runtime type of the
			// stored value.
			return this.field.FieldType;
		}

		public override ValueSlot Clone()
		{
			return new FieldAccess(this.field, this.instance);
		}

		public override object GetValue()
		{
			return this.field.GetValue(this.instance);
		}

		public override void SetValue(object value)
		{
			this.field.SetValue(this.instance, value);
		}
	}

	private sealed class ArrayElementAccessor : AccessorBase
	{
		private Array array;

		/// <summary>
		/// Not range-checked here; a bad index surfaces as an exception from Array on each access.
		/// </summary>
		private int index;

		public ArrayElementAccessor(Array target, int index)
		{
			this.array = target;
			this.index = index;
		}

		public override Type GetClrType()
		{
			// The element type comes from the array's own type, so an int[] reports Int32.
			return this.array.GetType().GetElementType();
		}

		public override ValueSlot Clone()
		{
			return new ArrayElementAccessor(this.array, this.index);
		}

		public override object GetValue()
		{
			// Array.GetValue boxes value-type elements, so the caller gets a copy and not the
			// element itself.
			return this.array.GetValue(this.index);
		}

		public override void SetValue(object value)
		{
			this.array.SetValue(value, this.index);
		}

		public override nuint ToUIntPtr()
		{
			// A fresh method taking (array, int) is emitted on each call; the final true skips JIT
			// visibility checks so any element type can be addressed.
			DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, typeof(nuint), new Type[] { this.array.GetType(), typeof(int) }, typeof(Accessors).Module, true);
			ILGenerator iLGenerator = dynamicMethod.GetILGenerator();
			iLGenerator.Emit(OpCodes.Ldarg, 0);
			iLGenerator.Emit(OpCodes.Ldarg, 1);
			// ldelema needs the exact element type; for an int[] and index 3 it yields the address
			// 12 bytes past element 0.
			iLGenerator.Emit(OpCodes.Ldelema, this.array.GetType().GetElementType());
			// conv.u turns the managed element reference into an unsigned native integer so it can
			// be returned as nuint.
			iLGenerator.Emit(OpCodes.Conv_U);
			iLGenerator.Emit(OpCodes.Ret);
			return (nuint)dynamicMethod.Invoke(null, new object[] { this.array, this.index });
		}
	}

	private sealed partial class MethodAccessor : ConvertibleValue
	{
		private MethodBase method;

		public override Type GetClrType()
		{
			// Always MethodBase, whether the held object is a constructor or an ordinary method.
			return typeof(MethodBase);
		}

		public override ValueSlot Clone()
		{
			return new MethodAccessor(this.method);
		}

		public override object GetValue()
		{
			return this.method;
		}

		public override void SetValue(object value)
		{
			// A non-MethodBase value throws InvalidCastException; null is accepted and makes
			// ToBoolean return false.
			this.method = (MethodBase)value;
		}

		public override bool ToBoolean()
		{
			return this.method != null;
		}

		public override nint ToIntPtr()
		{
			// A null method throws NullReferenceException here.
			return this.method.MethodHandle.GetFunctionPointer();
		}
	}

	private sealed partial class IntPtrAccessor : ConvertibleValue
	{
		private nint address;

		private ValueSlot converted;

		private static ValueSlot WrapIntPtr(IntPtr pointer)
		{
			// On a 64-bit process an address of 4096 becomes Int64Value(4096); on a 32-bit one it
			// becomes Int32Value(4096).
			return IntPtr.Size != 4 ? new Int64Value(pointer.ToInt64()) : new Int32Value(pointer.ToInt32());
		}

		public override Type GetClrType()
		{
			return typeof(nint);
		}

		public override TypeCode GetTypeCode()
		{
			// The code comes from the cached integer, so it is Int64 or Int32 by process width
			// while GetClrType still reports nint.
			return this.converted.GetTypeCode();
		}

		public override ValueSlot Clone()
		{
			return new IntPtrAccessor(this.address);
		}

		public override object GetValue()
		{
			return this.address;
		}

		public override void SetValue(object value)
		{
			// Unboxing needs a boxed nint exactly; a boxed int throws InvalidCastException.
			this.address = (nint)value;
			// The narrowing conversions below go through converted, so it is refreshed together
			// with address; ToIntPtr, ToPointer and ToBoolean read address directly.
			this.converted = IntPtrAccessor.WrapIntPtr(this.address);
		}

		public override bool ToBoolean()
		{
			return this.address != IntPtr.Zero;
		}

		public override sbyte ToSByte()
		{
			return this.converted.ToSByte();
		}

		public override short ToInt16()
		{
			return this.converted.ToInt16();
		}

		public override int ToInt32()
		{
			return this.converted.ToInt32();
		}

		public override long ToInt64()
		{
			return this.converted.ToInt64();
		}

		public override byte ToByte()
		{
			return this.converted.ToByte();
		}

		public override ushort ToUInt16()
		{
			return this.converted.ToUInt16();
		}

		public override uint ToUInt32()
		{
			return this.converted.ToUInt32();
		}

		public override ulong ToUInt64()
		{
			return this.converted.ToUInt64();
		}

		public override float ToSingle()
		{
			return this.converted.ToSingle();
		}

		public override double ToDouble()
		{
			return this.converted.ToDouble();
		}

		public override nint ToIntPtr()
		{
			return this.address;
		}

		public override nuint ToUIntPtr()
		{
			// The unsigned view goes through the cached signed slot, so that slot decides how
			// negative addresses are reinterpreted.
			return this.converted.ToUIntPtr();
		}

		public unsafe override void* ToPointer()
		{
			return this.address.ToPointer();
		}

		public override object ConvertTo(Type targetType, bool unsigned)
		{
			return this.converted.ConvertTo(targetType, unsigned);
		}
	}

	private sealed partial class UIntPtrAccessor : ConvertibleValue
	{
		private nuint address;

		private ValueSlot converted;

		public override Type GetClrType()
		{
			return typeof(nuint);
		}

		public override TypeCode GetTypeCode()
		{
			return this.converted.GetTypeCode();
		}

		public override ValueSlot Clone()
		{
			return new UIntPtrAccessor(this.address);
		}

		public override object GetValue()
		{
			return this.address;
		}

		public override void SetValue(object value)
		{
			this.address = (nuint)value;
			// Unlike the signed accessor, the cache holds a signed reinterpretation of an unsigned
			// address.
			this.converted = UIntPtrAccessor.WrapUIntPtr(this.address);
		}

		private static ValueSlot WrapUIntPtr(UIntPtr pointer)
		{
			// Under the default unchecked context the bits are kept: on 32-bit, 0xFFFFFFFF becomes
			// Int32Value(-1).
			return IntPtr.Size != 4 ? new Int64Value((long)pointer.ToUInt64()) : new Int32Value((int)pointer.ToUInt32());
		}

		public override bool ToBoolean()
		{
			return this.address != UIntPtr.Zero;
		}

		public override sbyte ToSByte()
		{
			return this.converted.ToSByte();
		}

		public override short ToInt16()
		{
			return this.converted.ToInt16();
		}

		public override int ToInt32()
		{
			return this.converted.ToInt32();
		}

		public override long ToInt64()
		{
			return this.converted.ToInt64();
		}

		public override byte ToByte()
		{
			return this.converted.ToByte();
		}

		public override ushort ToUInt16()
		{
			return this.converted.ToUInt16();
		}

		public override uint ToUInt32()
		{
			return this.converted.ToUInt32();
		}

		public override ulong ToUInt64()
		{
			return this.converted.ToUInt64();
		}

		public override float ToSingle()
		{
			return this.converted.ToSingle();
		}

		public override double ToDouble()
		{
			return this.converted.ToDouble();
		}

		public override nint ToIntPtr()
		{
			// Goes through the signed cache, so on 32-bit an address of 0xFFFFFFFF reads back as
			// -1.
			return this.converted.ToIntPtr();
		}

		public override nuint ToUIntPtr()
		{
			return this.address;
		}

		public unsafe override void* ToPointer()
		{
			return this.address.ToPointer();
		}

		public override object ConvertTo(Type targetType, bool unsigned)
		{
			return this.converted.ConvertTo(targetType, unsigned);
		}
	}

	private sealed partial class EnumAccessor : ConvertibleValue
	{
		private Enum enumValue;

		private ValueSlot underlying;

		/// <summary>
		/// Enum.GetTypeCode reports the underlying integer type; widths up to 32 bits go into
		/// Int32Value and 64-bit ones into Int64Value.
		/// </summary>
		private static ValueSlot WrapEnum(Enum value)
		{
			switch (value.GetTypeCode())
			{
			case TypeCode.SByte:
			case TypeCode.Int16:
			case TypeCode.Int32:
				return new Int32Value(Convert.ToInt32(value));
			case TypeCode.Byte:
			case TypeCode.UInt16:
			case TypeCode.UInt32:
				// Unsigned values pass through uint before the cast, so a UInt32 enum holding
				// 0xFFFFFFFF is stored as -1, while a Byte enum holding 200 stays 200.
				return new Int32Value((int)Convert.ToUInt32(value));
			case TypeCode.Int64:
				return new Int64Value(Convert.ToInt64(value));
			case TypeCode.UInt64:
				return new Int64Value((long)Convert.ToUInt64(value));
			default:
				// Any other underlying type code is rejected.
				throw new InvalidOperationException();
			}
		}

		public override ValueSlot Resolve()
		{
			// Resolving drops the enum wrapper and yields the plain integer slot.
			return this.underlying.Resolve();
		}

		public override Type GetClrType()
		{
			return this.enumValue.GetType();
		}

		public override TypeCode GetTypeCode()
		{
			return this.underlying.GetTypeCode();
		}

		public override ValueSlot Clone()
		{
			return new EnumAccessor(this.enumValue);
		}

		public override object GetValue()
		{
			return this.enumValue;
		}

		public override void SetValue(object value)
		{
			if (value == null)
			{
				// Null is rejected before the cast, so it raises ArgumentException rather than
				// leaving a null enum; a non-enum value fails the cast with InvalidCastException.
				throw new ArgumentException();
			}
			this.enumValue = (Enum)value;
			this.underlying = EnumAccessor.WrapEnum(this.enumValue);
		}

		public override byte ToByte()
		{
			return this.underlying.ToByte();
		}

		public override sbyte ToSByte()
		{
			return this.underlying.ToSByte();
		}

		public override short ToInt16()
		{
			return this.underlying.ToInt16();
		}

		public override ushort ToUInt16()
		{
			return this.underlying.ToUInt16();
		}

		public override int ToInt32()
		{
			return this.underlying.ToInt32();
		}

		public override uint ToUInt32()
		{
			return this.underlying.ToUInt32();
		}

		public override long ToInt64()
		{
			return this.underlying.ToInt64();
		}

		public override ulong ToUInt64()
		{
			return this.underlying.ToUInt64();
		}

		public override float ToSingle()
		{
			return this.underlying.ToSingle();
		}

		public override double ToDouble()
		{
			return this.underlying.ToDouble();
		}

		public override nint ToIntPtr()
		{
			// Both branches read through the underlying slot; an enum holding 5 gives IntPtr 5 on
			// either width.
			if (System.IntPtr.Size != 4)
			{
				return new System.IntPtr(this.ToInt64());
			}
			return new System.IntPtr(this.ToInt32());
		}

		public override nuint ToUIntPtr()
		{
			if (System.IntPtr.Size != 4)
			{
				return new System.UIntPtr(this.ToUInt64());
			}
			return new System.UIntPtr(this.ToUInt32());
		}

		public override object ConvertTo(Type targetType, bool unsigned)
		{
			return this.underlying.ConvertTo(targetType, unsigned);
		}
	}

	private sealed partial class RawPointerValue : AccessorBase
	{
		/// <summary>
		/// Native address that every read and write below goes through.
		/// </summary>
		private nint Address;

		/// <summary>
		/// Decides whether SetValue and GetValue marshal a whole structure or write a single
		/// primitive.
		/// </summary>
		private Type targetType;

		public RawPointerValue(nint address, Type targetType)
		{
			this.Address = address;
			this.targetType = targetType;
		}

		public override Type GetClrType()
		{
			return typeof(Pointer);
		}

		public override TypeCode GetTypeCode()
		{
			// Empty marks that this slot has no primitive type code of its own.
			return TypeCode.Empty;
		}

		public override ValueSlot Clone()
		{
			return new RawPointerValue(this.Address, this.targetType);
		}

		public override object GetValue()
		{
			// Only value types can be read back as a whole structure; a reference targetType
			// throws.
			if (!this.targetType.IsValueType)
			{
				throw new InvalidOperationException();
			}
			// PtrToStructure builds a new boxed copy from memory on every call.
			return Marshal.PtrToStructure(this.Address, this.targetType);
		}

		public override void SetValue(object value)
		{
			if (value == null)
			{
				throw new ArgumentException();
			}
			if (this.targetType.IsValueType)
			{
				// false tells the marshaller not to free the old contents at the address before
				// writing.
				Marshal.StructureToPtr(value, this.Address, false);
				return;
			}
			// With a non-value targetType the write width follows the runtime type of value, not
			// targetType: an Int32 7 writes 4 bytes and a Char writes 2.
			switch (Type.GetTypeCode(value.GetType()))
			{
			case TypeCode.Char:
				Marshal.WriteInt16(this.Address, Convert.ToChar(value));
				break;
			case TypeCode.SByte:
				// Signed and unsigned pairs store the same bits, so SByte -1 is written as the
				// byte 0xFF.
				Marshal.WriteByte(this.Address, (byte)Convert.ToSByte(value));
				break;
			case TypeCode.Byte:
				Marshal.WriteByte(this.Address, Convert.ToByte(value));
				break;
			case TypeCode.Int16:
				Marshal.WriteInt16(this.Address, Convert.ToInt16(value));
				break;
			case TypeCode.UInt16:
				Marshal.WriteInt16(this.Address, (short)Convert.ToUInt16(value));
				break;
			case TypeCode.Int32:
				Marshal.WriteInt32(this.Address, Convert.ToInt32(value));
				break;
			case TypeCode.UInt32:
				Marshal.WriteInt32(this.Address, (int)Convert.ToUInt32(value));
				break;
			case TypeCode.Int64:
				Marshal.WriteInt64(this.Address, Convert.ToInt64(value));
				break;
			case TypeCode.UInt64:
				Marshal.WriteInt64(this.Address, (long)Convert.ToUInt64(value));
				break;
			case TypeCode.Single:
				// The float's bits are written rather than a converted integer: 1.0f is stored as
				// 0x3F800000.
				Marshal.WriteInt32(this.Address, BitConverter.ToInt32(BitConverter.GetBytes(Convert.ToSingle(value)), 0));
				break;
			case TypeCode.Double:
				Marshal.WriteInt64(this.Address, BitConverter.ToInt64(BitConverter.GetBytes(Convert.ToDouble(value)), 0));
				break;
			default:
				// Strings, booleans, decimals and other non-numeric types are refused.
				throw new ArgumentException();
			}
		}

		public override sbyte ToSByte()
		{
			// Each read takes its width from the method called and does not consult targetType.
			return (sbyte)Marshal.ReadByte(this.Address);
		}

		public override short ToInt16()
		{
			return Marshal.ReadInt16(this.Address);
		}

		public override int ToInt32()
		{
			return Marshal.ReadInt32(this.Address);
		}

		public override long ToInt64()
		{
			return Marshal.ReadInt64(this.Address);
		}

		public override char ToChar()
		{
			// A char is read as the raw 16-bit value at the address.
			return (char)Marshal.ReadInt16(this.Address);
		}

		public override byte ToByte()
		{
			return Marshal.ReadByte(this.Address);
		}

		public override ushort ToUInt16()
		{
			return (ushort)Marshal.ReadInt16(this.Address);
		}
	}
}
