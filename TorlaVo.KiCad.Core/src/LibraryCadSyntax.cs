/*
 * Parses KiCad-style S-expression text into a tree of LibraryCadNode values and rejects any input
 * that breaks its limits or grammar with one shared PluginException. Parse holds nested local
 * functions that share the position and tokens counters. The root must be a list whose keyword
 * equals expectedRoot, with only whitespace or comments after it. Decode and Quote convert bytes
 * to text and strings to quoted atoms.
 */
using System.Text;

namespace TorlaVo.KiCad.Core;

internal static class LibraryCadSyntax
{
    internal const int MaximumBytes = 64 * 1024 * 1024;
    internal const int MaximumDepth = 64;
    internal const int MaximumTokens = 1_000_000;
    internal static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// The size limit counts UTF-8 bytes, not chars; an unpaired surrogate makes GetByteCount
    /// throw, and that is reported as Invalid too.
    /// </summary>
    internal static LibraryCadNode Parse(string text, string expectedRoot)
    { ArgumentNullException.ThrowIfNull(text); try { if (StrictUtf8.GetByteCount(text) > MaximumBytes) throw Invalid(); } catch (EncoderFallbackException) { throw Invalid(); } int position = 0, tokens = 0; LibraryCadNode root = ParseNode(0); SkipTrivia(); if (position != text.Length || !root.IsList || root.Keyword != expectedRoot) throw Invalid(); return root;
        void SkipTrivia()
        {
            while (position < text.Length)
            {
                // A byte-order mark is skipped like whitespace at any position, and '#' skips to
                // the end of the line.
                if (char.IsWhiteSpace(text[position]) || text[position] == '\uFEFF') position++;
                else if (text[position] == '#') while (position < text.Length && text[position] != '\n') position++;
                else break;
            }
        }
        LibraryCadNode ParseNode(int depth)
        {
            // Every node counts as one token, lists included, so "(a b)" uses three.
            SkipTrivia(); if (depth > MaximumDepth || position >= text.Length || ++tokens > MaximumTokens) throw Invalid(); int start = position;
            if (text[position] == '(')
            {
                position++; List<LibraryCadNode> children = new(); SkipTrivia();
                while (position < text.Length && text[position] != ')') { children.Add(ParseNode(depth + 1)); SkipTrivia(); }
                // children[0].Value is null only for a nested list, so the first child must be an
                // unquoted atom that acts as the keyword.
                if (position >= text.Length || children.Count == 0 || children[0].Value is null || children[0].IsQuoted) throw Invalid();
                position++; return new(text, start, position, null, false, children.AsReadOnly());
            }
            if (text[position] == '"')
            {
                position++; StringBuilder value = new();
                while (position < text.Length)
                {
                    char c = text[position++];
                    if (c == '"') return new(text, start, position, value.ToString(), true, Array.Empty<LibraryCadNode>());
                    // Unknown escapes are kept as written: "\x" appends the backslash now and the
                    // x on the next pass.
                    if (c == '\\' && position < text.Length)
                    {
                        char next = text[position]; char? translated = next switch { '"' => '"', '\\' => '\\', 'n' => '\n', 'r' => '\r', 't' => '\t', _ => null };
                        if (translated is not null) { value.Append(translated.Value); position++; continue; }
                    }
                    value.Append(c);
                }
                throw Invalid();
            }
            while (position < text.Length && !char.IsWhiteSpace(text[position]) && text[position] is not '(' and not ')' and not '"') position++;
            // A bare ')' where a node should start gives an empty atom, and an atom glued to a
            // closing bracket, as in "(a)b", is refused.
            if (position == start || start > 0 && text[start - 1] == ')') throw Invalid();
            return new(text, start, position, text[start..position], false, Array.Empty<LibraryCadNode>());
        }
    }
    internal static string Decode(byte[] bytes)
    { if (bytes.Length > MaximumBytes) throw Invalid(); try { return StrictUtf8.GetString(bytes); } catch (DecoderFallbackException) { throw Invalid(); } }
    /// <summary>
    /// Parse decodes these four escapes back to the original characters.
    /// </summary>
    internal static string Quote(string value) => "\"" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal).Replace("\n", "\\n", StringComparison.Ordinal).Replace("\r", "\\r", StringComparison.Ordinal) + "\"";
    internal static PluginException Invalid() => new("The verified component contains unsupported or malformed KiCad data.", null, "library_package_invalid");
}
