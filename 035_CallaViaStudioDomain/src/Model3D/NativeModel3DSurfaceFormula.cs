/*
 * Turns a z = f(x,y) formula string into a postfix instruction array once, then runs that array
 * for any number of (x,y) points. Compile checks the length and hands the text to a nested
 * precedence-climbing parser, which emits each operand before its operator into a list. Evaluate
 * walks the stored array with a value stack and passes function calls to EvaluateFunction and the
 * floored remainder to Modulo. The grammar accepts implicit multiplication and a tighter-binding
 * slash between numeric literals. Syntax errors surface as FormatException carrying a one-based
 * position.
 */
using System.Globalization;

namespace CallaVia.Studio.Domain.Model3D;

/// <summary>
/// Validates and evaluates the user-authored <c>z = f(x,y)</c> expression.
/// </summary>
public sealed class NativeModel3DSurfaceFormula
{
    public const int MaximumLength = 512;
    /// <summary>
    /// Limits ParseExpression recursion: each parenthesis, sign, right-hand operand and function
    /// argument adds a level, so input nested too deeply fails with FormatException instead of
    /// recursing without bound.
    /// </summary>
    public const int MaximumNesting = 64;
    /// <summary>
    /// Postfix instructions in evaluation order, set only by the constructor.
    /// </summary>
    private readonly Instruction[] _program;

    private NativeModel3DSurfaceFormula(Instruction[] program) => _program = program;

    public static NativeModel3DSurfaceFormula Compile(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Null has already thrown ArgumentNullException; whitespace-only text gets the same
        // message as over-long text.
        if (string.IsNullOrWhiteSpace(source) || source.Length > MaximumLength)
        {
            throw new FormatException($"The formula must contain 1–{MaximumLength} characters.");
        }

        // Each Parser is single-use: it holds the cursor and the growing instruction list for this
        // source only.
        return new NativeModel3DSurfaceFormula(new Parser(source).Compile());
    }

    /// <summary>Runs the postfix program for one grid point; invalid math yields NaN or infinity.</summary>
    public double Evaluate(double x, double y)
    {
        // Each instruction pushes at most one value, so program length bounds the stack depth; up
        // to 256 slots come from the call stack, longer programs use a heap array.
        Span<double> stack = _program.Length <= 256 ? stackalloc double[_program.Length] : new double[_program.Length];
        int count = 0;
        foreach (Instruction instruction in _program)
        {
            switch (instruction.Kind)
            {
                case Operation.Literal: stack[count++] = instruction.Value; break;
                case Operation.X: stack[count++] = x; break;
                case Operation.Y: stack[count++] = y; break;
                // Unary minus rewrites the top value in place; unary plus emits no instruction.
                case Operation.Negate: stack[count - 1] = -stack[count - 1]; break;
                // Relies on Add through Power being contiguous in Operation; the right value is
                // popped and the result overwrites the left, so "x-2" at x=5 goes [5] → [5,2] →
                // [3].
                case >= Operation.Add and <= Operation.Power:
                {
                    double right = stack[--count], left = stack[count - 1];
                    stack[count - 1] = instruction.Kind switch
                    {
                        Operation.Add => left + right,
                        Operation.Subtract => left - right,
                        Operation.Multiply => left * right,
                        Operation.Divide => left / right,
                        Operation.Modulo => Modulo(left, right),
                        _ => Math.Pow(left, right)
                    };
                    break;
                }
                // Every remaining kind is a function call: its Arguments values, pushed in source
                // order, are replaced by one result.
                default:
                    count -= instruction.Arguments;
                    stack[count] = EvaluateFunction(instruction.Kind, stack.Slice(count, instruction.Arguments));
                    count++;
                    break;
            }
        }

        // Parser output always leaves exactly one value, at the bottom.
        return stack[0];
    }

    /// <summary>
    /// Value matters only for Literal and Arguments only for function calls; other kinds leave them
    /// at zero.
    /// </summary>
    private readonly record struct Instruction(Operation Kind, double Value = 0, int Arguments = 0);

    /// <summary>
    /// Evaluate tests the range Add..Power and EvaluateFunction tests the range Minimum..Hypot, so
    /// members must not be inserted inside those spans.
    /// </summary>
    private enum Operation
    {
        Literal, X, Y, Add, Subtract, Multiply, Divide, Modulo, Power, Negate,
        Sin, Cos, Tan, Asin, Acos, Atan, Atan2, Sinh, Cosh, Tanh, Exp, Log, Log2, Log10,
        Sqrt, Cbrt, Abs, Sign, Floor, Ceil, Round, Minimum, Maximum, Hypot, Pow, Mod
    }

