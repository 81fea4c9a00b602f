namespace TorlaVo.KiCad.Core;

/// <summary>
/// A parsed S-expression of a public library file (a symbol library or a footprint), read with the
/// same bounded parser as governed packages. ToString gives the node's source text.
/// </summary>
public sealed class LibrarySExpr
{
    private readonly LibraryCadNode _node;

    private LibrarySExpr(LibraryCadNode node) => _node = node;

    public string Keyword => _node.Keyword;
    public string Raw => _node.Raw;
    public IReadOnlyList<LibrarySExpr> Children => _node.Children.Select(static child => new LibrarySExpr(child)).ToArray();

    /// <summary>
    /// The root must be a list; its keyword is whatever the file starts with.
    /// </summary>
    public static LibrarySExpr Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var start = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (!start.StartsWith('(')) throw LibraryCadSyntax.Invalid();
        var keyword = new string(start.Skip(1).SkipWhile(char.IsWhiteSpace).TakeWhile(static c => !char.IsWhiteSpace(c) && c is not '(' and not ')' and not '"').ToArray());
        return new(LibraryCadSyntax.Parse(text, keyword));
    }

    /// <summary>
    /// The value of the atom at index, or empty when there is none or it is a list.
    /// </summary>
    public string Atom(int index) => _node.Atom(index) ?? "";
    public IEnumerable<LibrarySExpr> Named(string keyword) => _node.Named(keyword).Select(static child => new LibrarySExpr(child));
    public LibrarySExpr? Child(string keyword) => _node.Child(keyword) is { } child ? new(child) : null;

    /// <summary>
    /// A copy whose atom at index is replaced by value, written as a quoted string.
    /// </summary>
    public LibrarySExpr ReplaceAtom(int index, string value)
    {
        var atom = _node.Children.ElementAtOrDefault(index);
        if (atom is null || atom.IsList) throw LibraryCadSyntax.Invalid();
        var text = _node.Source[_node.Start..atom.Start] + LibraryCadSyntax.Quote(value) + _node.Source[atom.End.._node.End];
        return new(LibraryCadSyntax.Parse(text, Keyword));
    }

    public static string Quote(string value) => LibraryCadSyntax.Quote(value);
    public override string ToString() => Raw;
}
