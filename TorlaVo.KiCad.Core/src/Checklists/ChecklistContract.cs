/*
 * Gathers the fixed lowercase strings that checklist code uses to name a scope, a runner, a check
 * kind, a check outcome and a resolution decision. They are string constants grouped in static
 * classes rather than enums, so each value can be compared or stored as plain text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core.Checklists;

public static class ChecklistScopes
{
    public const string Global = "global";
    public const string Organization = "organization";
    public const string User = "user";
    public const string Project = "project";
}

/// <summary>
/// The "kicad." prefix marks native KiCad checks. The "torlavo." prefix marks the assistant's own
/// runners.
/// </summary>
public static class ChecklistRunnerIds
{
    public const string NativeErc = "kicad.native_erc";
    public const string NativeDrc = "kicad.native_drc";
    public const string SchematicPcbConsistency = "torlavo.schematic_pcb_consistency";
    public const string FabricationConstraints = "torlavo.fabrication_constraints";
    public const string AssemblyMetadata = "torlavo.assembly_metadata";
    public const string ReleaseEvidence = "torlavo.release_evidence";
}

public static class CheckKinds
{
    public const string Static = "static";
    public const string Ai = "ai";
}

/// <summary>
/// There are six outcomes, so code that reads an outcome cannot assume that anything other than
/// failed means passed: needs_information, error, not_run and cancelled are each separate results.
/// </summary>
public static class CheckOutcomes
{
    public const string Passed = "passed";
    public const string Failed = "failed";
    public const string NeedsInformation = "needs_information";
    public const string Error = "error";
    public const string NotRun = "not_run";
    public const string Cancelled = "cancelled";
}

public static class ChecklistResolutionDecisions
{
    public const string Review = "review";
    public const string DesignChange = "design_change";
    public const string SymbolCorrection = "symbol_correction";
    public const string DocumentedException = "documented_exception";
}
