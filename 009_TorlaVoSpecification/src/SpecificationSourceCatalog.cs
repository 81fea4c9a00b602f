using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>A search of the read-only source catalogue: the words to find, where to continue and how many results a page holds.</summary>
public sealed record SpecificationSourceCatalogQuery(string Text, string? Cursor, int Limit)
{
    public void Validate()
    {
        SpecificationIntake.RequireText(Text, 200, nameof(Text));
        if (Limit is < 1 or > 50 || Cursor?.Length > 200)
            throw new ArgumentException("Search one page of 1 to 50 catalogue sources.");
    }
}

/// <summary>One catalogue source found by a search: its id, title, summary and the formats it can be read in.</summary>
public sealed record SpecificationSourceCatalogItem(string Id, string Title, string Summary, IReadOnlyList<string> Formats);

/// <summary>One page of catalogue search results, with the cursor of the next page when there is one.</summary>
public sealed record SpecificationSourceCatalogPage(string Query, IReadOnlyList<SpecificationSourceCatalogItem> Items, string? NextCursor)
{
    /// <summary>The page answers the query asked, within its limit, with distinct identified sources readable as pdf or markdown.</summary>
    public void Validate(SpecificationSourceCatalogQuery query)
    {
        if (Query != query.Text || Items is null || Items.Count > query.Limit ||
            Items.Any(item => item is null || string.IsNullOrWhiteSpace(item.Id) || string.IsNullOrWhiteSpace(item.Title) ||
                item.Formats is not { Count: > 0 } || item.Formats.Any(format => format is not ("pdf" or "markdown"))) ||
            Items.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() != Items.Count || NextCursor?.Length > 200)
            throw new InvalidDataException("The catalogue returned an invalid search page.");
    }
}

/// <summary>A request to read one catalogue source as "pdf" or "markdown".</summary>
public sealed record SpecificationSourceCatalogRead(string Id, string Format)
{
    public void Validate()
    {
        SpecificationIntake.RequireText(Id, 200, nameof(Id));
        if (Format is not ("pdf" or "markdown"))
            throw new ArgumentException("Read a catalogue source as pdf or markdown.", nameof(Format));
    }
}

/// <summary>
/// One catalogue source as read: its id, title and file name, the exact bytes with their hash, and
/// the caption that binds them to the catalogue entry.
/// </summary>
public sealed record SpecificationCatalogSource(string Id, string Title, string FileName, string MediaType, byte[] Content, ArtifactHash ContentHash, string Caption)
{
    /// <summary>A plain file name, non-empty content matching its hash, and a caption.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(Title) || string.IsNullOrWhiteSpace(FileName) ||
            FileName.Length > 255 || FileName != Path.GetFileName(FileName) || FileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            string.IsNullOrWhiteSpace(MediaType) || Content is not { Length: > 0 } || ArtifactHash.Compute(Content) != ContentHash ||
            string.IsNullOrWhiteSpace(Caption))
            throw new InvalidDataException("The catalogue returned an invalid source.");
    }
}
