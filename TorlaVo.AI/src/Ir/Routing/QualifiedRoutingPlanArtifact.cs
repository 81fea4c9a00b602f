using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Routing;

/// <summary>One planned copper track of the selected candidate, with its derived stable id.</summary>
internal sealed record QualifiedRoutingTrack(
    StableDesignId TrackId,
    int Ordinal,
    DesignNetId NetId,
    int NetCode,
    string LayerKey,
    long StartXNm,
    long StartYNm,
    long EndXNm,
    long EndYNm,
    long WidthNm);

/// <summary>One planned via of the selected copper (the zero-via frontier plans none).</summary>
internal sealed record QualifiedRoutingVia(
    StableDesignId ViaId,
    DesignNetId NetId,
    int NetCode,
    string ViaType,
    long XNm,
    long YNm,
    long DiameterNm,
    long DrillNm);

/// <summary>The copper a plan adds: tracks in path order and vias.</summary>
internal sealed record QualifiedRoutingSelectedCopper
{
    public QualifiedRoutingSelectedCopper(
        IReadOnlyList<QualifiedRoutingTrack> tracks,
        IReadOnlyList<QualifiedRoutingVia>? vias = null)
    {
        ArgumentNullException.ThrowIfNull(tracks);
        Tracks = tracks.ToArray();
        Vias = (vias ?? []).ToArray();
    }

    public IReadOnlyList<QualifiedRoutingTrack> Tracks { get; }
    public IReadOnlyList<QualifiedRoutingVia> Vias { get; }
}

/// <summary>The creation binding of one planned track, by segment ordinal.</summary>
internal sealed record QualifiedRoutingTrackCreation(int Ordinal, CreationBinding Creation);

/// <summary>
/// The sealed body of a qualified routing plan (schema <see cref="QualifiedRoutingV1.PlanSchemaId"/>):
/// the problem it solves, restated in full, the selected copper and the search receipt.
/// </summary>
internal sealed record QualifiedRoutingPlanBody(
    string SchemaId,
    int SchemaVersion,
    PackageId PackageId,
    ArtifactHash ProblemHash,
    DesignRoutingPlanId PlanId,
    DesignBoardPlanId BoardPlanId,
    DesignRevisionHash SourceDesignRevisionHash,
    DesignRoutingIntentId RoutingIntentId,
    ArtifactHash RoutingIntentHash,
    string CompilerId,
    string CompilerVersion,
    string RouterId,
    string RouterVersion,
    string PolicyId,
    string PolicyVersion,
    IReadOnlyList<DesignNetId> AffectedNetIds,
    IReadOnlyList<QualifiedRoutingInputBinding> Inputs,
    IReadOnlyList<QualifiedRoutingMaterializationBinding> MaterializationBindings,
    IReadOnlyList<QualifiedRoutingEndpointBinding> EndpointBindings,
    QualifiedRoutingPhysicalClosure PhysicalClosure,
    IReadOnlyList<QualifiedRoutingNetRuleProfile> NetRules,
    QualifiedRoutingSelectedCopper SelectedCopper,
    QualifiedRoutingSearchReceipt SearchReceipt,
    IReadOnlyList<QualifiedRoutingNetObligation> DifferentialPairs,
    IReadOnlyList<QualifiedRoutingNetObligation> LengthGroups,
    IReadOnlyList<QualifiedRoutingNetObligation> PlaneAssignments,
    IReadOnlyList<QualifiedRoutingNetObligation> ReturnPaths,
    IReadOnlyList<QualifiedRoutingKeepout> Keepouts)
{
    /// <summary>The exact source-PCB artifact the plan was searched on.</summary>
    [JsonIgnore]
    public ArtifactRef SourceBoardArtifact =>
        Inputs.Single(static value => value.Role == QualifiedRoutingV1.InputSourcePcb).Artifact;

    /// <summary>Every constraint id that compiled into the plan's rules, obligations and keepouts.</summary>
    internal IEnumerable<DesignConstraintId> EnumerateCompiledConstraintIds() =>
        NetRules.SelectMany(static value => value.SourceConstraintIds)
            .Concat(DifferentialPairs.Concat(LengthGroups).Concat(PlaneAssignments).Concat(ReturnPaths)
                .SelectMany(static value => value.SourceConstraintIds))
            .Concat(Keepouts.SelectMany(static value => value.SourceConstraintIds))
            .Distinct();
}

/// <summary>The stored plan document: the body and its semantic seal.</summary>
internal sealed record QualifiedRoutingPlanDocument(QualifiedRoutingPlanBody Body, ArtifactHash BodyHash);

/// <summary>A plan document with its exact canonical bytes and content-addressed reference.</summary>
internal sealed record QualifiedRoutingPlanArtifact(
    QualifiedRoutingPlanDocument Document,
    ReadOnlyMemory<byte> ExactBytes,
    ArtifactRef Artifact);

/// <summary>A finalized plan: the sealed artifact and the creation bindings of its plan and tracks.</summary>
internal sealed record QualifiedRoutingFinalizedPlan(
    QualifiedRoutingPlanArtifact Artifact,
    CreationBinding PlanCreation,
    IReadOnlyList<QualifiedRoutingTrackCreation> TrackCreations);

