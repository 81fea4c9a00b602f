using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>
/// A captured catalogue research report ("catalogue-research.json"): the specification package it
/// was made for and the sources it read, each with its readable text.
/// </summary>
public sealed record SpecificationCatalogResearch(
    string Schema,
    string PackageId,
    IReadOnlyList<SpecificationCatalogResearchSource> Sources)
{
    public const string CurrentSchema = "torlavo.specification.catalogue-research.v1";

    /// <summary>Unknown properties and missing constructor parameters make reading fail.</summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 16
    };

    /// <summary>
    /// Reads a report, requiring the current schema, complete sources with distinct ids, and text
    /// whose bytes hash to each source's recorded content hash.
    /// </summary>
    public static SpecificationCatalogResearch Read(byte[] bytes)
    {
        var record = JsonSerializer.Deserialize<SpecificationCatalogResearch>(bytes, Options)
            ?? throw new InvalidDataException("The research report is empty.");
        if (record.Schema != CurrentSchema || string.IsNullOrWhiteSpace(record.PackageId) || record.Sources is null ||
            record.Sources.Any(source => source is null || string.IsNullOrWhiteSpace(source.Id) || string.IsNullOrWhiteSpace(source.Title) ||
                string.IsNullOrWhiteSpace(source.FileName) || source.Locator is null || source.Content is null || source.Content.Length == 0))
            throw new InvalidDataException("The research report is incomplete or unsupported.");
        if (record.Sources.Select(source => source.Id).Distinct(StringComparer.Ordinal).Count() != record.Sources.Count)
            throw new InvalidDataException("The research report repeats a source.");
        if (record.Sources.Any(source => ArtifactHash.Compute(source.Content).ToString() != source.ContentHash))
            throw new InvalidDataException("A research source's text differs from its recorded identity.");
        return record;
    }
}

/// <summary>
/// One source a research report read: its id, title, file name and locator, the catalogue document
/// number and revision, the hash of the original PDF it was extracted from, and its text.
/// </summary>
public sealed record SpecificationCatalogResearchSource(
    string Id,
    string Title,
    string FileName,
    string Locator,
    string? DocumentNumber,
    string? Revision,
    string? OriginalPdfHash,
    string ContentHash,
    byte[] Content);
