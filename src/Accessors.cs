/*
 * Carries out bitwise, negation, shift and comparison operations on ValueSlot operands. The binary
 * bitwise methods choose a case from GetCommonTypeCode of both operands, while the unary and shift
 * methods switch on the first operand's own type code. Each result is wrapped in a new Int32Value,
 * Int64Value, SingleValue or DoubleValue. CompareValues instead returns a sign of -1, 0 or 1. A
 * type code with no case throws InvalidOperationException, so callers must pass slots of a handled
 * type.
 */
using System;

public partial class Accessors
{
    /// <summary>
    /// Integer cases XOR the operands after both are read at the width of the common type code, so
    /// an Int32 mixed with an Int64 is combined through ToInt64 when that code is Int64.
    /// </summary>
    private ValueSlot BitwiseXor(ValueSlot left, ValueSlot right)
    {
        switch (GetCommonTypeCode(left, right))
        {
            case TypeCode.Int32:
                return new Int32Value(left.ToInt32() ^ right.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(left.ToInt64() ^ right.ToInt64());
            case TypeCode.Single:
                return new SingleValue(IntPtr.Size == 4 ? float.NaN : 0f);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0d);

            default: throw new InvalidOperationException();
        }
    }

    private ValueSlot BitwiseOr(ValueSlot left, ValueSlot right)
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

            default: throw new InvalidOperationException();
        }
    }

    private ValueSlot BitwiseAnd(ValueSlot left, ValueSlot right)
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

            default: throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// The fallback is returned unchanged only when neither type code is Object, Double, Single,
    /// Int64 or Int32.
    /// </summary>
    private int CompareValues(ValueSlot left, ValueSlot right, bool isUnsigned, int fallback)
    {
        int result = fallback;
        TypeCode leftType = left.GetTypeCode();
        TypeCode rightType = right.GetTypeCode();

        // An Object operand on either side bypasses numeric comparison. The values are compared by
        // reference, giving 0 when equal, -1 when the right value is non-null, and 1 otherwise.
        if (leftType == TypeCode.Object || rightType == TypeCode.Object)
        {
            object leftValue = left.GetValue();
            object rightValue = right.GetValue();
            if (leftValue == rightValue)
                return 0;
            if (rightValue != null)
                return -1;
            return 1;
        }

        // The branches run from widest to narrowest, so the widest type present decides the
        // comparison; Int32 5 against Double 5.5 compares 5.0 with 5.5 and gives -1.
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
            // The isUnsigned flag only affects the integer branches; when set, both sides are read
            // through the unsigned accessors.
            if (isUnsigned)
                result = left.ToUInt64().CompareTo(right.ToUInt64());
            else
                result = left.ToInt64().CompareTo(right.ToInt64());
        }
        else if (leftType == TypeCode.Int32 || rightType == TypeCode.Int32)
        {
            if (isUnsigned)
                result = left.ToUInt32().CompareTo(right.ToUInt32());
            else
                result = left.ToInt32().CompareTo(right.ToInt32());
        }

        // Clamps the CompareTo result to its sign, so callers can rely on exactly -1, 0 or 1.
        if (result < 0)
            result = -1;
        else if (result > 0)
            result = 1;

        return result;
    }

    /// <summary>
    /// Only integer slots can be complemented; float and double slots throw.
    /// </summary>
    private ValueSlot BitwiseNot(ValueSlot value)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                return new Int32Value(~value.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(~value.ToInt64());

            default: throw new InvalidOperationException();
        }
    }

    private ValueSlot Negate(ValueSlot value)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                // In C#'s default unchecked context, negating int.MinValue or long.MinValue wraps
                // back to the same value.
                return new Int32Value(-value.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(-value.ToInt64());
            case TypeCode.Single:
                return new SingleValue(-value.ToSingle());
            case TypeCode.Double:
                return new DoubleValue(-value.ToDouble());

            default: throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// The shift count is always read through ToInt32, and C# masks it to its low 5 bits for int
    /// and low 6 bits for long.
    /// </summary>
    private ValueSlot ShiftRight(ValueSlot value, ValueSlot shift, bool isUnsigned)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                // The unsigned path shifts the ToUInt32 value and then casts the result back to
                // int, so the slot type stays Int32Value.
                if (isUnsigned)
                    return new Int32Value((int)(value.ToUInt32() >> shift.ToInt32()));
                else
                    return new Int32Value(value.ToInt32() >> shift.ToInt32());

            case TypeCode.Int64:
                if (isUnsigned)
                    return new Int64Value((long)(value.ToUInt64() >> shift.ToInt32()));
                else
                    return new Int64Value(value.ToInt64() >> shift.ToInt32());

            default: throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Shifting uses the value's own width, so an Int32 1 shifted by 33 gives 2, because 33 masked
    /// to 5 bits is 1.
    /// </summary>
    private ValueSlot ShiftLeft(ValueSlot value, ValueSlot shift)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                return new Int32Value(value.ToInt32() << shift.ToInt32());

            case TypeCode.Int64:
                return new Int64Value(value.ToInt64() << shift.ToInt32());
        }

        throw new InvalidOperationException();
    }
}