    /// <summary>
    /// Precedence levels are 1 for + and -, 2 for *, / and %, 3 for implicit multiplication, 4 for
    /// a numeric-fraction slash, 5 for unary signs and 6 for ^.
    /// </summary>
    private sealed class Parser
    {
        /// <summary>
        /// Number is a bare literal and SignedNumber a sign on one; Operator is any operator
        /// result; Other is a group, coordinate, constant or call. These kinds decide implicit
        /// multiplication and the fraction rule.
        /// </summary>
        private enum ExpressionKind { Number, SignedNumber, Operator, Other }

        private readonly string _source;
        private readonly List<Instruction> _program;
        private int _position;

        public Parser(string source)
        {
            _source = source;
            _program = [];
        }

        /// <summary>
        /// Past the end this yields '\0', which no scanning loop accepts, so all of them stop
        /// there.
        /// </summary>
        private char Current => _position < _source.Length ? _source[_position] : '\0';

        public Instruction[] Compile()
        {
            ParseExpression(0, 0);
            SkipWhitespace();
            // Catches input the grammar stops short of, such as "2 3" or an unmatched ')'.
            if (_position != _source.Length)
            {
                throw Error("Unexpected trailing input");
            }

            return [.. _program];
        }

        /// <summary>
        /// Consumes operators whose precedence is at least minimumPrecedence and leaves a weaker
        /// one for the caller, returning the kind of the whole parsed operand.
        /// </summary>
        private ExpressionKind ParseExpression(int minimumPrecedence, int depth)
        {
            if (depth > MaximumNesting)
            {
                throw Error("Formula nesting is too deep");
            }

            SkipWhitespace();
            ExpressionKind operand;
            bool signed;
            if (Current is '+' or '-')
            {
                char sign = Current;
                _position++;
                // The operand of a sign is parsed at level 5, so ^ binds tighter and everything
                // else looser: "-x^2" is -(x^2) and "-2x" is (-2)·x.
                ExpressionKind signedOperand = ParseExpression(5, depth + 1);
                if (sign == '-')
                {
                    Emit(Operation.Negate);
                }
                // Only a sign directly on a literal, as in "-3", keeps numeric status; "-3^2" or
                // "--3" becomes Operator.
                operand = signedOperand == ExpressionKind.Number ? ExpressionKind.SignedNumber : ExpressionKind.Operator;
            }
            else
            {
                operand = ParsePrimary(depth);
            }

            ExpressionKind left = operand;
            signed = operand is ExpressionKind.Number or ExpressionKind.SignedNumber;
            while (true)
            {
                SkipWhitespace();
                // With no operator symbol, a '(' or letter starts an implicit product, as in "2x",
                // "3(x+1)" or "x y"; a digit does so only after a group, coordinate, constant or
                // call, as in "(x+1)2".
                bool implicitFunction = Current is '(' || char.IsAsciiLetter(Current) || (left == ExpressionKind.Other && (char.IsAsciiDigit(Current) || Current == '.'));
                // A slash after a numeric literal, whose denominator literal is followed by '(', a
                // letter or '/', rises to level 4, above implicit multiplication: "6/2(1+2)" is
                // (6/2)·3 = 9 and "1/2x" is x/2, while "x/2(1+2)" stays at level 2 and divides x
                // by 6.
                bool rule2Denominator = Current == '/' && signed && HasRule2Denominator();
                // Any other character maps to level -1, below every minimum, which ends the loop.
                var (precedence, operation) = Current switch
                {
                    '+' => (1, Operation.Add),
                    '-' => (1, Operation.Subtract),
                    '*' => (2, Operation.Multiply),
                    '/' => (rule2Denominator ? 4 : 2, Operation.Divide),
                    '%' => (2, Operation.Modulo),
                    '^' => (6, Operation.Power),
                    _ when implicitFunction => (3, Operation.Multiply),
                    _ => (-1, Operation.Literal)
                };
                if (precedence < minimumPrecedence)
                {
                    return operand;
                }
                // Implicit multiplication has no symbol, so nothing is consumed.
                if (!implicitFunction)
                {
                    _position++;
                }

                // Parsing the right side one level higher makes operators left-associative
                // ("8-2-1" is 5); ^ uses level 5 instead, so "2^3^2" is 2^9 = 512.
                ExpressionKind right = ParseExpression(operation == Operation.Power ? 5 : precedence + 1, depth + 1);
                Emit(operation);
                operand = ExpressionKind.Operator;
                // After an implicit product the right factor's kind carries over, so "(x)(y) 2"
                // multiplies by 2; after an explicit operator a digit cannot continue, so "x^2 3"
                // is rejected.
                left = implicitFunction ? right : operand;
                // A raised fraction's quotient counts as numeric again, so "1/2/3x" groups as
                // ((1/2)/3)·x; any other operator clears the flag.
                signed = rule2Denominator && right == ExpressionKind.Number;
            }
        }

