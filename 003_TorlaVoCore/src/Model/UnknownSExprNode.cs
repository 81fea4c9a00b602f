namespace TorlaVo.Core.Model;

/// <summary>
/// A token the model does not interpret, kept as its exact source text so the serializer can
/// write it back unchanged.
/// </summary>
public sealed class UnknownSExprNode
{
    public string RawText { get; }

    public UnknownSExprNode(string rawText)
    {
        RawText = rawText;
    }

    public override string ToString() => RawText;
}
