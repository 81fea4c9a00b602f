/*
 * Records five pass/fail review checks for a library part with optional notes, and derives
 * completion from them.
 */
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

public sealed record LibraryReviewChecklist(
    bool SymbolPinsAndElectricalTypes,
    bool PackageAndPinMapping,
    bool FootprintGeometry,
    bool DatasheetAndProperties,
    bool AssetProvenanceAndLicense,
    string? Notes = null)
{
    /// <summary>
    /// Computed from the five flags, so it is left out of JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsComplete =>
        SymbolPinsAndElectricalTypes &&
        PackageAndPinMapping &&
        FootprintGeometry &&
        DatasheetAndProperties &&
        AssetProvenanceAndLicense;
}