        /// <summary>
        /// The constants pi, tau and e are emitted as literals but return Other, so they never
        /// start a fraction and may be followed by a digit.
        /// </summary>
        private ExpressionKind ParsePrimary(int depth)
        {
            if (Current == '(')
            {
                _position++;
                ParseExpression(0, depth + 1);
                Expect(')');
                return ExpressionKind.Other;
            }
            if (char.IsAsciiDigit(Current) || Current == '.')
            {
                ReadNumber();
                return ExpressionKind.Number;
            }

            // Names may contain digits, which admits log2, log10 and atan2 but also makes "x2" a
            // single unknown name, just as "xy" is.
            int start = _position;
            while (char.IsAsciiLetterOrDigit(Current))
            {
                _position++;
            }

            if (start == _position)
            {
                throw Error("Expected a number, coordinate or function");
            }

            string name = _source[start.._position];
            switch (name)
            {
                case "x": Emit(Operation.X); return ExpressionKind.Other;
                case "y": Emit(Operation.Y); return ExpressionKind.Other;
                case "pi": Emit(Operation.Literal, Math.PI); return ExpressionKind.Other;
                case "tau": Emit(Operation.Literal, Math.Tau); return ExpressionKind.Other;
                case "e": Emit(Operation.Literal, Math.E); return ExpressionKind.Other;
            }

            Operation operation = name switch
            {
                "sin" => Operation.Sin, "cos" => Operation.Cos, "tan" => Operation.Tan,
                "asin" => Operation.Asin, "acos" => Operation.Acos, "atan" => Operation.Atan, "atan2" => Operation.Atan2,
                "sinh" => Operation.Sinh, "cosh" => Operation.Cosh, "tanh" => Operation.Tanh,
                "exp" => Operation.Exp, "log" => Operation.Log, "log2" => Operation.Log2, "log10" => Operation.Log10,
                "sqrt" => Operation.Sqrt, "cbrt" => Operation.Cbrt, "abs" => Operation.Abs, "sign" => Operation.Sign,
                "floor" => Operation.Floor, "ceil" => Operation.Ceil, "round" => Operation.Round,
                "min" => Operation.Minimum, "max" => Operation.Maximum, "hypot" => Operation.Hypot,
                "pow" => Operation.Pow, "mod" => Operation.Mod,
                _ => throw Error("Unknown function or coordinate: " + name)
            };
            Expect('(');
            int arguments = 0;
            // Later passes consume the ',' that ended the previous argument; an empty list such as
            // "sin()" fails inside ParseExpression.
            do
            {
                if (arguments != 0)
                {
                    _position++;
                }
                ParseExpression(0, depth + 1);
                arguments++;
                SkipWhitespace();
            }
            while (Current == ',');
            Expect(')');

            // min, max and hypot take one or more arguments; log and round take an optional second
            // one.
            bool valid = operation switch
            {
                Operation.Atan2 or Operation.Pow or Operation.Mod => arguments == 2,
                Operation.Log or Operation.Round => arguments is 1 or 2,
                Operation.Minimum or Operation.Maximum or Operation.Hypot => arguments >= 1,
                _ => arguments == 1
            };
            if (!valid)
            {
                throw Error("Invalid argument count for " + name);
            }
            Emit(operation, arguments: arguments);
            return ExpressionKind.Other;
        }

