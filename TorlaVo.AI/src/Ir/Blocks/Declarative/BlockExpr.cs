using System.Globalization;

namespace TorlaVo.AI.Ir.Specification;

/// <summary>
/// Part-value expressions of declarative blocks. A value is an expression when it starts with
/// '=': <c>=expr</c> or <c>=expr|unit</c>, where expr is arithmetic (+ - * /, parentheses,
/// numbers, parameter names) and the result is written with an SI prefix and the unit, e.g.
/// <c>=vinV*1000|</c> gives "5k" and <c>=ioutA*22e-6|F</c> gives "11uF" for ioutA = 0.5.
/// Any other value is a literal.
/// </summary>
public static class BlockExpr
{
    /// <summary>Whether <paramref name="value"/> is an expression rather than a literal.</summary>
    public static bool IsExpression(string value) =>
        value.Length > 1 && value[0] == '=';

    /// <summary>Evaluates an expression against the parameter values and formats the result.</summary>
    public static string Evaluate(string value, IReadOnlyDictionary<string, double> parameters)
    {
        if (!IsExpression(value))
            throw new FormatException($"'{value}' is not a block expression.");
        string body = value[1..];
        int bar = body.LastIndexOf('|');
        string unit = bar >= 0 ? body[(bar + 1)..].Trim() : string.Empty;
        string expr = bar >= 0 ? body[..bar] : body;
        var parser = new Parser(expr, parameters);
        double result = parser.ParseAll();
        return FormatSi(result) + unit;
    }

    /// <summary>Three significant digits with an SI prefix: 4700 gives "4.7k", 1e-7 gives "100n".</summary>
    internal static string FormatSi(double v)
    {
        if (v == 0 || double.IsNaN(v) || double.IsInfinity(v))
            return v.ToString(CultureInfo.InvariantCulture);
        (double scale, string prefix)[] prefixes =
            [(1e9, "G"), (1e6, "M"), (1e3, "k"), (1, ""), (1e-3, "m"), (1e-6, "u"), (1e-9, "n"), (1e-12, "p")];
        double abs = Math.Abs(v);
        foreach (var (scale, prefix) in prefixes)
        {
            if (abs >= scale * 0.9995 || scale == 1e-12)
            {
                double scaled = v / scale;
                return Math.Round(scaled, 3 - (int)Math.Floor(Math.Log10(Math.Abs(scaled))) - 1)
                    .ToString("0.###", CultureInfo.InvariantCulture) + prefix;
            }
        }
        return v.ToString(CultureInfo.InvariantCulture);
    }

    private sealed class Parser(string text, IReadOnlyDictionary<string, double> parameters)
    {
        private int _pos;

        public double ParseAll()
        {
            double v = Sum();
            Skip();
            if (_pos != text.Length)
                throw new FormatException($"Unexpected '{text[_pos]}' in block expression '{text}'.");
            return v;
        }

        private double Sum()
        {
            double v = Product();
            while (Peek() is '+' or '-')
                v = text[_pos++] == '+' ? v + Product() : v - Product();
            return v;
        }

        private double Product()
        {
            double v = Unary();
            while (Peek() is '*' or '/')
                v = text[_pos++] == '*' ? v * Unary() : v / Unary();
            return v;
        }

        private double Unary()
        {
            if (Peek() == '-') { _pos++; return -Unary(); }
            if (Peek() == '(')
            {
                _pos++;
                double v = Sum();
                if (Peek() != ')')
                    throw new FormatException($"Missing ')' in block expression '{text}'.");
                _pos++;
                return v;
            }
            int start = _pos;
            if (_pos < text.Length && (char.IsAsciiDigit(text[_pos]) || text[_pos] == '.'))
            {
                while (_pos < text.Length && (char.IsAsciiDigit(text[_pos]) || text[_pos] == '.'
                    || text[_pos] is 'e' or 'E'
                    || (text[_pos] is '+' or '-' && text[_pos - 1] is 'e' or 'E')))
                    _pos++;
                return double.Parse(text.AsSpan(start, _pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            while (_pos < text.Length && (char.IsAsciiLetterOrDigit(text[_pos]) || text[_pos] == '_'))
                _pos++;
            string name = text[start.._pos];
            if (name.Length == 0)
                throw new FormatException($"Expected a number or parameter in block expression '{text}'.");
            return parameters.TryGetValue(name, out double value)
                ? value
                : throw new FormatException($"Unknown parameter '{name}' in block expression '{text}'.");
        }

        private char Peek()
        {
            Skip();
            return _pos < text.Length ? text[_pos] : '\0';
        }

        private void Skip()
        {
            while (_pos < text.Length && char.IsWhiteSpace(text[_pos]))
                _pos++;
        }
    }
}
