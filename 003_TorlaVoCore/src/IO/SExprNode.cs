namespace TorlaVo.Core.IO;

/// <summary>
/// One node of a KiCad s-expression: either an atom (<see cref="Value"/> set) or a list of
/// children whose first atom is the <see cref="Keyword"/>. Offsets locate the node's text in the
/// source it was parsed from, so that unknown tokens can be written back verbatim.
/// </summary>
public sealed class SExprNode
{
    public string? Value { get; init; }
    public bool IsQuoted { get; init; }
    public List<SExprNode> Children { get; } = [];
    /// <summary>1-based line of the node's first character.</summary>
    public int Line { get; init; }
    public int StartOffset { get; init; }
    public int EndOffset { get; internal set; }

    public bool IsList => Value is null;

    /// <summary>The first atom of a list ("footprint" in <c>(footprint ...)</c>), else null.</summary>
    public string? Keyword => IsList && Children.Count > 0 ? Children[0].Value : null;

    /// <summary>The first child list with the given keyword, or null.</summary>
    public SExprNode? FindChild(string keyword) => Children.FirstOrDefault(c => c.Keyword == keyword);

    /// <summary>Every child list with the given keyword, in file order.</summary>
    public IEnumerable<SExprNode> FindChildren(string keyword) => Children.Where(c => c.Keyword == keyword);

    /// <summary>The atom text of child <paramref name="index"/>, or null when absent or a list.</summary>
    public string? GetChildValue(int index) => index < Children.Count ? Children[index].Value : null;

    public override string ToString() => SExprWriter.Write(this);
}
