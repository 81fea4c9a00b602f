/*
 * Defines the serialized shape of a version 2 workflow package, plus the rules for moving a stage
 * between states and for qualifying beyond A0. JSON properties with no matching member are
 * captured in ExtensionData, so they survive a read and write. The transition policy returns a
 * bool, and EnsureAllowed turns a false result into an exception. Only stages recognised by
 * DesignWorkflowStages can change state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Design.Persistence;

/// <summary>
/// Additive v2 workflow package carrying stage snapshots, manifest, import findings, and legacy decision provenance.
/// </summary>
public sealed class WorkflowPackageV2
{
    public const string V2SchemaId = "torlavo.workflow-package";
    public const int V2SchemaVersion = 2;
    public string SchemaId { get; init; } = V2SchemaId;
    public int SchemaVersion { get; init; } = V2SchemaVersion;
    public string WorkflowId { get; init; } = string.Empty;
    public int Revision { get; init; }
    public IReadOnlyList<WorkflowStageSnapshot> Stages { get; init; } = Array.Empty<WorkflowStageSnapshot>();
    public IReadOnlyList<WorkflowManifestEntry> Manifest { get; init; } = Array.Empty<WorkflowManifestEntry>();
    public IReadOnlyList<WorkflowImportFinding> ImportFindings { get; init; } = Array.Empty<WorkflowImportFinding>();
    public IReadOnlyList<LegacyDecisionProvenance> LegacyDecisions { get; init; } = Array.Empty<LegacyDecisionProvenance>();
    [JsonExtensionData] public IDictionary<string, JsonElement> ExtensionData { get; init; } = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
}

public static class WorkflowStateTransitionPolicy
{
    public static bool CanTransition(string stage, WorkflowStageState from, WorkflowStageState to)
    {
        if (!TorlaVo.Core.Design.Traceability.DesignWorkflowStages.IsKnown(stage)) return false;
        // Staying in the same state is allowed for every known stage, including NotStarted to
        // NotStarted.
        if (from == to) return true;
        // Any started state may be invalidated except on production-release. For example, Approved
        // to Invalidated is allowed on any other known stage, while NotStarted to Invalidated is
        // not.
        if (to == WorkflowStageState.Invalidated) return stage != "production-release" && from != WorkflowStageState.NotStarted;
        if (to == WorkflowStageState.Failed) return from is WorkflowStageState.InProgress or WorkflowStageState.Proposed or WorkflowStageState.AwaitingApproval;
        // The remaining moves form a forward path NotStarted, InProgress, Proposed,
        // AwaitingApproval, Approved. VerificationFailed can return to AwaitingApproval, and
        // Invalidated or Failed restart at InProgress. Approved has no outgoing move besides
        // Invalidated.
        return (from, to) switch
        {
            (WorkflowStageState.NotStarted, WorkflowStageState.InProgress) => true,
            (WorkflowStageState.InProgress, WorkflowStageState.Proposed) => true,
            (WorkflowStageState.Proposed, WorkflowStageState.AwaitingApproval) => true,
            (WorkflowStageState.Proposed, WorkflowStageState.VerificationFailed) => true,
            (WorkflowStageState.AwaitingApproval, WorkflowStageState.Approved) => true,
            (WorkflowStageState.VerificationFailed, WorkflowStageState.AwaitingApproval) => true,
            (WorkflowStageState.Invalidated, WorkflowStageState.InProgress) => true,
            (WorkflowStageState.Failed, WorkflowStageState.InProgress) => true,
            _ => false,
        };
    }
    public static void EnsureAllowed(string stage, WorkflowStageState from, WorkflowStageState to)
    {
        if (!CanTransition(stage, from, to)) throw new InvalidOperationException($"Illegal workflow transition for '{stage}': {from} -> {to}.");
    }
}

public static class WorkflowQualificationGuard
{
    public static bool CanQualifyBeyondA0(IEnumerable<WorkflowVerifierCapability> verifiers)
    {
        ArgumentNullException.ThrowIfNull(verifiers);
        var all = verifiers.ToArray();
        // An empty list returns false, and so does a list whose only mandatory verifiers are
        // legacy. One mandatory non-legacy verifier is enough to return true.
        return all.Length > 0 && all.Any(verifier => verifier.IsMandatory && !verifier.IsLegacy);
    }
}
