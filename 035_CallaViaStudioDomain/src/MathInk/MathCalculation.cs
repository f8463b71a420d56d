/*
 * Evaluates LaTeX arithmetic written as "expression =" and solves linear equations in one variable
 * for a query such as "x =". The public methods strip an optional $, $$ or \( \) wrapper and hand
 * the text to Parser. EvaluateWithEquation uses the query check to choose between plain evaluation
 * and solving. Parser computes doubles when it has no EquationContext, and exact rational linear
 * forms when one context is shared by the parsers for both sides of an equation. Failures travel
 * as CalculationException carrying a status and become MathCalculationResult values at the public
 * methods, under limits on length, nesting, operation count, exponent and magnitude.
 */
namespace CallaVia.Studio.Domain.MathInk;
using System.Globalization;
using System.Text;

public static class MathCalculation
{
    /// <summary>
    /// Applies to the raw input before trimming or unwrapping, so oversize text is rejected without
    /// any parsing.
    /// </summary>
    private const int MaximumLength = 2_048;
    /// <summary>
    /// Caps the nesting depth of the recursive parse, and also the number of brace wrappers
    /// accepted around a variable query.
    /// </summary>
    private const int MaximumDepth = 64;
    /// <summary>
    /// Counts binary operators (implicit multiplication included), unary signs, \frac and \sqrt; in
    /// equation mode one count spans both sides.
    /// </summary>
    private const int MaximumOperations = 256;
    /// <summary>
    /// Largest allowed absolute exponent for ^.
    /// </summary>
    private const double MaximumExponent = 1_000;
    /// <summary>
    /// Equals 2^53 − 1, up to which every integer is exactly representable as a double; literals,
    /// intermediate results and solutions beyond it are rejected.
    /// </summary>
    private const long MaximumSafeInteger = 9_007_199_254_740_991;

