namespace TorlaVo.Specification;

/// <summary>
/// What the circuit assistant asked to look up: a document search, find, page or section listing
/// of a captured source (by hash and page), or a named symbol or footprint of a library.
/// </summary>
public sealed record SpecificationCircuitLookup(
    string Kind,
    string? Query,
    string? Library,
    string? Name,
    string? SourceHash,
    int? Page);

/// <summary>One lookup and the JSON content returned for it.</summary>
public sealed record SpecificationCircuitFact(SpecificationCircuitLookup Lookup, string Content);
