/*
 * Expands a bus name expression into its ordered list of member nets. Parse passes one
 * ExpansionState by reference into Expand, so the work counter and the set of aliases being
 * expanded are shared across the whole recursion. Expand reads a prefix with ReadName, then yields
 * a single net, a numeric vector range, or a brace group whose tokens (split by Tokens) are
 * expanded recursively, with alias names replaced by their definitions. IsBus decides whether an
 * alias definition is itself a bus or a plain name kept as written.
 */
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorlaVo.Specification {
static class SpecificationCadBusNames {
  internal const int MaximumMembers = 1024;
  /// <summary>
  /// Returns true at the first unquoted, unescaped '[' with '..' anywhere after it, or at an
  /// unquoted '{' that is not preceded by $, ^, _ or ~ and is not an escaped entity such as
  /// {slash}. So "A[3]" is not a bus, but "A[0..3]" and "{X Y}" are.
  /// </summary>
  internal static bool IsBus(string name) {
    var quoted = false;
    var escaped = false;
    for (var c = 0; c < name.Length; c++) {
      if (escaped) escaped = false;
      else if (name[c] == '\\') escaped = true;
      else if (name[c] == '"') quoted = !quoted;
      else if (!quoted && (name[c] == '[' && name[c..].Contains("..", StringComparison.Ordinal) || name[c] == '{' && (c == 0 || name[c - 1] is not ('$' or '^' or '_' or '~')) && !IsEscapedEntity(name, c))) return true;
    }
    return false;
  }
  /// <summary>
  /// Only the text up to the first '}' after the brace is checked, and a '{' with no closing brace
  /// is never an entity.
  /// </summary>
  static bool IsEscapedEntity(string name, int offset) {
    var end = name.IndexOf('}', offset);
    return end >= 0 && name[(offset + 1)..end] is "dblquote" or "quote" or "slash" or "comma" or "colon" or "space" or "brace" or "lt" or "gt" or "backslash" or "bar" or "tab" or "dollar" or "return";
  }
  internal sealed record Member(string Name, string Key);
  internal sealed record Definition(bool Vector, IReadOnlyList<Member> Members);
  internal static Definition Parse(string text, IReadOnlyDictionary<string, string[]> aliases) {
    var state = new ExpansionState { work = 0, aliases = aliases, active = new HashSet<string>(StringComparer.Ordinal) };
    var definition = Expand(text, 0, false, ref state);
    if (definition.Members.Count == 0 || definition.Members.Select(member => member.Name).Distinct(StringComparer.Ordinal).Count() != definition.Members.Count) throw new InvalidDataException("Bus members must be nonempty and distinct.");
    return definition;
  }
  /// <summary>
  /// Stops with offset on the first unquoted '[' or '{', or at the end. Quote marks are dropped,
  /// and a backslash keeps the next character literally, so "\[" yields '['. Unquoted whitespace,
  /// ']' or '}', a trailing backslash or an unclosed quote all throw.
  /// </summary>
  static string ReadName(string text, ref int offset) {
    var result = new StringBuilder();
    var quoted = false;
    while (offset < text.Length) {
      var c = text[offset];
      if (c == '\\') { offset = offset + 1 < text.Length ? offset + 1 : throw Invalid(); result.Append(text[offset++]); continue; }
      if (c == '"') { quoted = !quoted; offset++; continue; }
      if (!quoted && (c == '[' || c == '{')) break;
      if (!quoted && (char.IsWhiteSpace(c) || c is ']' or '}')) throw Invalid();
      result.Append(c);
      offset++;
    }
    if (quoted) throw Invalid();
    return result.ToString();
  }
  /// <summary>
  /// Splits on whitespace and commas only at brace depth zero and outside quotes. Quotes and
  /// backslashes stay in the token text for ReadName to interpret later, so "A, B{C D}" yields "A"
  /// and "B{C D}". Repeated separators produce no empty tokens.
  /// </summary>
  static IEnumerable<string> Tokens(string body) {
    var start = 0;
    var braces = 0;
    var quoted = false;
    var escaped = false;
    for (var i = 0; i <= body.Length; i++) {
      if (escaped) { if (i == body.Length) throw Invalid(); escaped = false; }
      else if (i < body.Length && body[i] == '\\') escaped = true;
      else if (i < body.Length && body[i] == '"') quoted = !quoted;
      else {
        if (!quoted && i < body.Length && body[i] == '{') braces++;
        if (!quoted && i < body.Length && body[i] == '}') { braces--; if (braces < 0) throw Invalid(); }
        if (i == body.Length || (!quoted && braces == 0 && (char.IsWhiteSpace(body[i]) || body[i] == ','))) {
          if (i > start) yield return body[start..i];
          start = i + 1;
        }
      }
    }
    if (quoted || braces != 0) throw Invalid();
  }
  static InvalidDataException Invalid() => new("Bus names require a valid vector range or group of named members.");
  static Definition Expand(string expression, int depth, bool aliasMember, ref ExpansionState state) {
    // Because work lives in the shared state, the 4096 limit counts every Expand call in one
    // Parse, not just the calls in this branch.
    if ((depth > 16 || ++state.work > 4096) || expression.Length > 2000) throw new InvalidDataException("Bus expansion exceeds the supported nesting or member budget.");
    if (expression.Contains("${", StringComparison.Ordinal) || expression.Contains("_{", StringComparison.Ordinal) || expression.Contains("^{", StringComparison.Ordinal) || expression.Contains("~{", StringComparison.Ordinal)) throw new InvalidDataException("Resolve variable or formatted bus names before tracing their members.");
    // An alias definition that is not a bus is kept verbatim, with no unquoting and no space
    // escaping.
    if (aliasMember && !IsBus(expression)) return new(false, new[] { new Member(expression, expression) });
    var offset = 0;
    var prefix = ReadName(expression, ref offset);
    // A plain name has its spaces escaped, so a quoted "A B" becomes A\ B.
    if (offset == expression.Length) { var name = prefix.Replace(" ", "\\ ", StringComparison.Ordinal); return new(false, new[] { new Member(name, name) }); }
    if (expression[offset] == '[') {
      var end = expression.IndexOf(']', offset);
      if (prefix.Length == 0 || end < 0) throw Invalid();
      var suffix = expression[(end + 1)..];
      if (suffix.Any(character => character is not ('+' or '-' or 'N' or 'P'))) throw Invalid();
      var parts = expression[(offset + 1)..end].Split("..");
      // Both bounds must be unsigned decimal digits and must differ, and the span check allows at
      // most 1024 members.
      if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var first) || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var last) || first == last || Math.Abs((long)last - first) >= MaximumMembers) throw Invalid();
      // Members always run upward: D[3..0] and D[0..3] both give D0, D1, D2 and D3, keyed by
      // position "0" to "3". Any +, -, N or P suffix is appended to each member.
      var start = Math.Min(first, last);
      var count = Math.Abs(last - first) + 1;
      return new(true, Enumerable.Range(start, count).Select((index, ordinal) => new Member(prefix + index.ToString(CultureInfo.InvariantCulture) + suffix, ordinal.ToString(CultureInfo.InvariantCulture))).ToArray());
    }
    if (expression[offset] != '{' || !expression.EndsWith('}')) throw Invalid();
    var key = expression[(offset + 1)..^1];
    var members = new List<Member>();
    foreach (var token in Tokens(key)) {
      var inner = 0;
      var alias = ReadName(token, ref inner);
      if (inner < token.Length && token[inner] == '{') throw new InvalidDataException("Nested group members are not valid KiCad bus declarations; use an alias or vector member.");
      IEnumerable<string> expansions = new[] { token };
      // A token is replaced only when it matches an alias name in full. active holds the aliases
      // on the current expansion path, so an alias that reaches itself throws. The same alias in
      // two sibling tokens is allowed, because it is removed once its expansion is done.
      var add = inner == token.Length && state.aliases.ContainsKey(alias);
      if (add) { if (!state.active.Add(alias)) throw new InvalidDataException("Recursive bus alias definitions cannot be traced."); expansions = state.aliases[alias]; }
      foreach (var expansion in expansions) {
        var bus = Expand(expansion, depth + 1, add, ref state);
        foreach (var member in bus.Members) {
          // Vector members are keyed by their source text and position, and other members by their
          // name before this group's prefix is added. For "USB{DP DM}" the names are USB.DP and
          // USB.DM, and the keys are net:DP and net:DM.
          var key2 = bus.Vector ? "vector:" + expansion + ":" + member.Key : "net:" + member.Name;
          members.Add(new((prefix.Length == 0 ? "" : prefix + ".") + member.Name, key2));
          if (members.Count > MaximumMembers) throw new InvalidDataException("Bus expansion exceeds the supported member budget.");
        }
      }
      if (add) state.active.Remove(alias);
    }
    return new(false, members);
  }
  struct ExpansionState {
    public int work;
    public IReadOnlyDictionary<string, string[]> aliases;
    public HashSet<string> active;
  }
}
}
