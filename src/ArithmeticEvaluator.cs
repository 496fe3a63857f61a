/*
 * Implements subtraction, multiplication, division and remainder on the evaluator's Operand
 * values. Each method switches on a type code and returns a new Int32Value, Int64Value,
 * SingleValue, DoubleValue or, in Subtract only, PointerValue. Subtract, Multiply and Divide take
 * the width from GetCommonTypeCode of both operands, while Remainder uses only the left operand's
 * code. The unsigned flag makes integer operands read as unsigned, or routes them through
 * ToUnsignedValue before floating-point math. Any type code without a case throws
 * InvalidOperationException.
 */
using System;
using System.Reflection;

public partial class ArithmeticEvaluator {
    /// <summary>
    /// Computes left - right on the common type. checkOverflow turns on overflow checking, and
    /// unsigned treats integer operands as unsigned.
    /// </summary>
    private unsafe Operand Subtract(Operand left, Operand right, bool checkOverflow, bool unsigned) {
        // UInt32 and UInt64 common codes are treated as pointer arithmetic here; Multiply and
        // Divide have no such cases, so the same codes reach their default throw.
        var typeCode = GetCommonTypeCode(left, right);
        switch (typeCode) {
            // With unsigned set, the uint difference is cast back to int, so unchecked 1u - 2u
            // gives 0xFFFFFFFF, read as -1. With checkOverflow set, it throws OverflowException
            // instead.
            case TypeCode.Int32: return new Int32Value(unsigned
                ? (int)(checkOverflow ? checked(left.ToUInt32() - right.ToUInt32()) : left.ToUInt32() - right.ToUInt32())
                : (checkOverflow ? checked(left.ToInt32() - right.ToInt32()) : left.ToInt32() - right.ToInt32()));
            case TypeCode.UInt32: {
                // The difference is computed exactly as in the Int32 branch and then used as a raw
                // address.
                var n = unsigned
                    ? (int)(checkOverflow ? checked(left.ToUInt32() - right.ToUInt32()) : left.ToUInt32() - right.ToUInt32())
                    : (checkOverflow ? checked(left.ToInt32() - right.ToInt32()) : left.ToInt32() - right.ToInt32());
                // The operand that carries the common code, checked on left first, must be a
                // PointerValue, or the cast throws InvalidCastException. Its value type is reused
                // for the result, so subtracting an integer from a pointer keeps the pointer's
                // type.
                var pointer = (PointerValue)(left.GetTypeCode() != typeCode ? right : left);
                var ptr = new IntPtr(n);
                return new PointerValue(Pointer.Box(ptr.ToPointer(), pointer.GetValueType()), pointer.GetValueType());
            }
            case TypeCode.Int64: return new Int64Value(unsigned
                ? (long)(checkOverflow ? checked(left.ToUInt64() - right.ToUInt64()) : left.ToUInt64() - right.ToUInt64())
                : (checkOverflow ? checked(left.ToInt64() - right.ToInt64()) : left.ToInt64() - right.ToInt64()));
            case TypeCode.UInt64: {
                var n = unsigned
                    ? (long)(checkOverflow ? checked(left.ToUInt64() - right.ToUInt64()) : left.ToUInt64() - right.ToUInt64())
                    : (checkOverflow ? checked(left.ToInt64() - right.ToInt64()) : left.ToInt64() - right.ToInt64());
                var pointer = (PointerValue)(left.GetTypeCode() != typeCode ? right : left);
                // IntPtr(long) throws OverflowException in a 32-bit process when n does not fit,
                // which the UInt32 branch cannot hit.
                var ptr = new IntPtr(n);
                return new PointerValue(Pointer.Box(ptr.ToPointer(), pointer.GetValueType()), pointer.GetValueType());
            }
            case TypeCode.Single: {
                // checkOverflow has no effect on floating-point subtraction, so an overflowing
                // result becomes infinity rather than an exception.
                var leftValue = (unsigned ? left.ToUnsignedValue() : left).ToSingle();
                var rightValue = (unsigned ? right.ToUnsignedValue() : right).ToSingle();
                return new SingleValue(leftValue - rightValue);
            }
            case TypeCode.Double: {
                var leftValue = (unsigned ? left.ToUnsignedValue() : left).ToDouble();
                var rightValue = (unsigned ? right.ToUnsignedValue() : right).ToDouble();
                return new DoubleValue(leftValue - rightValue);
            }
            default:
                throw new InvalidOperationException();
        }
    }

