/*
 * Implements the bitwise, comparison, negation and shift operators on Operand values by switching
 * on type codes. Binary bitwise operators switch on the common type code of both operands.
 * Compare, the unary operators and the shifts switch on the operands' own type codes. Compare
 * returns only -1, 0 or 1.
 */
using System;

public partial class ArithmeticEvaluator
{
    private Operand BitwiseXor(Operand left, Operand right)
    {
        // An Int32 common type combines the low 32 bits; an Int64 common type combines full 64-bit
        // values. Any type other than the four listed throws.
        switch (GetCommonTypeCode(left, right))
        {
            case TypeCode.Int32:
                return new Int32Value(left.ToInt32() ^ right.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(left.ToInt64() ^ right.ToInt64());
            case TypeCode.Single:
                // No bits are combined for floating-point types: the result is NaN when
                // IntPtr.Size is 4 (a 32-bit process) and zero otherwise, whatever the operands.
                return new SingleValue(IntPtr.Size == 4 ? float.NaN : 0f);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0d);
            default:
                throw new InvalidOperationException();
        }
    }

    private Operand BitwiseOr(Operand left, Operand right)
    {
        switch (GetCommonTypeCode(left, right))
        {
            case TypeCode.Int32:
                return new Int32Value(left.ToInt32() | right.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(left.ToInt64() | right.ToInt64());
            case TypeCode.Single:
                return new SingleValue(IntPtr.Size == 4 ? float.NaN : 0f);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0d);
            default:
                throw new InvalidOperationException();
        }
    }

    private Operand BitwiseAnd(Operand left, Operand right)
    {
        switch (GetCommonTypeCode(left, right))
        {
            case TypeCode.Int32:
                return new Int32Value(left.ToInt32() & right.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(left.ToInt64() & right.ToInt64());
            case TypeCode.Single:
                return new SingleValue(IntPtr.Size == 4 ? float.NaN : 0f);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0d);
            default:
                throw new InvalidOperationException();
        }
    }

    private int Compare(Operand left, Operand right, bool unsignedCompare, int defaultResult)
    {
        TypeCode leftType = left.GetTypeCode();
        TypeCode rightType = right.GetTypeCode();

        // Object operands are compared by reference, because == on object is reference equality.
        // The result is 0 for the same instance or two nulls, -1 when right is non-null, and 1
        // only when left is non-null and right is null. unsignedCompare and defaultResult are
        // ignored here.
        if (leftType == TypeCode.Object || rightType == TypeCode.Object)
        {
            object leftValue = left.GetValue();
            object rightValue = right.GetValue();
            if (leftValue == rightValue)
            {
                return 0;
            }
            if (rightValue != null)
            {
                return -1;
            }
            return 1;
        }

        int result;
        // The checks run from widest to narrowest, so an Int32 against a Single compares as
        // floats. Double.CompareTo treats NaN as equal to NaN and less than every number, so NaN
        // never makes this branch throw.
        if (leftType == TypeCode.Double || rightType == TypeCode.Double)
        {
            result = left.ToDouble().CompareTo(right.ToDouble());
        }
        else if (leftType == TypeCode.Single || rightType == TypeCode.Single)
        {
            result = left.ToSingle().CompareTo(right.ToSingle());
        }
        else if (leftType == TypeCode.Int64 || rightType == TypeCode.Int64)
        {
            // unsignedCompare chooses the unsigned conversions on both sides; otherwise the signed
            // ones are used.
            result = unsignedCompare
                ? left.ToUInt64().CompareTo(right.ToUInt64())
                : left.ToInt64().CompareTo(right.ToInt64());
        }
        else if (leftType == TypeCode.Int32 || rightType == TypeCode.Int32)
        {
            result = unsignedCompare
                ? left.ToUInt32().CompareTo(right.ToUInt32())
                : left.ToInt32().CompareTo(right.ToInt32());
        }
        else
        {
            // When neither operand has a listed type code, defaultResult is used and then clamped
            // below; for example, a defaultResult of 5 returns 1 and -3 returns -1.
            result = defaultResult;
        }

        if (result < 0)
        {
            return -1;
        }
        if (result > 0)
        {
            return 1;
        }
        return result;
    }

    private Operand BitwiseNot(Operand value)
    {
        // Only the integer types are accepted; floating-point and any other type code throw.
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                return new Int32Value(~value.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(~value.ToInt64());
            default:
                throw new InvalidOperationException();
        }
    }

    private Operand Negate(Operand value)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                // In an unchecked context, negating int.MinValue or long.MinValue yields the same
                // value.
                return new Int32Value(-value.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(-value.ToInt64());
            case TypeCode.Single:
                return new SingleValue(-value.ToSingle());
            case TypeCode.Double:
                return new DoubleValue(-value.ToDouble());
            default:
                throw new InvalidOperationException();
        }
    }

    private Operand ShiftRight(Operand value, Operand shift, bool unsignedShift)
    {
        // Only the value's type picks the width; the shift count is always read as Int32, whatever
        // its own type.
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                if (unsignedShift)
                {
                    // Shifting the uint makes this a logical shift that fills the top bits with
                    // zeros. The mask keeps the count within 0–31, so a count of 33 shifts by 1.
                    return new Int32Value((int)(value.ToUInt32() >> (shift.ToInt32() & 31)));
                }
                return new Int32Value(value.ToInt32() >> (shift.ToInt32() & 31));
            case TypeCode.Int64:
                if (unsignedShift)
                {
                    // Same as the Int32 case, but the mask of 63 keeps the count within 0–63.
                    return new Int64Value((long)(value.ToUInt64() >> (shift.ToInt32() & 63)));
                }
                return new Int64Value(value.ToInt64() >> (shift.ToInt32() & 63));
            default:
                throw new InvalidOperationException();
        }
    }

    private Operand ShiftLeft(Operand value, Operand shift)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                // Bits shifted past the top are discarded. The count is masked as in ShiftRight,
                // so a count of 32 on an Int32 shifts by 0.
                return new Int32Value(value.ToInt32() << (shift.ToInt32() & 31));
            case TypeCode.Int64:
                return new Int64Value(value.ToInt64() << (shift.ToInt32() & 63));
            default:
                throw new InvalidOperationException();
        }
    }
}
