/*
 * Holds one parsed S-expression node with offsets into its source text, plus lookups for its
 * leading keyword, positional atoms, keyword-named child lists and all nested nodes.
 */
namespace TorlaVo.KiCad.Core;

/// <summary>One raw S-expression node from a KiCad library file.</summary>
internal sealed record LibraryCadNode(
    string Source, int Start, int End, string? Value, bool IsQuoted, IReadOnlyList<LibraryCadNode> Children)
{
    internal string Raw => Source[Start..End];
    internal bool IsList => Value == null;
    /// <summary>
    /// Empty for atoms, empty lists, or a list whose first child is itself a list.
    /// </summary>
    internal string Keyword => IsList ? Children.FirstOrDefault()?.Value ?? "" : "";
    internal string? Atom(int index) => Children.ElementAtOrDefault(index)?.Value;
    internal IEnumerable<LibraryCadNode> Named(string keyword)
        => Children.Where(c => c.IsList && c.Keyword == keyword);
    internal LibraryCadNode? Child(string keyword) => Named(keyword).FirstOrDefault();
    /// <summary>
    /// Depth-first pre-order, excluding this node itself.
    /// </summary>
    internal IEnumerable<LibraryCadNode> Descendants()
        => Children.SelectMany(c => new[] { c }.Concat(c.Descendants()));
}
