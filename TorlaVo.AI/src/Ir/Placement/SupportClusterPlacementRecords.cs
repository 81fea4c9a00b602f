using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// The pose of one support-cluster participant: board origin in nanometres, canonical KiCad
/// rotation text and side ("front" or "back").
/// </summary>
internal sealed record SupportClusterComponentPose
{
    [JsonConstructor]
    public SupportClusterComponentPose(DesignPartId partId, long xNm, long yNm, string rotationDegreesText, string side)
    {
        PartId = partId;
        XNm = xNm;
        YNm = yNm;
        RotationDegreesText = SupportClusterContractGuards.RequireCanonicalRotation(rotationDegreesText);
        Side = SupportClusterPlacementV1.IsKnownSide(side)
            ? side
            : throw new ArgumentException("Side must be front or back.", nameof(side));
    }

    public DesignPartId PartId { get; }
    public long XNm { get; }
    public long YNm { get; }
    public string RotationDegreesText { get; }
    public string Side { get; }
}

/// <summary>One logical pin of a participant bound to its materialized pad and net, with the pad
/// role (supply, return, oscillator leg) it plays in the cluster.</summary>
internal sealed record SupportClusterPadBinding
{
    [JsonConstructor]
    public SupportClusterPadBinding(DesignPinId pinId, string footprintPadKey, DesignNetId netId,
        string materializedNetName, string role)
    {
        PinId = pinId;
        FootprintPadKey = SupportClusterContractGuards.RequireText(footprintPadKey, nameof(footprintPadKey));
        NetId = netId;
        MaterializedNetName = SupportClusterContractGuards.RequireText(materializedNetName, nameof(materializedNetName));
        Role = SupportClusterPlacementV1.IsKnownPadRole(role)
            ? role
            : throw new ArgumentException("Unknown support-cluster pad role.", nameof(role));
    }

    public DesignPinId PinId { get; }
    public string FootprintPadKey { get; }
    public DesignNetId NetId { get; }
    public string MaterializedNetName { get; }
    public string Role { get; }
}

/// <summary>One part of a support cluster: its logical id, the materialized footprint reference and
/// verified footprint hash, its role, and its pads as a set keyed by pin.</summary>
internal sealed record SupportClusterParticipant
{
    [JsonConstructor]
    public SupportClusterParticipant(DesignPartId partId, string materializedReference,
        ArtifactHash footprintContentHash, string role, IReadOnlyList<SupportClusterPadBinding> pads)
    {
        PartId = partId;
        MaterializedReference = SupportClusterContractGuards.RequireText(materializedReference, nameof(materializedReference));
        FootprintContentHash = footprintContentHash.IsKnown
            ? footprintContentHash
            : throw new ArgumentException("Footprint content hash must be known.", nameof(footprintContentHash));
        Role = SupportClusterPlacementV1.IsKnownParticipantRole(role)
            ? role
            : throw new ArgumentException("Unknown support-cluster participant role.", nameof(role));
        Pads = SupportClusterContractGuards.FreezeSet(pads, pad => pad.PinId.ToString(), nameof(pads), requireNonEmpty: true);
    }

    public DesignPartId PartId { get; }
    public string MaterializedReference { get; }
    public ArtifactHash FootprintContentHash { get; }
    public string Role { get; }
    public IReadOnlyList<SupportClusterPadBinding> Pads { get; }
}

/// <summary>The measures a legal candidate is ranked by, smallest first in this order.</summary>
internal sealed record SupportClusterPlacementMetrics(
    long OwnerPadDistanceNm,
    long LoopPerimeterNm,
    long LoopAreaSquareNm,
    long RatsnestLengthNm);

/// <summary>A legal candidate: its stable id, the pose of every participant and its metrics.</summary>
internal sealed record SupportClusterPlacementCandidate(
    string CandidateId,
    IReadOnlyList<SupportClusterComponentPose> Poses,
    SupportClusterPlacementMetrics Metrics);

/// <summary>How many candidates the search counted, evaluated and found legal, whether it saw them
/// all, and the hash over every evaluated candidate.</summary>
internal sealed record SupportClusterPlacementCandidateCensus(
    long TotalCandidateCount,
    long EvaluatedCandidateCount,
    long LegalCandidateCount,
    bool IsComplete,
    ArtifactHash CandidateSetHash);

/// <summary>Why the inputs to a support-cluster placement could not be assembled, and about what.</summary>
internal sealed record QualifiedSupportClusterInputAssemblyIssue(
    QualifiedSupportClusterInputAssemblyIssueCode Code,
    string? Subject = null,
    string Diagnostic = "");

