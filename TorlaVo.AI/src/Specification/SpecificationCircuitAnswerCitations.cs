using System.Text;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>
/// Presents the numbered answer evidence in citable fragments: each item keeps its kind, hashes,
/// source and page, and its text is cut into contiguous slices the claim review can quote.
/// </summary>
internal static class SpecificationCircuitAnswerCitations
{
    internal const int MaximumFragment = 1500;

    /// <summary>
    /// textHash and textLength bind the fragments to the item's whole text; a slice never ends
    /// between the halves of a surrogate pair or between \r and \n.
    /// </summary>
    internal static EvidenceFragments FragmentEvidence(SpecificationCircuitNarrativeReview.EvidenceItem item)
    {
        var fragments = new List<Fragment>();
        for (var start = 0; start < item.Text.Length;)
        {
            var end = Math.Min(item.Text.Length, start + MaximumFragment);
            if (end < item.Text.Length && (char.IsHighSurrogate(item.Text[end - 1]) && char.IsLowSurrogate(item.Text[end])
                    || item.Text[end - 1] == '\r' && item.Text[end] == '\n'))
                end--;
            fragments.Add(new(start, item.Text[start..end]));
            start = end;
        }
        return new(item.Index, item.Kind, item.Hash, ArtifactHash.Compute(Encoding.UTF8.GetBytes(item.Text)).ToString(),
            item.Text.Length, item.ImageHash, item.Source, item.Page, fragments);
    }

    internal sealed record Fragment(int Start, string Text);

    internal sealed record EvidenceFragments(
        int Index, string Kind, string Hash, string TextHash, int TextLength, string? ImageHash,
        SpecificationDocumentSource? Source, int? Page, IReadOnlyList<Fragment> Fragments);
}