        private void ReadNumber()
        {
            int start = _position;
            _position = FindNumberEnd(start);
            // Invariant culture fixes '.' as the decimal separator; literals that overflow, such
            // as "1e999", fail the finiteness test instead of becoming infinity.
            if (!double.TryParse(_source.AsSpan(start, _position - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value))
            {
                throw Error("Invalid finite number");
            }
            Emit(Operation.Literal, value, arguments: 0);
        }

        /// <summary>
        /// Reads ahead without moving the cursor: after the '/' it needs an unsigned literal, then,
        /// past whitespace, a '(', '/' or letter.
        /// </summary>
        private bool HasRule2Denominator()
        {
            int position = _position + 1;
            while (position < _source.Length && char.IsWhiteSpace(_source[position]))
            {
                position++;
            }
            if (position == _source.Length || (!char.IsAsciiDigit(_source[position]) && _source[position] != '.'))
            {
                return false;
            }
            position = FindNumberEnd(position);
            while (position < _source.Length && char.IsWhiteSpace(_source[position]))
            {
                position++;
            }
            return position < _source.Length && (_source[position] is '(' or '/' || char.IsAsciiLetter(_source[position]));
        }

        /// <summary>
        /// An 'e' counts as an exponent only when a digit or sign follows, so "2e" ends before the
        /// 'e' and reads as 2·e, while "2e3" is 2000.
        /// </summary>
        private int FindNumberEnd(int position)
        {
            while (position < _source.Length && char.IsAsciiDigit(_source[position]))
            {
                position++;
            }
            if (position < _source.Length && _source[position] == '.')
            {
                position++;
                while (position < _source.Length && char.IsAsciiDigit(_source[position]))
                {
                    position++;
                }
            }
            if (position + 1 < _source.Length && _source[position] is 'E' or 'e' && (char.IsAsciiDigit(_source[position + 1]) || _source[position + 1] is '+' or '-'))
            {
                position++;
                if (position < _source.Length && _source[position] is '+' or '-')
                {
                    position++;
                }
                while (position < _source.Length && char.IsAsciiDigit(_source[position]))
                {
                    position++;
                }
            }
            return position;
        }

        private void Emit(Operation operation, double value = 0, int arguments = 0) =>
            _program.Add(new Instruction(operation, value, arguments));

        /// <summary>
        /// Skipping whitespace first admits "sin (x)" and "( x )".
        /// </summary>
        private void Expect(char expected)
        {
            SkipWhitespace();
            if (Current != expected)
            {
                throw Error($"Expected '{expected}'");
            }
            _position++;
        }

        private void SkipWhitespace()
        {
            while (char.IsWhiteSpace(Current))
            {
                _position++;
            }
        }

        private FormatException Error(string message) =>
            new($"{message} at position {_position + 1}.");
    }

    private static double EvaluateFunction(Operation operation, ReadOnlySpan<double> values)
    {
        double value = values[0];
        if (operation is >= Operation.Minimum and <= Operation.Hypot)
        {
            // hypot folds pairwise from the absolute first value: hypot(-3) is 3, and
            // hypot(3,4,12) goes 5 then 13.
            double result = operation == Operation.Hypot ? Math.Abs(value) : value;
            foreach (double next in values[1..])
            {
                result = operation switch
                {
                    Operation.Minimum => Math.Min(result, next),
                    Operation.Maximum => Math.Max(result, next),
                    _ => double.Hypot(result, next)
                };
            }

            return result;
        }

        // log(8,2) is ln 8 / ln 2 = 3; atan2 passes its first argument as Math.Atan2's y; sign
        // checks NaN first because Math.Sign throws on it.
        return operation switch
        {
            Operation.Sin => Math.Sin(value), Operation.Cos => Math.Cos(value), Operation.Tan => Math.Tan(value),
            Operation.Asin => Math.Asin(value), Operation.Acos => Math.Acos(value), Operation.Atan => Math.Atan(value), Operation.Atan2 => Math.Atan2(value, values[1]),
            Operation.Sinh => Math.Sinh(value), Operation.Cosh => Math.Cosh(value), Operation.Tanh => Math.Tanh(value),
            Operation.Exp => Math.Exp(value), Operation.Log => values.Length == 1 ? Math.Log(value) : Math.Log(value) / Math.Log(values[1]), Operation.Log2 => Math.Log2(value), Operation.Log10 => Math.Log10(value),
            Operation.Sqrt => Math.Sqrt(value), Operation.Cbrt => Math.Cbrt(value), Operation.Abs => Math.Abs(value), Operation.Sign => double.IsNaN(value) ? double.NaN : Math.Sign(value),
            Operation.Floor => Math.Floor(value), Operation.Ceil => Math.Ceiling(value), Operation.Round => Round(value, values.Length == 1 ? 0 : values[1]),
            Operation.Pow => Math.Pow(value, values[1]), Operation.Mod => Modulo(value, values[1]),
            _ => throw new InvalidOperationException("Invalid compiled formula function.")
        };
    }

    /// <summary>
    /// Digit counts that are not whole numbers from 0 to 15 give NaN instead of reaching
    /// Math.Round; midpoints go away from zero, so round(2.5) is 3 and round(-2.5) is -3.
    /// </summary>
    private static double Round(double value, double decimals) =>
        double.IsInteger(decimals) && decimals is >= 0 and <= 15
            ? Math.Round(value, (int)decimals, MidpointRounding.AwayFromZero)
            : double.NaN;

    /// <summary>
    /// Floored remainder takes the divisor's sign: mod(-7,3) is -7 - 3·floor(-2.33) = 2. A zero
    /// divisor returns left unchanged, so mod(5,0) is 5.
    /// </summary>
    private static double Modulo(double left, double right) =>
        right == 0 ? left : left - right * Math.Floor(left / right);
}
