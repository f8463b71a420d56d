/*
 * Compiles a text formula in x and y once into a tree of nodes, then evaluates that tree for any
 * pair of values without re-reading the text. Parse drives a recursive-descent Parser whose
 * methods call one another from lowest to highest precedence, each returning a subtree. Evaluate
 * simply asks the root node for its value. Any syntax error, unknown name or wrong argument count
 * throws Exception during Parse, and the constructor is private, so every instance holds a fully
 * built tree.
 */
using System.Globalization;

namespace CallaVia.Studio.Formulas;

/// <summary>
/// Tiny safe 2-variable expression evaluator: supports x, y, numbers, + - * / ^, functions: sin, cos, tan, sqrt, abs, min, max, pow.
/// </summary>
public class Formula2D
{
    /// <summary>
    /// Root of the tree built by Parse; each Evaluate call walks it recursively from here, so one
    /// instance can be evaluated repeatedly.
    /// </summary>
    private readonly Node _root;

    private Formula2D(Node root) => _root = root;

    public double Evaluate(double x, double y)
    {
        // Arithmetic uses IEEE doubles, so division by zero yields infinity or NaN, and sqrt of a
        // negative yields NaN, rather than throwing.
        return _root.Eval(x, y);
    }

    public static Formula2D Parse(string text)
    {
        var p = new Parser(text);
        var node = p.ParseExpression();
        // Parsing stops at the first character no rule accepts, so without this check input like
        // "1 2" or "1)" would quietly become the formula 1.
        p.ExpectEnd();
        return new Formula2D(node);
    }

    /// <summary>
    /// Parses afresh on every access and returns a new instance; at (3, 4) it evaluates to 25.
    /// </summary>
    public static Formula2D Default => Parse("x*x + y*y");

    private abstract class Node
    {
        public abstract double Eval(double x, double y);
    }

    private class ConstNode(double v) : Node
    { public double V = v; public override double Eval(double x, double y) => V; }

    private class VarNode(char n) : Node
    { public char N = n; public override double Eval(double x, double y) => N == 'x' ? x : y; }

    private class BinNode(char op, Node a, Node b) : Node
    {
        public char Op = op;
        public Node A = a, B = b;
        public override double Eval(double x, double y)
        {
            double a = A.Eval(x, y);
            double b = B.Eval(x, y);
            return Op switch
            {
                '+' => a + b,
                '-' => a - b,
                '*' => a * b,
                '/' => a / b,
                '^' => Math.Pow(a, b),
                _ => 0
            };
        }
    }

    private class UnaryNode(char op, Node a) : Node
    {
        public char Op = op;
        public Node A = a;
        public override double Eval(double x, double y)
        {
            double a = A.Eval(x, y);
            return Op == '-' ? -a : a;
        }
    }

    private class FuncNode(string n, params Node[] a) : Node
    {
        public string Name = n.ToLowerInvariant();
        public Node[] Args = a;
        public override double Eval(double x, double y)
        {
            double f(int i) => Args[i].Eval(x, y);
            return Name switch
            {
                "sin" => Math.Sin(f(0)),
                "cos" => Math.Cos(f(0)),
                "tan" => Math.Tan(f(0)),
                "sqrt" => Math.Sqrt(f(0)),
                "abs" => Math.Abs(f(0)),
                "min" => Math.Min(f(0), f(1)),
                "max" => Math.Max(f(0), f(1)),
                "pow" => Math.Pow(f(0), f(1)),
                _ => 0
            };
        }
    }

    /// <summary>
    /// Precedence climbs from ParseExpression (+, -) through ParseTerm (*, /) and ParseFactor (^)
    /// to ParseUnary and ParsePrimary, so 1+2*3 gives 7. The operators + - * / chain
    /// left-associatively, so 8-3-2 is (8-3)-2 = 3.
    /// </summary>
    private class Parser
    {
        private readonly string _s;
        private int _i;
        private int _n;
        public Parser(string s) { _s = s ?? ""; _n = _s.Length; }

        /// <summary>
        /// Past the end the cursor reads '\0', which is not whitespace, a letter, a digit or an
        /// operator, so every loop stops there and ParsePrimary reports it as unexpected.
        /// </summary>
        private char Cur => _i >= _n ? '\0' : _s[_i];
        private void Next() { if (_i < _n) _i++; }
        private void Skip() { while (char.IsWhiteSpace(Cur)) Next(); }

