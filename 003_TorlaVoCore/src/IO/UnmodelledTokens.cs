namespace TorlaVo.Core.IO;

/// <summary>
/// Carries the tokens an item's model does not hold from its source text into the text written
/// for it after an edit, so that an edited item loses nothing it was read with.
/// </summary>
internal static class UnmodelledTokens
{
    /// <summary>
    /// <paramref name="generated"/> with every list child of <paramref name="raw"/> whose keyword is
    /// not in <paramref name="modelled"/> added before its closing parenthesis, in source order.
    /// </summary>
    public static string Merge(string generated, string? raw, IReadOnlySet<string> modelled)
    {
        if (raw is null) return generated;
        var source = SExprParser.Parse(raw, out _);
        var kept = source.Children.Skip(1)
            .Where(c => c.IsList ? !modelled.Contains(c.Keyword ?? "") : false)
            .Select(c => SExprWriter.ToRawText(c, raw).Trim())
            .ToList();
        if (kept.Count == 0) return generated;
        var close = generated.LastIndexOf(')');
        return generated[..close].TrimEnd() + " " + string.Join(" ", kept) + generated[close..];
    }
}