    private Operand Multiply(Operand left, Operand right, bool checkOverflow, bool unsigned) {
        switch (GetCommonTypeCode(left, right)) {
            case TypeCode.Int32:
                // Unchecked, 65536 * 65536 wraps to 0, and with checkOverflow it throws
                // OverflowException. Only the inner product is checked, not the cast of a uint
                // product back to int.
                return new Int32Value(unsigned
                    ? (int)(checkOverflow ? checked(left.ToUInt32() * right.ToUInt32()) : left.ToUInt32() * right.ToUInt32())
                    : (checkOverflow ? checked(left.ToInt32() * right.ToInt32()) : left.ToInt32() * right.ToInt32()));
            case TypeCode.Int64:
                return new Int64Value(unsigned
                    ? (long)(checkOverflow ? checked(left.ToUInt64() * right.ToUInt64()) : left.ToUInt64() * right.ToUInt64())
                    : (checkOverflow ? checked(left.ToInt64() * right.ToInt64()) : left.ToInt64() * right.ToInt64()));
            case TypeCode.Single: {
                var leftValue = (unsigned ? left.ToUnsignedValue() : left).ToSingle();
                var rightValue = (unsigned ? right.ToUnsignedValue() : right).ToSingle();
                return new SingleValue(leftValue * rightValue);
            }
            case TypeCode.Double: {
                var leftValue = (unsigned ? left.ToUnsignedValue() : left).ToDouble();
                var rightValue = (unsigned ? right.ToUnsignedValue() : right).ToDouble();
                return new DoubleValue(leftValue * rightValue);
            }
            // Pointer codes land here, so multiplying pointers throws InvalidOperationException.
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Here there is no overflow flag; unsigned alone selects how operands are read.
    /// </summary>
    private Operand Divide(Operand left, Operand right, bool unsigned) {
        switch (GetCommonTypeCode(left, right)) {
            case TypeCode.Int32:
                // Integer division truncates toward zero, so -7 / 2 is -3. A zero divisor throws
                // DivideByZeroException, and int.MinValue / -1 throws OverflowException even
                // without checkOverflow.
                return new Int32Value(unsigned
                    ? (int)(left.ToUInt32() / right.ToUInt32())
                    : left.ToInt32() / right.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(unsigned
                    ? (long)(left.ToUInt64() / right.ToUInt64())
                    : left.ToInt64() / right.ToInt64());
            case TypeCode.Single: {
                var leftValue = (unsigned ? left.ToUnsignedValue() : left).ToSingle();
                var rightValue = (unsigned ? right.ToUnsignedValue() : right).ToSingle();
                return new SingleValue(leftValue / rightValue);
            }
            // A zero divisor gives infinity or NaN here rather than an exception, so 1.0 / 0.0 is
            // positive infinity.
            case TypeCode.Double: {
                var leftValue = (unsigned ? left.ToUnsignedValue() : left).ToDouble();
                var rightValue = (unsigned ? right.ToUnsignedValue() : right).ToDouble();
                return new DoubleValue(leftValue / rightValue);
            }
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Only left's type code picks the width, so right is converted to that width.
    /// </summary>
    private Operand Remainder(Operand left, Operand right, bool unsigned) {
        // A floating-point or pointer left operand reaches the default throw even when right is an
        // integer.
        switch (left.GetTypeCode()) {
            case TypeCode.Int32:
                // A zero divisor throws DivideByZeroException. The signed result takes the sign of
                // left, so -7 % 3 is -1.
                return new Int32Value(unsigned
                    ? (int)(left.ToUInt32() % right.ToUInt32())
                    : left.ToInt32() % right.ToInt32());
            // As in the Int32 case, long.MinValue % -1 throws OverflowException. For a positive
            // left value, 7L % -3 is 1.
            case TypeCode.Int64:
                return new Int64Value(unsigned
                    ? (long)(left.ToUInt64() % right.ToUInt64())
                    : left.ToInt64() % right.ToInt64());
            default:
                throw new InvalidOperationException();
        }
    }
}