/// <summary>One reason finalization stayed Indeterminate.</summary>
internal sealed record QualifiedRoutingPlanFinalizationIssue(
    QualifiedRoutingPlanFinalizationIssueCode Code,
    string? Subject,
    string Diagnostic);

/// <summary>The one reason a stored routing artifact was refused on read.</summary>
internal sealed record QualifiedRoutingArtifactReadIssue(
    QualifiedRoutingArtifactReadIssueCode Code,
    string? RelativePath,
    string Diagnostic);

/// <summary>Either the admitted artifact or the one issue that refused it, never both.</summary>
internal sealed class QualifiedRoutingArtifactReadResult<TArtifact>
    where TArtifact : class
{
    private QualifiedRoutingArtifactReadResult(TArtifact? artifact, QualifiedRoutingArtifactReadIssue? issue)
    {
        Artifact = artifact;
        Issue = issue;
    }

    internal TArtifact? Artifact { get; }
    internal QualifiedRoutingArtifactReadIssue? Issue { get; }
    internal bool IsComplete => Artifact is not null;

    internal TArtifact RequireArtifact() =>
        Artifact ?? throw new InvalidOperationException(
            $"The qualified routing artifact failed read-back: {Issue!.Code} at {Issue.RelativePath}: {Issue.Diagnostic}");

    internal static QualifiedRoutingArtifactReadResult<TArtifact> Complete(TArtifact artifact) =>
        new(artifact ?? throw new ArgumentNullException(nameof(artifact)), null);

    internal static QualifiedRoutingArtifactReadResult<TArtifact> Invalid(QualifiedRoutingArtifactReadIssue issue) =>
        new(null, issue ?? throw new ArgumentNullException(nameof(issue)));
}

/// <summary>Turns a plan body into canonical bytes plus a content-addressed reference.</summary>
internal static class QualifiedRoutingArtifactFactory
{
    internal const string PlanMediaType = "application/vnd.torlavo.qualified-routing-plan+json";
    private const string Sha256Prefix = "sha256:";

    internal static QualifiedRoutingPlanArtifact CreatePlan(QualifiedRoutingPlanBody body)
    {
        ArgumentNullException.ThrowIfNull(body);
        var document = new QualifiedRoutingPlanDocument(body, CanonicalDesignJson.ComputeHash(body));
        var content = CanonicalDesignJson.SerializeToUtf8Bytes(document);
        var contentHash = ArtifactHash.Compute(content);
        var artifact = new ArtifactRef(
            PlanRelativePath(contentHash),
            contentHash,
            PlanMediaType,
            QualifiedRoutingPlanFinalizer.FinalizerId,
            QualifiedRoutingPlanFinalizer.FinalizerVersion,
            InputHashes(body));
        return new QualifiedRoutingPlanArtifact(document, content, artifact);
    }

    internal static string PlanRelativePath(ArtifactHash contentHash)
    {
        if (!contentHash.IsKnown)
            throw new ArgumentException("A content-addressed artifact path requires a complete hash.", nameof(contentHash));
        return $"plans/qualified-routing-plan.sha256-{contentHash.ToString()[Sha256Prefix.Length..]}.json";
    }

    /// <summary>The source revision and every exact input artifact, once each, in ordinal order.</summary>
    internal static IReadOnlyList<ArtifactHash> InputHashes(QualifiedRoutingPlanBody body)
    {
        ArgumentNullException.ThrowIfNull(body);
        return body.Inputs.Select(static value => value.Artifact.ContentHash)
            .Prepend(body.SourceDesignRevisionHash.Value)
            .Distinct()
            .OrderBy(static hash => hash.ToString(), StringComparer.Ordinal)
            .ToArray();
    }
}

/// <summary>
/// Deterministic identities of a plan and its tracks: the same package, board plan, problem and
/// search receipt always derive the same plan id, and the same plan, candidate content and segment
/// ordinal the same track id.
/// </summary>
internal static class QualifiedRoutingStableIdentity
{
    private const string PlanKind = "routing-plan";
    private const string TrackKind = "track";

    internal static CreationBinding PlanCreation(
        PackageId packageId,
        DesignBoardPlanId boardPlanId,
        ArtifactHash problemHash,
        ArtifactHash receiptHash)
    {
        var scope = IdentityCreationScope.ForPackage(packageId);
        var key = new CreationKey($"qualified-routing-plan:v1:{boardPlanId}:{problemHash}:{receiptHash}");
        return new CreationBinding(PlanKind, scope, key, StableIdDerivation.Derive(packageId, PlanKind, scope, key));
    }

    internal static CreationBinding TrackCreation(
        PackageId packageId,
        DesignRoutingPlanId planId,
        ArtifactHash candidateContentHash,
        int ordinal)
    {
        var scope = IdentityCreationScope.ForParent(planId.Value);
        var key = new CreationKey($"qualified-routing-track:v1:{candidateContentHash}:{ordinal:D8}");
        return new CreationBinding(TrackKind, scope, key, StableIdDerivation.Derive(packageId, TrackKind, scope, key));
    }
}