/// <summary>
/// One compiled support relationship: the source constraint's id, applicability and strength, the
/// cluster kind, the anchor (owner) part, the board side, every participant with its pad bindings,
/// and the return net (and rail, when one is named).
/// </summary>
internal sealed record SupportClusterConstraint
{
    [JsonConstructor]
    public SupportClusterConstraint(DesignConstraintId constraintId, string applicability, string strength, string kind,
        DesignPartId anchorPartId, string side, IReadOnlyList<SupportClusterParticipant> participants,
        DesignNetId returnNetId, DesignRailId? returnRailId)
    {
        if (!constraintId.IsKnown) throw new ArgumentException("Constraint ID must be known.", nameof(constraintId));
        if (!SupportClusterPlacementV1.IsKnownKind(kind)) throw new ArgumentException("Unknown support-cluster kind.", nameof(kind));
        if (!SupportClusterPlacementV1.IsKnownSide(side)) throw new ArgumentException("Side must be front or back.", nameof(side));
        if (!returnNetId.IsKnown) throw new ArgumentException("Return net must be known.", nameof(returnNetId));
        if (returnRailId is { IsKnown: false }) throw new ArgumentException("Return rail must be known.", nameof(returnRailId));
        Participants = SupportClusterContractGuards.FreezeSet(participants, p => p.PartId.ToString(), nameof(participants), requireNonEmpty: true);
        // The anchor is the one owner; every other participant plays a role of the cluster's kind.
        var anchor = Participants.SingleOrDefault(p => p.PartId == anchorPartId);
        if (anchor is null || anchor.Role != SupportClusterPlacementV1.ParticipantRoleOwner
            || Participants.Count(p => p.Role == SupportClusterPlacementV1.ParticipantRoleOwner) != 1)
            throw new ArgumentException("The anchor must be the cluster's single owner participant.", nameof(anchorPartId));
        var members = Participants.Where(p => p.PartId != anchorPartId).Select(p => p.Role).ToList();
        var complete = kind == SupportClusterPlacementV1.KindDecoupling
            ? members.Count > 0 && members.All(r => r == SupportClusterPlacementV1.ParticipantRoleDecouplingCapacitor)
            : members.Count(r => r == SupportClusterPlacementV1.ParticipantRoleCrystal) == 1
              && members.All(r => r is SupportClusterPlacementV1.ParticipantRoleCrystal or SupportClusterPlacementV1.ParticipantRoleLoadCapacitor);
        if (!complete) throw new ArgumentException("The participants do not form a complete " + kind + " cluster.", nameof(participants));
        ConstraintId = constraintId;
        Applicability = SupportClusterContractGuards.RequireText(applicability, nameof(applicability));
        Strength = SupportClusterContractGuards.RequireText(strength, nameof(strength));
        Kind = kind;
        AnchorPartId = anchorPartId;
        Side = side;
        ReturnNetId = returnNetId;
        ReturnRailId = returnRailId;
    }

    public DesignConstraintId ConstraintId { get; }
    public string Applicability { get; }
    public string Strength { get; }
    public string Kind { get; }
    public DesignPartId AnchorPartId { get; }
    public string Side { get; }
    public IReadOnlyList<SupportClusterParticipant> Participants { get; }
    public DesignNetId ReturnNetId { get; }
    public DesignRailId? ReturnRailId { get; }
}

/// <summary>
/// The grid-search policy a plan names: its id and version, the grid step and ring count of the
/// translations, the rotations tried and the cap on candidates evaluated. The search itself
/// decides whether it supports the values.
/// </summary>
internal sealed record SupportClusterPlacementSearchPolicy
{
    [JsonConstructor]
    public SupportClusterPlacementSearchPolicy(string policyId, int policyVersion, long gridStepNm, int ringCount,
        IReadOnlyList<int> rotationDegrees, long maximumCandidateCount)
    {
        ArgumentNullException.ThrowIfNull(rotationDegrees);
        PolicyId = SupportClusterContractGuards.RequireText(policyId, nameof(policyId));
        PolicyVersion = policyVersion;
        GridStepNm = gridStepNm;
        RingCount = ringCount;
        RotationDegrees = [.. rotationDegrees];
        MaximumCandidateCount = maximumCandidateCount;
    }

    public string PolicyId { get; }
    public int PolicyVersion { get; }
    public long GridStepNm { get; }
    public int RingCount { get; }
    public IReadOnlyList<int> RotationDegrees { get; }
    public long MaximumCandidateCount { get; }
}

/// <summary>What one search runs on: the compiled constraint, the materialized board (never
/// mutated), the content hash that board must have, and the policy.</summary>
internal sealed record SupportClusterPlacementSearchInput(
    SupportClusterConstraint Constraint,
    TorlaVo.Core.Model.Board MaterializedBoard,
    ArtifactHash SourceBoardContentHash,
    SupportClusterPlacementSearchPolicy Policy);

/// <summary>The outcome of a search, its census, the selected candidate (only when Selected) and
/// the issue codes raised.</summary>
internal sealed record SupportClusterPlacementSearchResult(
    SupportClusterPlacementSearchOutcome Outcome,
    SupportClusterPlacementCandidateCensus Census,
    SupportClusterPlacementCandidate? SelectedCandidate,
    IReadOnlyList<string> IssueCodes);

/// <summary>One source constraint as the compiler left it: resolved (with its compiled
/// constraint), ambiguous or stale, and the issue codes found.</summary>
internal sealed record SupportClusterConstraintCompilation
{
    [JsonConstructor]
    public SupportClusterConstraintCompilation(DesignConstraintId constraintId, string disposition,
        SupportClusterConstraint? compiledConstraint, IReadOnlyList<string> issueCodes)
    {
        if (!SupportClusterPlacementV1.IsKnownCompilationDisposition(disposition))
            throw new ArgumentException("Unknown compilation disposition.", nameof(disposition));
        ConstraintId = constraintId;
        Disposition = disposition;
        CompiledConstraint = compiledConstraint;
        ArgumentNullException.ThrowIfNull(issueCodes);
        IssueCodes = [.. issueCodes];
    }

    public DesignConstraintId ConstraintId { get; }
    public string Disposition { get; }
    public SupportClusterConstraint? CompiledConstraint { get; }
    public IReadOnlyList<string> IssueCodes { get; }
}