        public Node ParseExpression()
        {
            Skip();
            var left = ParseTerm();
            Skip();
            while (Cur == '+' || Cur == '-')
            {
                char op = Cur; Next();
                var right = ParseTerm();
                left = new BinNode(op, left, right);
                Skip();
            }
            return left;
        }

        private Node ParseTerm()
        {
            Skip();
            var left = ParseFactor();
            Skip();
            while (Cur == '*' || Cur == '/')
            {
                char op = Cur; Next();
                var right = ParseFactor();
                left = new BinNode(op, left, right);
                Skip();
            }
            return left;
        }

        /// <summary>
        /// The exponent recurses into ParseFactor for its right side, making ^ right-associative:
        /// 2^3^2 is 2^9 = 512. The base comes from ParseUnary, so a leading sign binds tighter than
        /// ^ and -2^2 evaluates as (-2)^2 = 4.
        /// </summary>
        private Node ParseFactor()
        {
            Skip();
            Node b = ParseUnary();
            Skip();
            if (Cur == '^')
            {
                Next();
                var right = ParseFactor();
                b = new BinNode('^', b, right);
            }
            return b;
        }

        private Node ParseUnary()
        {
            Skip();
            if (Cur == '+' || Cur == '-')
            {
                char op = Cur; Next();
                return new UnaryNode(op, ParseUnary());
            }
            return ParsePrimary();
        }

        private Node ParsePrimary()
        {
            Skip();
            if (Cur == '(')
            {
                Next(); // (
                var e = ParseExpression();
                Skip();
                if (Cur != ')') throw new Exception("Expected )");
                Next();
                return e;
            }
            if (char.IsLetter(Cur))
            {
                return ParseIdentifier();
            }
            if (char.IsDigit(Cur) || Cur == '.')
            {
                return ParseNumber();
            }
            throw new Exception($"Unexpected '{Cur}'");
        }

        private Node ParseIdentifier()
        {
            int start = _i;
            while (char.IsLetter(Cur)) Next();
            string id = _s[start.._i];
            // Only the lower-case single letters x and y are variables. Function names are matched
            // case-insensitively below, and a multi-letter name such as xy falls through to the
            // unknown-identifier error.
            if (id.Length == 1 && (id[0] == 'x' || id[0] == 'y')) return new VarNode(id[0]);
            Skip();
            if (Cur == '(')
            {
                Next();
                var args = new List<Node>();
                Skip();
                // Allows an empty list here; the argument count is checked against the function below.
                if (Cur != ')') 
                {
                    while (true)
                    {
                        args.Add(ParseExpression());
                        Skip();
                        if (Cur != ',') break;
                        Next();
                        Skip();
                    }
                }
                if (Cur != ')') throw new Exception("Expected ) after args");
                Next();
                // Arity is checked only after the argument list is parsed, so sin() and max(1)
                // both fail here with the argument-count message.
                int arity = id.ToLowerInvariant() switch
                {
                    "sin" or "cos" or "tan" or "sqrt" or "abs" => 1,
                    "min" or "max" or "pow" => 2,
                    _ => -1
                };
                if (arity < 0) throw new Exception("Unknown function " + id);
                if (args.Count != arity) throw new Exception($"Function {id} expects {arity} argument(s)");
                return new FuncNode(id, args.ToArray());
            }
            throw new Exception("Unknown identifier " + id);
        }

        private Node ParseNumber()
        {
            int start = _i;
            // Scans digits, dots and e/E, taking a sign only right after e/E, so 1.5e-3 is read as
            // one token while in 2-3 the minus ends the number. Malformed runs like 1.2.3 or 2e
            // are consumed whole and then rejected by TryParse.
            while (char.IsDigit(Cur) || Cur == '.' || Cur == 'e' || Cur == 'E' || (Cur == '+' || Cur == '-'))
            {
                if (_s[start] == '+' || _s[start] == '-')
                {
                    if (_i == start)
                    {
                        Next(); continue;
                    }
                }
                if (Cur == '+' || Cur == '-')
                {
                    if (_s[_i - 1] == 'e' || _s[_i - 1] == 'E')
                    {
                        Next(); continue;
                    }
                }
                if (!char.IsDigit(Cur) && Cur != '.' && Cur != 'e' && Cur != 'E') break;
                Next();
            }
            string txt = _s[start.._i];
            if (!double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) throw new Exception("Bad number " + txt);
            return new ConstNode(v);
        }

        public void ExpectEnd()
        {
            Skip();
            if (_i < _n) throw new Exception("Unexpected trailing characters");
        }
    }
}