    /// <summary>
    /// Recognises input made only of one variable and "=", such as "x =", "{y}=" or "\chi="
    /// (reported as "x"). Any parse failure, including an unclosed wrapper, yields false instead of
    /// an exception, and variable is then empty.
    /// </summary>
    public static bool TryGetVariableQuery(string? latex, out string variable)
    {
        variable = string.Empty;
        if (latex is null || latex.Length > MaximumLength)
            return false;
        try
        {
            var parser = new Parser(RemoveMathWrapper(latex.Trim()));
            if (!parser.TryReadVariableQuery(out var query))
                return false;
            variable = query;
            return true;
        }
        catch (CalculationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Solves equationLatex for the variable named in queryLatex; when queryLatex is not a variable
    /// query, it is evaluated as plain arithmetic and equationLatex is ignored.
    /// </summary>
    public static MathCalculationResult EvaluateWithEquation(string? queryLatex, string? equationLatex)
    {
        if (!TryGetVariableQuery(queryLatex, out var variableQuery))
            return Evaluate(queryLatex);

        // queryLatex is non-null and contains "=" here, because TryGetVariableQuery succeeded on
        // the same trimmed, unwrapped text; the part before "=" becomes the echoed expression.
        var query = RemoveMathWrapper(queryLatex!.Trim());
        query = query[..query.IndexOf('=')].Trim();
        if (equationLatex?.Length > MaximumLength)
            return new(MathCalculationStatus.Invalid, query, null, $"Уравнение превышает допустимую длину {MaximumLength} символов.");

        try
        {
            // A null equation becomes empty, so it is reported as Incomplete for lacking "=".
            var equation = RemoveMathWrapper(equationLatex?.Trim() ?? string.Empty);
            var index = equation.IndexOf('=');
            if (index < 0)
                return new(MathCalculationStatus.Incomplete, query, null, "В исходном уравнении отсутствует знак =.");
            if (equation.IndexOf('=', index + 1) >= 0)
                return new(MathCalculationStatus.Unsupported, query, null, "Поддерживается уравнение с одним знаком =.");

            // Sharing one context forces both sides to use the same letter and counts their
            // operations together.
            var context = new EquationContext();
            var left = new Parser(equation[..index], context).EvaluateLinear();
            var right = new Parser(equation[(index + 1)..], context).EvaluateLinear();
            // Matching is exact except that x and X are interchangeable, which also lets a \chi
            // query match either letter. An equation without any variable leaves Variable null and
            // fails here.
            if (context.Variable is not { } equationVariable ||
                (variableQuery != equationVariable.ToString() &&
                 !((variableQuery is "x" or "X") && equationVariable is 'X' or 'x')))
                return new(MathCalculationStatus.Unsupported, query, null, "Переменная запроса отсутствует в исходном уравнении.");

            // Each side is a·v + b, so moving terms gives (aL − aR)·v = bR − bL. Example: "2x+3=7"
            // yields coefficient 2 and constant 4, so v = 2.
            var coefficient = left.Coefficient - right.Coefficient;
            var constant = right.Constant - left.Constant;
            ValidateRationalMagnitude(coefficient);
            ValidateRationalMagnitude(constant);
            // With a zero coefficient, a zero constant means every value solves it (x=x), a
            // nonzero one means none does (x=x+1).
            if (coefficient.IsZero)
                return new(MathCalculationStatus.Unsupported, query, null,
                    constant.IsZero ? "Уравнение имеет бесконечно много решений." : "Уравнение не имеет решений.");

            var value = constant / coefficient;
            ValidateRationalMagnitude(value);
            var number = value.ToDouble();
            // The exact rational can still convert to infinity, or to zero when tiny but nonzero;
            // both are reported instead of shown as a wrong number.
            if (!double.IsFinite(number) || number == 0 && !value.IsZero)
                throw new CalculationException(MathCalculationStatus.Invalid,
                    "Решение выходит за диапазон представимых конечных чисел.");
            return new(MathCalculationStatus.Success, query, FormatValue(number));
        }
        catch (CalculationException exception)
        {
            return new(exception.Status, query, null, exception.Message);
        }
        catch (OverflowException exception)
        {
            // An OverflowException from any step of solving is reported as Invalid with the query
            // text echoed.
            return new(MathCalculationStatus.Invalid, query, null, exception.Message);
        }
    }

    /// <summary>
    /// Evaluates arithmetic written as "expression =", allowing only spacing after the first "=".
    /// Example: "$1+2=$" unwraps to "1+2=", and the result echoes "1+2" with the value "3".
    /// </summary>
    public static MathCalculationResult Evaluate(string? latex)
    {
        if (latex?.Length > MaximumLength)
            return new(MathCalculationStatus.Invalid, string.Empty, null, $"Выражение превышает допустимую длину {MaximumLength} символов.");
        var source = latex?.Trim() ?? string.Empty;
        try
        {
            source = RemoveMathWrapper(source);
            var separator = source.IndexOf('=');
            if (separator < 0)
                return new(MathCalculationStatus.Incomplete, source, null,
                    "Для вычисления завершите выражение знаком =.");
            if (!new Parser(source[(separator + 1)..]).IsSpacingOnly())
                return new(MathCalculationStatus.Unsupported, source, null,
                    "Вычисляются только выражения без правой части после =.");
            source = source[..separator].Trim();
            var value = new Parser(source).Evaluate();
            return new(MathCalculationStatus.Success, source, FormatValue(value));
        }
        catch (CalculationException exception)
        {
            // If unwrapping failed, the echoed source is the trimmed input still carrying its
            // wrapper.
            return new(exception.Status, source, null, exception.Message);
        }
    }

    /// <summary>
    /// Zero, negative zero included, prints as "0"; whole values print through long, within range
    /// because evaluation caps magnitudes at MaximumSafeInteger; others use 15 significant digits,
    /// so 0.1+0.2 shows as 0.3.
    /// </summary>
    private static string FormatValue(double value) =>
        value == 0 ? "0" : double.IsInteger(value) ? ((long)value).ToString(CultureInfo.InvariantCulture)
        : value.ToString("G15", CultureInfo.InvariantCulture);

    private static void ValidateRationalMagnitude(MathInkRational value)
    {
        if (value.ExceedsMagnitude(MaximumSafeInteger))
            throw new CalculationException(MathCalculationStatus.Invalid,
                $"Промежуточный результат превышает диапазон точности ±{MaximumSafeInteger}.");
    }

    /// <summary>
    /// Removes one $$…$$, $…$ or \(…\) wrapper and trims inside; text without a recognised opener
    /// is returned unchanged. The length check stops a lone "$" or "$$" from serving as both opener
    /// and closer, and a missing closer throws Invalid.
    /// </summary>
    private static string RemoveMathWrapper(string source)
    {
        string? suffix = null;
        var prefixLength = 0;
        if (source.StartsWith("$$", StringComparison.Ordinal))
        {
            suffix = "$$"; prefixLength = 2;
        }
        else if (source.StartsWith('$'))
        {
            suffix = "$"; prefixLength = 1;
        }
        else if (source.StartsWith("\\(", StringComparison.Ordinal))
        {
            suffix = "\\)"; prefixLength = 2;
        }
        if (suffix is null)
            return source;
        if (source.Length < 2 * prefixLength || !source.EndsWith(suffix, StringComparison.Ordinal))
            throw new CalculationException(MathCalculationStatus.Invalid, "Незакрытая математическая обёртка.");
        return source[prefixLength..^prefixLength].Trim();
    }

    /// <summary>
    /// Carries the result status so the public methods can turn any parse failure into a
    /// MathCalculationResult.
    /// </summary>
    private sealed class CalculationException(MathCalculationStatus status, string message) : Exception(message)
    {
        public MathCalculationStatus Status { get; } = status;
    }

    /// <summary>
    /// Represents Coefficient·v + Constant with exact rationals. HasVariable records that the
    /// variable occurred even if its coefficient later cancels, so x·(x−x) is still refused as
    /// nonlinear; forms without it keep a zero coefficient.
    /// </summary>
    private readonly record struct LinearForm(MathInkRational Coefficient, MathInkRational Constant, bool HasVariable);
    /// <summary>
    /// Only one half is meaningful: Number when the parser has no equation context, Linear when it
    /// has one.
    /// </summary>
    private readonly record struct Operand(double Number, LinearForm Linear);

    private sealed class EquationContext
    {
        public char? Variable { get; private set; }
        public int Operations { get; set; }
        /// <summary>
        /// Letters compare case-sensitively, so "x+X" counts as two variables and is refused.
        /// </summary>
        public void RegisterVariable(char variable)
        {
            if (Variable is { } existing && existing != variable)
                throw new CalculationException(MathCalculationStatus.Unsupported,
                    "Поддерживаются только уравнения с одной переменной.");
            Variable = variable;
        }
    }

    /// <summary>
    /// Each instance consumes its input once, moving _position forward; with an EquationContext it
    /// builds linear forms, otherwise doubles.
    /// </summary>
    private sealed class Parser(string source, EquationContext? equation = null)
    {
        private readonly string source = source;
        private readonly EquationContext? equation = equation;
        private int _position;
        private int _operations;
        /// <summary>
        /// Past the end, '\0' is returned, which matches no operator, digit or letter, so every
        /// loop stops there.
        /// </summary>
        private char Current => _position < source.Length ? source[_position] : '\0';

        public double Evaluate()
        {
            return EvaluateOperand().Number;
        }

        public LinearForm EvaluateLinear()
        {
            return EvaluateOperand().Linear;
        }

        /// <summary>
        /// The whole input must be consumed, so "2)" leaves ")" behind and is Invalid.
        /// </summary>
        private Operand EvaluateOperand()
        {
            var value = ParseExpression(0, 0);
            SkipWhitespace();
            if (_position != source.Length)
                throw Invalid("Лишние символы в выражении");
            return value;
        }

        /// <summary>
        /// Consumes opening braces, one ASCII letter or \chi, the same number of closing braces,
        /// then "=" with only spacing after it. Example: "{ {y} } =" gives "y", while "{y =" fails
        /// because a brace stays open.
        /// </summary>
        public bool TryReadVariableQuery(out string variable)
        {
            variable = string.Empty;
            SkipWhitespace();
            var wrapperCount = 0;
            while (Current == '{')
            {
                if (++wrapperCount > MaximumDepth)
                    return false;
                _position++;
                SkipWhitespace();
            }
            if (char.IsAsciiLetter(Current))
            {
                variable = Current.ToString();
                _position++;
            }
            else if (Current == '\\' && PeekCommand() == "chi")
            {
                variable = "x";
                _position += "\\chi".Length;
            }
            else
                return false;
            SkipWhitespace();
            while (wrapperCount-- > 0)
            {
                if (Current != '}')
                    return false;
                _position++;
                SkipWhitespace();
            }
            if (Current != '=')
                return false;
            _position++;
            if (IsSpacingOnly())
                return true;
            variable = string.Empty;
            return false;
        }

        /// <summary>
        /// Advances past spacing, so it also checks that nothing follows "=".
        /// </summary>
        public bool IsSpacingOnly()
        {
            SkipWhitespace();
            return _position == source.Length;
        }

        /// <summary>
        /// Binary operators are taken while their precedence is at least minimumPrecedence: + and −
        /// are 1, * and / are 2, ^ is 4.
        /// </summary>
        private Operand ParseExpression(int minimumPrecedence, int depth)
        {
            // Depth grows with nesting (groups, signs, right operands), not with chain length,
            // because the loop keeps left at the same depth.
            if (depth > MaximumDepth)
                throw Invalid("Превышена допустимая глубина выражения");
            SkipWhitespace();
            Operand left;
            // A leading sign parses its operand at precedence 3, tighter than * and / but looser
            // than ^: "-2^2" is −4 and "-2*3" is (−2)·3.
            if (Current is '+' or '-' or '−')
            {
                var sign = Current;
                _position++;
                CountOperation();
                left = ParseExpression(3, depth + 1);
                if (sign != '+')
                    left = equation is null
                        ? new Operand(-left.Number, default)
                        : new Operand(0, new LinearForm(-left.Linear.Coefficient, -left.Linear.Constant,
                            left.Linear.HasVariable));
            }
            else
                left = ParsePrimary(depth);

            while (true)
            {
                SkipWhitespace();
                var (op, length) = ReadOperation();
                // Unknown characters, '\0' and \right get −1, below every minimum, so the loop
                // returns without consuming them.
                var precedence = op switch { '+' or '-' or '−' => 1, '*' or '/' => 2, '^' => 4, _ => -1 };
                if (precedence < minimumPrecedence)
                    return left;
                _position += length;
                CountOperation();
                // Passing precedence + 1 makes + − * / left-associative (8−3−2 = 3); passing the
                // same precedence makes ^ right-associative (2^3^2 = 2^9 = 512).
                var right = ParseExpression(op == '^' ? precedence : precedence + 1, depth + 1);
                left = Apply(op, left, right);
            }
        }

        private Operand ParsePrimary(int depth)
        {
            SkipWhitespace();
            if (Current is '(' or '{')
                return ParseGroup(depth);
            if (Current == '\\')
            {
                var command = PeekCommand();
                // Skips the backslash and command name; an unknown name then falls to Unsupported.
                _position += command.Length + 1;
                switch (command)
                {
                    case "frac":
                    {
                        CountOperation();
                        var numerator = ParseRequiredGroup(depth);
                        var denominator = ParseRequiredGroup(depth);
                        // \frac{a}{b} reduces to the same division as a/b, including its
                        // division-by-zero check.
                        return Apply('/', numerator, denominator);
                    }
                    case "sqrt":
                        CountOperation();
                        SkipWhitespace();
                        // An index such as \sqrt[3]{…} is refused before the equation-mode check.
                        if (Current == '[')
                            throw Unsupported("Корни с указанным показателем пока не поддерживаются");
                        if (equation is not null)
                            throw Unsupported("Корни в коэффициентах уравнения пока не поддерживаются");
                        var radicand = ParseRequiredGroup(depth);
                        if (radicand.Number < 0)
                            throw Invalid("Корень из отрицательного числа не является действительным");
                        return new Operand(Math.Sqrt(radicand.Number), default);
                    // \left must open a parenthesis; the matching \right is consumed by Expect
                    // before ")".
                    case "left":
                        SkipWhitespace();
                        if (Current != '(')
                            throw Invalid("После \\left ожидалась открывающая скобка");
                        return ParseGroup(depth);
                    // These only follow an operand, so meeting one where an operand should start
                    // means a number is missing.
                    case "right":
                    case "times":
                    case "cdot":
                    case "div":
                        throw Invalid("Ожидалось число перед командой");
                    default:
                        throw Unsupported($"Команда \\{command} пока не поддерживается");
                }
            }
            if (!char.IsAsciiDigit(Current) && Current is not (',' or '.'))
            {
                // In equation mode any ASCII letter is the variable, worth 1·v + 0; other letters,
                // and every letter in plain evaluation, are refused as variables.
                if (equation is not null && char.IsAsciiLetter(Current))
                {
                    equation.RegisterVariable(Current);
                    _position++;
                    return new Operand(0, new LinearForm(MathInkRational.One, MathInkRational.Zero, true));
                }
                throw char.IsLetter(Current)
                    ? Unsupported("Переменные пока не поддерживаются")
                    : Invalid("Ожидалось число или арифметическое выражение");
            }
            return ReadNumber();
        }

        private Operand ParseGroup(int depth)
        {
            // The closer is chosen from the opener, so "(…}" is rejected; each group adds one
            // level of depth.
            var closing = Current == '(' ? ')' : '}';
            _position++;
            var value = ParseExpression(0, depth + 1);
            Expect(closing);
            return value;
        }

        private Operand ParseRequiredGroup(int depth)
        {
            SkipWhitespace();
            if (Current != '{')
                throw Invalid("Аргумент команды должен быть заключён в фигурные скобки");
            return ParseGroup(depth);
        }

        private (char Operator, int Length) ReadOperation()
        {
            // In equation mode juxtaposition is multiplication of zero length, so "2x", "3(x+1)"
            // and "x2" read as products, each still counted as an operation.
            if (equation is not null && (char.IsAsciiLetter(Current) || char.IsAsciiDigit(Current) || Current is '(' or '{'))
                return ('*', 0);
            if (Current == '\\')
            {
                var command = PeekCommand();
                // \times and \cdot mean *, \div means /, \right ends the expression unconsumed for
                // the enclosing Expect, and \frac, \sqrt or \left after an operand are implicit
                // products only in equation mode.
                return command switch
                {
                    "times" or "cdot" => ('*', command.Length + 1),
                    "div" => ('/', command.Length + 1),
                    "right" => ('\0', 0),
                    "frac" or "sqrt" or "left" when equation is not null => ('*', 0),
                    "frac" or "sqrt" or "left" => throw Invalid("Отсутствует знак операции перед командой"),
                    _ => throw Unsupported($"Команда \\{command} пока не поддерживается")
                };
            }
            // Reached for non-ASCII letters in equation mode and for any letter otherwise.
            if (char.IsLetter(Current))
                throw Unsupported("Переменные пока не поддерживаются");
            // Other characters come back as themselves with length 1; a non-operator gets
            // precedence −1, ending the loop before the position moves.
            return Current switch { '×' => ('*', 1), '÷' => ('/', 1), _ => (Current, 1) };
        }

        /// <summary>
        /// Returns the run of ASCII letters after the backslash, without it; it is empty for
        /// commands such as "\,".
        /// </summary>
        private string PeekCommand()
        {
            var end = _position + 1;
            while (end < source.Length && char.IsAsciiLetter(source[end]))
                end++;
            return source[(_position + 1)..end];
        }

        /// <summary>
        /// Reads digits with at most one decimal separator, comma or dot, normalised to dot,
        /// skipping spacing between digits, so "1 000,5" reads as 1000.5. A second separator stops
        /// reading and is later left over as Invalid.
        /// </summary>
        private Operand ReadNumber()
        {
            var builder = new StringBuilder();
            var hasDecimalPoint = false;
            while (char.IsAsciiDigit(Current) || !hasDecimalPoint && Current is ',' or '.')
            {
                if (char.IsAsciiDigit(Current))
                    builder.Append(Current);
                else
                {
                    hasDecimalPoint = true;
                    builder.Append('.');
                }
                _position++;
                SkipWhitespace();
            }
            var literal = builder.ToString();
            ValidateLiteralMagnitude(literal);
            // A lone separator produces "." which fails to parse.
            if (!double.TryParse(literal, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number)
                || !double.IsFinite(number))
                throw Invalid("Некорректное или слишком большое число");
            // In equation mode the constant comes exactly from the literal text, so 0.1 stays 1/10
            // instead of its binary approximation.
            return new Operand(number, equation is null
                ? default
                : new LinearForm(MathInkRational.Zero, MathInkRational.Parse(literal), false));
        }

        /// <summary>
        /// Compares the integer part, leading zeros removed, with the limit's digits: a shorter
        /// part is smaller, and an equal-length one compares digit by digit. At equality only an
        /// all-zero fraction passes, so "9007199254740991.0" is accepted but "9007199254740991.5"
        /// and "9007199254740992" are not.
        /// </summary>
        private void ValidateLiteralMagnitude(string number)
        {
            var decimalIndex = number.IndexOf('.');
            var integer = number[..(decimalIndex < 0 ? number.Length : decimalIndex)].TrimStart('0');
            var maximum = MaximumSafeInteger.ToString(CultureInfo.InvariantCulture);
            var comparison = integer.Length.CompareTo(maximum.Length);
            if (comparison == 0)
                comparison = integer.AsSpan().SequenceCompareTo(maximum);
            if (comparison > 0 || comparison == 0 && decimalIndex >= 0 &&
                number.AsSpan(decimalIndex + 1).IndexOfAnyExcept('0') >= 0)
                throw Invalid($"Число превышает диапазон точности ±{maximum}");
        }

        private Operand Apply(char operation, Operand left, Operand right)
        {
            return equation is null
                ? new Operand(ApplyNumber(operation, left.Number, right.Number), default)
                : new Operand(0, ApplyLinear(operation, left.Linear, right.Linear));
        }

        /// <summary>
        /// Combines two linear forms exactly; each result is checked against the magnitude limit.
        /// </summary>
        private LinearForm ApplyLinear(char operation, LinearForm left, LinearForm right)
        {
            var hasVariable = left.HasVariable || right.HasVariable;
            // Products need one constant factor: (a·v + b)·d = ad·v + bd, so 3·(2x+1) becomes 6x +
            // 3. Division is only by a nonzero constant. An exponent must be a constant integer of
            // magnitude at most 1000; the variable may only be raised to 0 or 1, any base to 0
            // gives 1, zero to a negative power is refused, and other constants use Pow. ToInt32
            // is reached only after the magnitude and integer checks.
            var result = operation switch
            {
                '+' => new LinearForm(left.Coefficient + right.Coefficient, left.Constant + right.Constant, hasVariable),
                '-' or '−' => new LinearForm(left.Coefficient - right.Coefficient, left.Constant - right.Constant, hasVariable),
                '*' when left.HasVariable && right.HasVariable =>
                    throw Unsupported("Нелинейное произведение переменных не поддерживается"),
                '*' => new LinearForm(left.Coefficient * right.Constant + right.Coefficient * left.Constant,
                    left.Constant * right.Constant, hasVariable),
                '/' when right.HasVariable => throw Unsupported("Переменная в знаменателе не поддерживается"),
                '/' when right.Constant.IsZero => throw Invalid("Деление на ноль"),
                '/' => new LinearForm(left.Coefficient / right.Constant, left.Constant / right.Constant, hasVariable),
                '^' when right.HasVariable => throw Unsupported("Переменная в показателе степени не поддерживается"),
                '^' when right.Constant.ExceedsMagnitude(1_000) =>
                    throw Invalid($"Модуль показателя степени превышает {MaximumExponent}"),
                '^' when !right.Constant.IsInteger => throw Unsupported("Дробные степени в уравнении пока не поддерживаются"),
                '^' when left.HasVariable && right.Constant.ToInt32() is not (0 or 1) =>
                    throw Unsupported("Нелинейная степень переменной не поддерживается"),
                '^' when right.Constant.ToInt32() == 1 => left,
                '^' when right.Constant.ToInt32() == 0 =>
                    new LinearForm(MathInkRational.Zero, MathInkRational.One, hasVariable),
                '^' when left.Constant.IsZero && right.Constant.ToInt32() < 0 => throw Invalid("Деление на ноль"),
                '^' => new LinearForm(MathInkRational.Zero, left.Constant.Pow(right.Constant.ToInt32()), false),
                _ => throw Invalid("Неподдерживаемая операция")
            };
            ValidateRationalMagnitude(result.Coefficient);
            ValidateRationalMagnitude(result.Constant);
            return result;
        }

        /// <summary>
        /// Division by zero and oversize exponents are refused before computing; a non-finite
        /// result, such as NaN from (−8)^(1/3), is Invalid, as is any magnitude above
        /// MaximumSafeInteger.
        /// </summary>
        private double ApplyNumber(char operation, double left, double right)
        {
            if (operation == '/' && right == 0)
                throw Invalid("Деление на ноль");
            if (operation == '^' && Math.Abs(right) > MaximumExponent)
                throw Invalid($"Модуль показателя степени превышает {MaximumExponent}");

            var value = operation switch
            {
                '+' => left + right,
                '-' or '−' => left - right,
                '*' => left * right,
                '/' => left / right,
                '^' => Math.Pow(left, right),
                _ => throw Invalid("Неподдерживаемая операция")
            };
            if (!double.IsFinite(value))
                throw Invalid("Результат не является конечным действительным числом");
            if (Math.Abs(value) > MaximumSafeInteger)
                throw Invalid($"Промежуточный результат превышает диапазон точности ±{MaximumSafeInteger}");
            return value;
        }

        /// <summary>
        /// An optional \right may precede the closing character, so "\left(1\right)" and
        /// "(1\right)" both close.
        /// </summary>
        private void Expect(char expected)
        {
            SkipWhitespace();
            if (Current == '\\' && PeekCommand() == "right")
            {
                _position += "\\right".Length;
                SkipWhitespace();
            }
            if (Current != expected)
                throw Invalid($"Ожидался символ {expected}");
            _position++;
        }

        /// <summary>
        /// Plain parsers count per instance; equation parsers share the context's counter across
        /// both sides.
        /// </summary>
        private void CountOperation()
        {
            var count = equation is null ? ++_operations : ++equation.Operations;
            if (count > MaximumOperations)
                throw Invalid($"Превышен лимит {MaximumOperations} операций");
        }

        /// <summary>
        /// Besides whitespace, skips the LaTeX spacing \! \, \: \; (checked first, since
        /// PeekCommand returns empty for them) and \quad, \qquad; any other command stops the skip.
        /// </summary>
        private void SkipWhitespace()
        {
            while (true)
            {
                if (char.IsWhiteSpace(Current))
                {
                    _position++;
                    continue;
                }
                if (Current != '\\' || _position + 1 >= source.Length)
                    return;
                switch (source[_position + 1])
                {
                    case '!' or ',' or ':' or ';':
                        _position += 2;
                        continue;
                }
                var command = PeekCommand();
                if (command is not ("quad" or "qquad"))
                    return;
                _position += command.Length + 1;
            }
        }

        /// <summary>
        /// The position is reported 1-based, where parsing stopped.
        /// </summary>
        private CalculationException Invalid(string message)
        {
            return new(MathCalculationStatus.Invalid, $"{message} (позиция {_position + 1}).");
        }

        private CalculationException Unsupported(string message)
        {
            return new(MathCalculationStatus.Unsupported, $"{message} (позиция {_position + 1}).");
        }
    }
}
