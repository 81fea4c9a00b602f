namespace TorlaVo.Core.Model;

/// <summary>
/// A token the model does not interpret, kept as its exact source text so the serializer can
/// write it back unchanged.
/// </summary>
public sealed class UnknownSExprNode
{
    public string RawText { get; }
    /// <summary>Where in its parent's grammar the token stood, so it can be written back there.</summary>
    public SExprPhase Phase { get; set; }

    public UnknownSExprNode(string rawText)
    {
        RawText = rawText;
    }

    public override string ToString() => RawText;
}
