/*
 * Represents an exact fraction with a BigInteger numerator and denominator. It is parsed from
 * decimal text, combined with operators and integer powers, and read back as an int or a double.
 * Each result passes through the private constructor, which reduces it by the GCD, keeps the
 * denominator positive, and throws OverflowException past 4096 bits. The default struct has a zero
 * denominator, which Denominator reads as 1, so default equals Zero.
 */
using System.Globalization;
using System.Numerics;

namespace CallaVia.Studio.Domain.MathInk;

internal readonly struct MathInkRational
{
    private const int MaximumBits = 4096;
    private readonly BigInteger _numerator;
    private readonly BigInteger _denominator;
    private BigInteger Denominator => _denominator.IsZero ? BigInteger.One : _denominator;

    private MathInkRational(BigInteger numerator, BigInteger denominator)
    {
        if (denominator.IsZero)
        {
            throw new DivideByZeroException();
        }
        if (denominator.Sign < 0)
        {
            numerator = -numerator;
            denominator = -denominator;
        }

        // A zero numerator divides by the denominator itself, so 0/5 becomes 0/1.
        var divisor = BigInteger.GreatestCommonDivisor(numerator, denominator);
        _numerator = numerator / divisor;
        _denominator = denominator / divisor;
        if (BigInteger.Abs(_numerator).GetBitLength() > MaximumBits ||
            _denominator.GetBitLength() > MaximumBits)
        {
            throw new OverflowException($"Превышен лимит точности дробных коэффициентов {MaximumBits} бит.");
        }
    }

    public static MathInkRational Zero => default;
    public static MathInkRational One => new(BigInteger.One, BigInteger.One);
    public bool IsZero => _numerator.IsZero;
    public bool IsInteger => Denominator.IsOne;

    public static MathInkRational Parse(string number)
    {
        // The point is removed and the digits after it set a power of ten, so "-12.34" becomes
        // -1234/100, reduced to -617/50. Exponent forms are not handled.
        var point = number.IndexOf('.');
        if (point < 0)
        {
            return new MathInkRational(BigInteger.Parse(number, CultureInfo.InvariantCulture), BigInteger.One);
        }

        var numerator = BigInteger.Parse(number.Remove(point, 1), CultureInfo.InvariantCulture);
        return new MathInkRational(
            numerator,
            BigInteger.Pow(10, number.Length - point - 1));
    }

    public bool ExceedsMagnitude(long maximum)
    {
        // Tests |n/d| > maximum as |n| > maximum·d, so no division or rounding is needed.
        return BigInteger.Abs(_numerator) > maximum * Denominator;
    }

    public int ToInt32()
    {
        // Returns the numerator alone, which equals the value only when IsInteger holds; the
        // BigInteger cast throws OverflowException outside the int range.
        return (int)_numerator;
    }

    public double ToDouble()
    {
        if (IsZero)
        {
            return 0;
        }

        var absoluteNumerator = BigInteger.Abs(_numerator);
        var denominator = Denominator;
        // Estimates the binary exponent from the bit-length difference, then lowers it by one
        // where needed so that 2^exponent ≤ |n|/d < 2^(exponent+1). For 1/3 the estimate of -1
        // drops to -2.
        var exponent = (int)(absoluteNumerator.GetBitLength() - denominator.GetBitLength());
        if (exponent >= 0)
        {
            if (absoluteNumerator < (denominator << exponent))
            {
                exponent--;
            }
        }
        else if (absoluteNumerator << -exponent < denominator)
        {
            exponent--;
        }

        // Scaling by exponent − 52 gives a 53-bit integer quotient, a full double mantissa, and
        // the −1074 floor handles subnormals. For 1/3 the scale is −54 and the quotient is
        // floor(2^54/3).
        var scale = Math.Max(exponent - 52, -1074);
        if (scale < 0)
        {
            absoluteNumerator <<= -scale;
        }
        else
        {
            denominator <<= scale;
        }

        var quotient = BigInteger.DivRem(absoluteNumerator, denominator, out var remainder);
        // Rounds half-to-even by comparing twice the remainder with the divisor, which gives the
        // nearest double.
        var compare = (remainder * 2).CompareTo(denominator);
        if (compare > 0 || (compare == 0 && !quotient.IsEven))
        {
            quotient++;
        }

        return Math.ScaleB(_numerator.Sign * (double)quotient, scale);
    }

    public MathInkRational Pow(int exponent)
    {
        // A negative exponent inverts first, so Zero raised to a negative power throws
        // DivideByZeroException.
        var value = exponent < 0 ? One / this : this;
        var result = One;
        for (var count = Math.Abs(exponent); count > 0; count >>= 1)
        {
            if ((count & 1) != 0)
            {
                result *= value;
            }
            // The square is skipped after the last bit. For exponent 5 (binary 101) the loop forms
            // v, v² and v⁴ and multiplies v·v⁴, so it never builds an unneeded v⁸ that could pass
            // the bit limit.
            if (count > 1)
            {
                value *= value;
            }
        }
        return result;
    }

    public static MathInkRational operator +(MathInkRational left, MathInkRational right)
    {
        return new MathInkRational(
            left._numerator * right.Denominator + right._numerator * left.Denominator,
            left.Denominator * right.Denominator);
    }

    public static MathInkRational operator -(MathInkRational value)
    {
        return new MathInkRational(-value._numerator, value.Denominator);
    }

    public static MathInkRational operator -(MathInkRational left, MathInkRational right)
    {
        return left + (-right);
    }

    public static MathInkRational operator *(MathInkRational left, MathInkRational right)
    {
        return new MathInkRational(left._numerator * right._numerator, left.Denominator * right.Denominator);
    }

    public static MathInkRational operator /(MathInkRational left, MathInkRational right)
    {
        return new MathInkRational(left._numerator * right.Denominator, left.Denominator * right._numerator);
    }
}
