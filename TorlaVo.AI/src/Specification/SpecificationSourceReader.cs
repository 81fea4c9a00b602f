using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>
/// One requested read of a captured source page: the specification, the selected readable
/// document, the physical page, and whether the page image is wanted as well as its text.
/// </summary>
public sealed record SpecificationSourceReader(
    SpecificationSnapshot Snapshot,
    SpecificationReadableDocument Selected,
    int Page,
    bool IncludeImage)
{
    /// <summary>The validated page lookup both the text read and the render use.</summary>
    public SpecificationCircuitLookup PrepareRead()
    {
        ArgumentNullException.ThrowIfNull(Snapshot);
        ArgumentNullException.ThrowIfNull(Selected);
        var lookup = new SpecificationCircuitLookup("document-page", null, null, null, Selected.Document.Hash, Page);
        SpecificationDocumentExploration.ValidateLookup(lookup);
        return lookup;
    }
}

/// <summary>The text read of one page, its image when one was rendered, or why the image is missing.</summary>
public sealed record SpecificationSourcePageResult(
    SpecificationCircuitFact Fact,
    SpecificationSourceImage? Image,
    string? ImageIssue);
