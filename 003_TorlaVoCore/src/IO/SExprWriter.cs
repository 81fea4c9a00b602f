using System.Text;

namespace TorlaVo.Core.IO;

/// <summary>
/// Writes s-expression nodes and atoms back to KiCad text.
/// </summary>
public static class SExprWriter
{
    /// <summary>The node's exact text in the source it was parsed from.</summary>
    public static string ToRawText(SExprNode node, string sourceText) =>
        sourceText.Substring(node.StartOffset, node.EndOffset - node.StartOffset);

    /// <summary>The node as one line of s-expression text.</summary>
    public static string Write(SExprNode node)
    {
        var sb = new StringBuilder();
        Append(sb, node);
        return sb.ToString();
    }

    static void Append(StringBuilder sb, SExprNode node)
    {
        if (!node.IsList)
        {
            sb.Append(node.IsQuoted ? Quote(node.Value!) : node.Value);
            return;
        }
        sb.Append('(');
        for (int i = 0; i < node.Children.Count; i++)
        {
            if (i > 0) sb.Append(' ');
            Append(sb, node.Children[i]);
        }
        sb.Append(')');
    }

    /// <summary>The keyword of a list written as text: the atom after its opening parenthesis.</summary>
    internal static string KeywordOf(string raw)
    {
        var start = raw.IndexOf('(') + 1;
        var end = start;
        while (end < raw.Length && !char.IsWhiteSpace(raw[end]) && raw[end] != ')') end++;
        return raw[start..end];
    }

    /// <summary>A KiCad quoted string with backslash, quote and newline escaped.</summary>
    public static string Quote(string value)
    {
        var sb = new StringBuilder(value.Length + 2).Append('"');
        foreach (var c in value)
        {
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case '"': sb.Append("\\\""); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.Append('"').ToString();
    }
}
