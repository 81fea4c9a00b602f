namespace TorlaVo.Specification;

/// <summary>
/// What the circuit assistant asked to look up: a document search, find, page or section listing
/// of a captured source (by hash and page), or a named symbol or footprint of a library. A reply
/// names only the fields its kind uses (the circuit response schema), so the others default to null.
/// </summary>
public sealed record SpecificationCircuitLookup(
    string Kind,
    string? Query = null,
    string? Library = null,
    string? Name = null,
    string? SourceHash = null,
    int? Page = null);

/// <summary>One lookup and the JSON content returned for it.</summary>
public sealed record SpecificationCircuitFact(SpecificationCircuitLookup Lookup, string Content);
