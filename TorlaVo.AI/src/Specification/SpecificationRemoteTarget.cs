using System.Text.Json;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Specification;
using TorlaVo.Specification.Transport;

namespace TorlaVo.AI.Specification;

/// <summary>
/// One hosted specification workflow: the Web origin, the project and the workflow. Its canonical
/// URL form is "{origin}/app/projects/{project:D}/specification/{workflow}".
/// </summary>
public sealed record SpecificationRemoteTarget(string Origin, Guid ProjectId, string WorkflowId)
{
    /// <summary>Reads a hosted specification URL; the origin keeps only scheme, host and port.</summary>
    public static SpecificationRemoteTarget Parse(string url)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0 ||
            uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new FormatException("Use the hosted specification address shown by the Web app.");
        var segments = uri.AbsolutePath.Trim('/').Split('/');
        if (segments.Length != 5 || segments[0] != "app" || segments[1] != "projects" ||
            segments[3] != "specification" ||
            !Guid.TryParseExact(segments[2], "D", out var project) || project == Guid.Empty ||
            segments[2] != project.ToString("D"))
            throw new FormatException("The address does not name a hosted project specification.");
        SpecificationRemoteProtocol.ValidateWorkflow(segments[4]);
        return new(uri.GetLeftPart(UriPartial.Authority), project, segments[4]);
    }
}

/// <summary>
/// One journaled edit: the target and account it was prepared for, its operation identity, and
/// the request as canonical JSON under the name of its request type.
/// </summary>
public sealed record SpecificationRemoteCommand(
    SpecificationRemoteTarget Target,
    string ActorId,
    Guid OperationId,
    string Kind,
    string Json)
{
    // The requests SpecificationRemoteSession knows how to send, by Kind.
    static readonly Dictionary<string, Func<string, object>> Kinds = new[]
    {
        Entry<SpecificationCreateRequest>(), Entry<SpecificationRequirementRequest>(),
        Entry<SpecificationMarkdownRequest>(), Entry<SpecificationQuestionRequest>(),
        Entry<SpecificationRestoreRequest>(), Entry<SpecificationVersionForkRequest>(),
        Entry<SpecificationContinueBaselineRequest>(), Entry<SpecificationContinueTrackedDraftRequest>(),
        Entry<SpecificationIntakeAcceptRequest>(), Entry<SpecificationIntakeReconsiderRequest>(),
        Entry<SpecificationDesignViewsRequest>(), Entry<SpecificationBoardSetupRequest>(),
        Entry<SpecificationPinRequest>(), Entry<SpecificationPinCapabilitiesRequest>(),
        Entry<SpecificationNetRequest>(), Entry<SpecificationInterfaceRequest>(),
        Entry<SpecificationInterfaceMappingRequest>(), Entry<SpecificationSharedSetupRequest>(),
        Entry<SpecificationComponentPositionsRequest>(), Entry<SpecificationPartRequest>(),
        Entry<SpecificationPartReplaceRequest>(), Entry<SpecificationElectricalAcceptRequest>(),
        Entry<SpecificationDecisionRequest>(), Entry<SpecificationReviewPlanRequest>(),
        Entry<SpecificationSupportingInputRequest>(), Entry<SpecificationCadImportRequest>(),
        Entry<SpecificationCadReconciliationRequest>(), Entry<SpecificationCadTrackingRequest>(),
        Entry<SpecificationEvidenceRequest>(), Entry<SpecificationArrangementRequest>(),
        Entry<SpecificationFreezeRequest>(), Entry<SpecificationRunPlanRequest>(),
        Entry<SpecificationHostedRunRequest>(),
    }.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

    static KeyValuePair<string, Func<string, object>> Entry<T>() where T : class =>
        new(typeof(T).Name, json => CanonicalDesignJson.Deserialize<T>(json));

    /// <summary>Stamps a request with the target, the opening account and a fresh operation id.</summary>
    public static SpecificationRemoteCommand Create(SpecificationRemoteTarget target, string actorId, object request)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentException.ThrowIfNullOrWhiteSpace(actorId);
        ArgumentNullException.ThrowIfNull(request);
        if (!Kinds.ContainsKey(request.GetType().Name))
            throw new ArgumentException("This request cannot be sent to a hosted specification.", nameof(request));
        return new(target, actorId, Guid.NewGuid(), request.GetType().Name, CanonicalDesignJson.Serialize(request));
    }

    /// <summary>
    /// Reads the request back as its own type. A malformed payload throws; a payload of a kind this
    /// build does not know comes back as plain JSON, which the session refuses to send.
    /// </summary>
    public object Read()
    {
        if (OperationId == Guid.Empty || string.IsNullOrWhiteSpace(ActorId) || Json is null)
            throw new InvalidDataException("The retained command has no operation, account or payload.");
        return Kinds.TryGetValue(Kind ?? "", out var read)
            ? read(Json)
            : JsonDocument.Parse(Json).RootElement.Clone();
    }
}

/// <summary>What one sent edit left behind: the reopened state, its receipt, and where the command was archived.</summary>
public sealed record SpecificationRemoteSave(
    SpecificationRemoteState State,
    SpecificationRemoteCheckpoint? Receipt,
    SpecificationRemoteBaseline? Baseline,
    string ArchivePath,
    SpecificationRemoteRunPlan? RunPlan,
    SpecificationHostedJob? Job);
