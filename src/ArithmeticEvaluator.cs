using System;
using System.Reflection;

public partial class ArithmeticEvaluator {
    /// <summary>
    /// Computes d - e on the common type. s turns on overflow checking, and x treats integer
    /// operands as unsigned.
    /// </summary>
    private unsafe Operand Subtract(Operand d, Operand e, bool s, bool x) {
        var typeCode = GetCommonTypeCode(d, e);
        switch (typeCode) {
            // With x set, the uint difference is cast back to int, so unchecked 1u - 2u gives
            // 0xFFFFFFFF, read as -1. With s set, it throws OverflowException instead.
            case TypeCode.Int32: return new Int32Value(x
                ? (int)(s ? checked(d.ToUInt32() - e.ToUInt32()) : d.ToUInt32() - e.ToUInt32())
                : (s ? checked(d.ToInt32() - e.ToInt32()) : d.ToInt32() - e.ToInt32()));
            case TypeCode.UInt32: {
                var n = x
                    ? (int)(s ? checked(d.ToUInt32() - e.ToUInt32()) : d.ToUInt32() - e.ToUInt32())
                    : (s ? checked(d.ToInt32() - e.ToInt32()) : d.ToInt32() - e.ToInt32());
                // The operand that already has the common type code is taken as the pointer and
                // supplies the element type. The other operand acts as the offset.
                var pointer = (PointerValue)(d.GetTypeCode() != typeCode ? e : d);
                var ptr = new IntPtr(n);
                return new PointerValue(Pointer.Box(ptr.ToPointer(), pointer.GetValueType()), pointer.GetValueType());
            }
            case TypeCode.Int64: return new Int64Value(x
                ? (long)(s ? checked(d.ToUInt64() - e.ToUInt64()) : d.ToUInt64() - e.ToUInt64())
                : (s ? checked(d.ToInt64() - e.ToInt64()) : d.ToInt64() - e.ToInt64()));
            case TypeCode.UInt64: {
                var n = x
                    ? (long)(s ? checked(d.ToUInt64() - e.ToUInt64()) : d.ToUInt64() - e.ToUInt64())
                    : (s ? checked(d.ToInt64() - e.ToInt64()) : d.ToInt64() - e.ToInt64());
                var pointer = (PointerValue)(d.GetTypeCode() != typeCode ? e : d);
                // In a 32-bit process, new IntPtr(long) throws OverflowException when the
                // difference does not fit.
                var ptr = new IntPtr(n);
                return new PointerValue(Pointer.Box(ptr.ToPointer(), pointer.GetValueType()), pointer.GetValueType());
            }
            case TypeCode.Single: {
                var left = (x ? d.ToUnsignedValue() : d).ToSingle();
                var right = (x ? e.ToUnsignedValue() : e).ToSingle();
                return new SingleValue(left - right);
            }
            case TypeCode.Double: {
                var left = (x ? d.ToUnsignedValue() : d).ToDouble();
                var right = (x ? e.ToUnsignedValue() : e).ToDouble();
                return new DoubleValue(left - right);
            }
            default:
                throw new InvalidOperationException();
        }
    }

    private Operand Multiply(Operand d, Operand e, bool s, bool x) {
        switch (GetCommonTypeCode(d, e)) {
            case TypeCode.Int32:
                return new Int32Value(x
                    ? (int)(s ? checked(d.ToUInt32() * e.ToUInt32()) : d.ToUInt32() * e.ToUInt32())
                    : (s ? checked(d.ToInt32() * e.ToInt32()) : d.ToInt32() * e.ToInt32()));
            case TypeCode.Int64:
                return new Int64Value(x
                    ? (long)(s ? checked(d.ToUInt64() * e.ToUInt64()) : d.ToUInt64() * e.ToUInt64())
                    : (s ? checked(d.ToInt64() * e.ToInt64()) : d.ToInt64() * e.ToInt64()));
            case TypeCode.Single: {
                var left = (x ? d.ToUnsignedValue() : d).ToSingle();
                var right = (x ? e.ToUnsignedValue() : e).ToSingle();
                float product = left * right;
                return new SingleValue(product);
            }
            case TypeCode.Double: {
                var left = (x ? d.ToUnsignedValue() : d).ToDouble();
                var right = (x ? e.ToUnsignedValue() : e).ToDouble();
                return new DoubleValue(left * right);
            }
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Here s selects unsigned operands, and there is no overflow flag.
    /// </summary>
    private Operand Divide(Operand d, Operand e, bool s) {
        switch (GetCommonTypeCode(d, e)) {
            // Integer division by zero throws DivideByZeroException, and signed int.MinValue / -1
            // throws OverflowException. The floating cases give infinity or NaN instead.
            case TypeCode.Int32:
                return new Int32Value(s
                    ? (int)(d.ToUInt32() / e.ToUInt32())
                    : d.ToInt32() / e.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(s
                    ? (long)(d.ToUInt64() / e.ToUInt64())
                    : d.ToInt64() / e.ToInt64());
            case TypeCode.Single: {
                var left = (s ? d.ToUnsignedValue() : d).ToSingle();
                var right = (s ? e.ToUnsignedValue() : e).ToSingle();
                return new SingleValue(left / right);
            }
            case TypeCode.Double: {
                var left = (s ? d.ToUnsignedValue() : d).ToDouble();
                var right = (s ? e.ToUnsignedValue() : e).ToDouble();
                return new DoubleValue(left / right);
            }
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Only d's type code picks the width, so e is converted to that width.
    /// </summary>
    private Operand Remainder(Operand d, Operand e, bool s) {
        switch (d.GetTypeCode()) {
            case TypeCode.Int32:
                // A zero divisor throws DivideByZeroException. The signed result takes the sign of
                // d, so -7 % 3 is -1.
                return new Int32Value(s
                    ? (int)(d.ToUInt32() % e.ToUInt32())
                    : d.ToInt32() % e.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(s
                    ? (long)(d.ToUInt64() % e.ToUInt64())
                    : d.ToInt64() % e.ToInt64());
            default:
                throw new InvalidOperationException();
        }
    }
}
