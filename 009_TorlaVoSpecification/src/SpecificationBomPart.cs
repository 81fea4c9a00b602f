namespace TorlaVo.Specification;

/// <summary>One BOM row read from CSV: a single reference with its value, footprint, part number, population state and source line.</summary>
public sealed record SpecificationBomPart(
    string Reference,
    string Value,
    string Footprint,
    string ManufacturerPartNumber,
    string Populate,
    int Line);
