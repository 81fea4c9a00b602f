/*
 * Turns s-expression text into a node tree in one left-to-right pass, using a stack of open lists.
 * The strict Parse runs the lenient overload and throws on the first recorded repair. The lenient
 * overload returns the root together with the repairs it made. Repairs are recorded in scan order,
 * and lists still open at the end are reported last.
 */
using System.Text;

namespace TorlaVo.Core.IO;

/// <summary>
/// Reads KiCad s-expression text into an <see cref="SExprNode"/> tree.
/// </summary>
public static class SExprParser
{
    /// <summary>Parses the first top-level list; malformed text throws <see cref="ParseException"/>.</summary>
    public static SExprNode Parse(string text)
    {
        var root = Parse(text, out var recoveries);
        if (recoveries.Count > 0)
            throw new ParseException(recoveries[0].Message, recoveries[0].Line);
        return root;
    }

    /// <summary>
    /// Parses the first top-level list, repairing what it can: lists left open at the end are
    /// closed, stray closing parentheses are skipped and an unterminated string ends at the end of
    /// text. Each repair is reported in <paramref name="recoveries"/>.
    /// </summary>
    public static SExprNode Parse(string text, out IReadOnlyList<SExprRecovery> recoveries)
    {
        var found = new List<SExprRecovery>();
        recoveries = found;
        // The top of the stack is the innermost open list, and each new node is attached to it.
        var stack = new Stack<SExprNode>();
        SExprNode? root = null;
        int line = 1;
        int i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            // Lines advance only on '\n', so "\r\n" counts as one line break.
            if (c == '\n') { line++; i++; continue; }
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '(')
            {
                var list = new SExprNode { Line = line, StartOffset = i };
                // A top-level list that appears after the root is still pushed and scanned, but it
                // is attached nowhere and is dropped.
                if (stack.Count > 0) stack.Peek().Children.Add(list);
                else if (root is null) root = list;
                stack.Push(list);
                i++;
                continue;
            }
            if (c == ')')
            {
                if (stack.Count == 0)
                    found.Add(new SExprRecovery(line, "Unexpected ')' skipped."));
                else
                    stack.Pop().EndOffset = i + 1;
                i++;
                continue;
            }
            int start = i;
            int startLine = line;
            string value;
            bool quoted = c == '"';
            if (quoted)
            {
                var sb = new StringBuilder();
                i++;
                bool closed = false;
                while (i < text.Length)
                {
                    var q = text[i];
                    if (q == '"') { closed = true; i++; break; }
                    // "\n", "\t" and "\r" are mapped to control characters, and any other escaped
                    // character is kept literally: "\"" gives a quote and "\\" gives a backslash.
                    // A backslash as the last character is appended as is.
                    if (q == '\\' && i + 1 < text.Length)
                    {
                        var e = text[i + 1];
                        sb.Append(e switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => e });
                        i += 2;
                        continue;
                    }
                    if (q == '\n') line++;
                    sb.Append(q);
                    i++;
                }
                if (!closed)
                    found.Add(new SExprRecovery(startLine, "Unterminated string closed at end of text."));
                value = sb.ToString();
            }
            else
            {
                // A bare atom ends at whitespace or a parenthesis, so a"b reads as one atom.
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '(' && text[i] != ')')
                    i++;
                value = text[start..i];
            }
            // For a quoted atom, the offsets span the quotes while Value holds the unescaped text.
            var atom = new SExprNode { Value = value, IsQuoted = quoted, Line = startLine, StartOffset = start, EndOffset = i };
            if (stack.Count > 0) stack.Peek().Children.Add(atom);
            else if (root is null) root = atom;
        }
        // Unclosed lists take the end of the text as their EndOffset, and the innermost list is
        // reported first.
        while (stack.Count > 0)
        {
            var open = stack.Pop();
            open.EndOffset = text.Length;
            found.Add(new SExprRecovery(open.Line, $"Missing ')' for '{open.Keyword}' added at end of text."));
        }
        // Empty or whitespace-only text throws from either overload.
        return root ?? throw new ParseException("No s-expression found.", line);
    }
}
