/*
 * Holds the fixed identifiers for an assembly-export fixture: schema, profile and producer ids
 * with their versions, two output roles (a BOM and a pick-and-place file) sharing one UTF-8 CSV
 * media type, and seven named check ids. Other code is expected to compare against these constants
 * rather than repeat the strings.
 */
using System;
using System.Collections.Generic;

namespace TorlaVo.AI.Ir.Production;

internal static class AssemblyExportFixtureV1
{
    internal const string SchemaId = "torlavo.ai.assembly-export-fixture";
    internal const int SchemaVersion = 1;
    internal const string ProfileId = "torlavo.assembly-export.fixture";
    internal const int ProfileVersion = 1;
    internal const string ProducerId = "torlavo.assembly-export-fixture-builder";
    internal const string ProducerVersion = "v1";
    internal const string BomRole = "bom";
    internal const string PickAndPlaceRole = "pick-and-place";
    internal const string CsvMediaType = "text/csv; charset=utf-8";
    internal const string SourceBoardReadBackCheck = "source-board-readback";
    internal const string ExportPolicyBindingCheck = "export-policy-binding";
    internal const string ExactFileClosureCheck = "exact-file-closure";
    internal const string BomCanonicalBytesCheck = "bom-canonical-bytes";
    internal const string BomComponentCensusCheck = "bom-component-census";
    internal const string PickAndPlaceCanonicalBytesCheck = "pnp-canonical-bytes";
    internal const string PickAndPlaceComponentCensusCheck = "pnp-component-census";
    /// <summary>
    /// Lists the seven check constants in declaration order behind a read-only wrapper, so callers
    /// cannot reorder or edit it; a new check constant must also be added here to appear.
    /// </summary>
    internal static readonly IReadOnlyList<string> CheckIds = Array.AsReadOnly(new[]
    {
        SourceBoardReadBackCheck,
        ExportPolicyBindingCheck,
        ExactFileClosureCheck,
        BomCanonicalBytesCheck,
        BomComponentCensusCheck,
        PickAndPlaceCanonicalBytesCheck,
        PickAndPlaceComponentCensusCheck
    });

    /// <summary>
    /// Uses exact, case-sensitive string equality against the two role constants, so null, "BOM" or
    /// any other string returns false.
    /// </summary>
    internal static bool IsKnownOutputRole(string role) => role == BomRole || role == PickAndPlaceRole;
}
