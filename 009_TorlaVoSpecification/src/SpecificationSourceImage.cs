using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>
/// One physical page of a captured PDF rendered to PNG: the source hash, page and page count, the
/// pixel size (at most 2000 by 2000), the renderer used, and the hash of the PNG bytes.
/// </summary>
public sealed record SpecificationSourceImage(
    string SourceHash,
    int Page,
    int PageCount,
    int Width,
    int Height,
    string Renderer,
    string ImageHash,
    byte[] Png)
{
    /// <summary>Checks the image and that it shows the page a text read of the same source returned.</summary>
    public void ValidatePage(SpecificationDocumentPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        Validate();
        if (SourceHash != page.Source?.Hash || Page != page.Page || PageCount != page.PageCount)
            throw new InvalidDataException("The page image shows another page than the text read.");
    }

    /// <summary>Checks the page lies within the document, the size within the render bound, and the hash against the bytes.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(SourceHash) || PageCount is < 1 or > 10_000 || Page < 1 || Page > PageCount ||
            Width is < 1 or > 2000 || Height is < 1 or > 2000 || string.IsNullOrWhiteSpace(Renderer) ||
            Png is not { Length: > 0 } || ArtifactHash.Compute(Png).ToString() != ImageHash)
            throw new InvalidDataException("The retained source image is invalid.");
    }
}
