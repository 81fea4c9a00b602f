/*
 * A typed HTTP client for a remote specification service, bound to one HTTPS origin (or HTTP on
 * loopback) and one bearer key fixed at construction. Most calls go through CommandAsync or
 * SaveAsync into SendAsync, which sends canonical JSON, caps request and response sizes, and turns
 * non-success statuses into SpecificationRemoteException. Circuit and research exploration instead
 * read NDJSON progress frames, and transfer export and import exchange a binary envelope; these
 * build their own requests with the same key and the same kind of error handling. After each reply
 * arrives, the public methods check that the identities, plans, commits and hashes it carries
 * match what was asked before returning it. The single HttpClient lives in a field and is shared
 * by every call until Dispose releases it, so no call may follow Dispose.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Specification;
using TorlaVo.Specification.Transport;

namespace TorlaVo.AI.Specification;

/// <summary>Typed client for the local-first remote specification boundary.</summary>
public sealed class SpecificationRemoteClient : IDisposable, ISpecificationSourceCatalog
{
    /// <summary>
    /// Goes through SaveAsync, so the saved-version receipt is checked by Validate before the
    /// caller sees it, like every other SaveAsync route.
    /// </summary>
    public Task<SpecificationRemoteCheckpoint> SetCadTrackingAsync(
        Guid projectId,
        string workflowId,
        SpecificationCadTrackingRequest request,
        CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/cad-tracking", request, token);

    /// <summary>
    /// Returns the server's report as deserialized by CommandAsync, with no receipt or identity
    /// check, because this route records no saved version.
    /// </summary>
    public Task<SpecificationCadTrackingReport> CheckCadSourcesAsync(
        Guid projectId,
        string workflowId,
        SpecificationCadTrackingQuery request,
        CancellationToken token = default)
        => CommandAsync<SpecificationCadTrackingReport>(
            projectId,
            workflowId,
            "/cad-tracking/check",
            request,
            token);

    /// <summary>
    /// Only a preview: the list is deserialized and returned without further checks, and nothing is
    /// saved.
    /// </summary>
    public Task<IReadOnlyList<SpecificationCadFile>> PrepareTrackedCadAsync(
        Guid projectId,
        string workflowId,
        SpecificationCadTrackingPreviewRequest request,
        CancellationToken token = default)
        => CommandAsync<IReadOnlyList<SpecificationCadFile>>(
            projectId,
            workflowId,
            "/cad-tracking/preview",
            request,
            token);

    /// <summary>Reads one bounded project catalogue page for the authenticated actor.</summary>
    public async Task<SpecificationRemoteCatalog> CatalogAsync(
        Guid projectId,
        SpecificationCatalogQuery query,
        CancellationToken cancellationToken = default)
    {
        // The query is checked on the client before any request is built, so a malformed cursor or
        // page request never reaches the network.
        ArgumentNullException.ThrowIfNull(query);
        query.Validate();
        // Unlike most routes this one is project-scoped, not workflow-scoped, because one
        // catalogue page lists many workflows.
        var response = await SendAsync<SpecificationRemoteCatalog>(
                HttpMethod.Post,
                SpecificationRemoteProtocol.ProjectPath(projectId) + "/catalog",
                query,
                cancellationToken);
        // Rejects a reply for another project, one with no actor, a missing or oversized entry
        // list (more than 16), a reference hash that is not exactly 71 characters, or, when the
        // caller pinned ExpectedRefHash, a hash other than the pinned one.
        if (response.ProjectId != projectId || string.IsNullOrWhiteSpace(response.ActorId) ||
            response.Catalog is null || response.Catalog.Entries is null ||
            response.Catalog.Entries.Count > 16 ||
            response.Catalog.RefHash?.Length != 71 ||
            query.ExpectedRefHash is not null && query.ExpectedRefHash != response.Catalog.RefHash)
            throw new InvalidDataException("The project catalogue response does not match this request.");
        // The length check above only bounds the string. The hash must also parse as an
        // ArtifactHash, and the parsed value is discarded.
        if (!ArtifactHash.TryParse(response.Catalog.RefHash, out _))
            throw new InvalidDataException("The project catalogue reference hash is invalid.");
        // Seeding with the caller's cursor makes the first entry also sort strictly after
        // AfterWorkflow. With cursor "b", entries "c" then "d" pass, while a first entry "a" or
        // "b" fails the ordering test below.
        var previousWorkflow = query.AfterWorkflow;
        foreach (var entry in response.Catalog.Entries)
        {
            if (entry is null)
                throw new InvalidDataException("The project catalogue contains an empty entry.");
            // The workflow id is validated before it is built into the baseline tag prefix and
            // compared with tag names.
            SpecificationRemoteProtocol.ValidateWorkflow(entry.WorkflowId);
            if (entry.TrackedDrafts is not null)
            {
                // Cloned draft summaries may appear only when the query asked for them, and only
                // on tracked-only entries that are neither frozen nor carry a baseline.
                if (!query.IncludeTrackedDrafts || !entry.TrackedOnly || entry.FrozenOnly || entry.Baseline is not null)
                    throw new InvalidDataException("The cloned draft catalogue entry does not match this request.");
                ValidateTrackedDrafts(entry.WorkflowId, entry.TrackedDrafts);
                // At least one listed draft source must carry the same commit as the entry, so the
                // summary points at a source the caller can read.
                if (!entry.TrackedDrafts.Any(source => source.Identity.CommitId == entry.CommitId))
                    throw new InvalidDataException("The cloned draft summary has no matching source.");
            }
            // Entries that carry an Issue skip full commit validation; the bounds check below
            // still requires their CommitId to be 1 to 40 characters.
            if (entry.Issue is null)
                SpecificationRemoteProtocol.ValidateCommit(entry.CommitId);
            // Three rejections: a frozen entry when the query excluded frozen ones; a baseline on
            // a non-frozen entry; and a frozen entry without an Issue that lacks a baseline or has
            // a baseline count of zero.
            if (entry.FrozenOnly && !query.IncludeFrozen ||
                !entry.FrozenOnly && entry.Baseline is not null ||
                entry.FrozenOnly && entry.Issue is null &&
                    (entry.Baseline is null || entry.BaselineCount == 0))
                throw new InvalidDataException("The frozen catalogue entry does not match this request.");
            if (entry.Baseline is not null)
            {
                // All three object ids on the baseline must pass the same commit validation as
                // ordinary entries.
                SpecificationRemoteProtocol.ValidateCommit(entry.Baseline.TagObjectId);
                SpecificationRemoteProtocol.ValidateCommit(entry.Baseline.MetadataCommit);
                SpecificationRemoteProtocol.ValidateCommit(entry.Baseline.ContentCommit);
                // For workflow "w1" the prefix is "spec-baselines/w1/". A tag under another
                // workflow's prefix fails below, as does a baseline whose content commit differs
                // from the entry's commit.
                var tagPrefix = $"spec-baselines/{entry.WorkflowId}/";
                if (entry.Baseline.TagName is null || !entry.Baseline.TagName.StartsWith(tagPrefix, StringComparison.Ordinal) ||
                    entry.Baseline.ContentCommit != entry.CommitId)
                    throw new InvalidDataException("The frozen catalogue identity belongs to different content.");
                // The part of the tag after the prefix must itself be a valid workflow id. With
                // prefix "spec-baselines/w1/" and tag "spec-baselines/w1/v2", "v2" is what gets
                // validated.
                SpecificationRemoteProtocol.ValidateWorkflow(entry.Baseline.TagName[tagPrefix.Length..]);
            }
            // Product names run from 1 to 201 characters, Issue to at most 1000, and CommitId from
            // 1 to 40. Entries that are neither tracked-only nor carry an Issue need a positive
            // revision and a known hash. Workflow ids must rise strictly in ordinal order, which
            // also rules out duplicates.
            if (entry.ProductName is null || entry.ProductName.Length is 0 or > 201 ||
                entry.BaselineCount < 0 ||
                entry.Issue is null && !entry.TrackedOnly && (entry.Revision is not > 0 || entry.RevisionHash is not { IsKnown: true }) ||
                entry.Issue?.Length > 1000 || entry.CommitId is not { Length: > 0 and <= 40 } ||
                previousWorkflow is not null && string.CompareOrdinal(previousWorkflow, entry.WorkflowId) >= 0)
                throw new InvalidDataException("The project catalogue entries are inconsistent.");
            // Advances the ordering anchor, so by the end of the loop it holds the last entry's
            // workflow id, or the cursor when the page is empty.
            previousWorkflow = entry.WorkflowId;
        }
        // A continuation is accepted only on a full page of 16 entries and must equal the last
        // workflow returned. A page of 15 entries with a NextWorkflow value is rejected, and an
        // empty page can never carry one.
        if (response.Catalog.NextWorkflow is not null && (response.Catalog.Entries.Count !=
            16 || response.Catalog.NextWorkflow != previousWorkflow))
            throw new InvalidDataException("The project catalogue continuation is inconsistent.");
        return response;
    }

    /// <summary>Writes one answered circuit decision as a normal revisionable specification edit.</summary>
    public async Task<SpecificationCircuitRecord> CarryCircuitAsync(
        Guid project, string workflow, SpecificationCircuitCarryRequest request, CancellationToken token = default)
        => ValidateCircuit(await CommandAsync<SpecificationCircuitRecord>(
            project, workflow, "/circuit/carry", request, token), request.Plan);

    /// <summary>Starts bounded parametric research for a selected interface.</summary>
    public async Task<SpecificationCircuitRecord> ExploreCircuitAsync(
        Guid project, string workflow, SpecificationCircuitExploreRequest request, CancellationToken token = default)
        => ValidateCircuit(await CommandAsync<SpecificationCircuitRecord>(
            project, workflow, "/circuit/explore", request, token), request.Plan);

    /// <summary>Saves explicit human judgement without invoking a model provider.</summary>
    public async Task<SpecificationCircuitRecord> ReopenCircuitAsync(
        Guid project, string workflow, SpecificationCircuitRecord request, CancellationToken token = default)
        => ValidateCircuit(await CommandAsync<SpecificationCircuitRecord>(
            project, workflow, "/circuit/reopen", request, token), request.Plan);

    public async Task ReviewCircuitAsync(
        Guid project,
        string workflow,
        SpecificationCircuitReviewRequest request,
        CancellationToken token = default)
    {
        // The review route echoes the request type back rather than returning a new record.
        var response = await CommandAsync<SpecificationCircuitReviewRequest>(
            project,
            workflow,
            "/circuit/review",
            request,
            token);
        // Compares canonical JSON text instead of object equality, so any change to any field of
        // the echoed review, including nested collections, counts as a mismatch.
        if (CanonicalDesignJson.Serialize(response) != CanonicalDesignJson.Serialize(request))
            throw new InvalidDataException("The server reviewed a different circuit or draft. Refresh before accepting.");
    }

    /// <summary>
    /// Electrical acceptance is stored as a saved version, so it returns a receipt checked by
    /// Validate.
    /// </summary>
    public Task<SpecificationRemoteCheckpoint> AcceptElectricalAsync(
        Guid project,
        string workflow,
        SpecificationElectricalAcceptRequest request,
        CancellationToken token = default)
        => SaveAsync(project, workflow, "/circuit/accept", request, token);

    /// <summary>
    /// Shared by the three circuit commands and the streaming exploration. It normalizes the
    /// returned record and requires it to belong to the plan the caller sent.
    /// </summary>
    private static SpecificationCircuitRecord ValidateCircuit(
        SpecificationCircuitRecord record,
        SpecificationRunPlanIdentity plan)
    {
        // Round-trips the record through Export and Read, so the caller receives what Read builds
        // from the exported form and not the instance the JSON deserializer produced. Any
        // exception either step throws ends the call.
        record = SpecificationCircuitRecord.Read(record.Export());
        // A record for another frozen plan is rejected even when it is otherwise well formed.
        if (record.Plan != plan)
            throw new InvalidDataException("The server returned another circuit plan.");
        return record;
    }

    /// <summary>Runs bounded electrical research while the server emits durable progress.</summary>
    public async Task<SpecificationCircuitRecord> ExploreCircuitStreamingAsync(
        Guid project,
        string workflow,
        SpecificationCircuitExploreRequest command,
        IProgress<string>? activity = null,
        IProgress<SpecificationCircuitProgress>? findings = null,
        CancellationToken token = default)
    {
        // The linked source cancels when either the caller's token fires or three minutes pass.
        // Its token is used for the send, the stream open and every frame read, so the limit
        // covers the whole exchange and not only the headers.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        cancellation.CancelAfter(TimeSpan.FromMinutes(3));
        // The workflow path is made relative by trimming its leading slash, so it resolves under
        // the origin held in _webBaseUri.
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(_webBaseUri,
                (SpecificationRemoteProtocol.WorkflowPath(project, workflow) + "/circuit/explore-stream")
                    .TrimStart('/')));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        // Asks for the versioned NDJSON stream type; the reply's media type is checked against the
        // same string below.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(
            "application/vnd.torlavo.circuit-stream.v1+ndjson"));
        // The command is serialized once and capped at 16 MiB before any connection is made, so an
        // oversized request fails locally with SpecificationPayloadTooLargeException.
        var body = CanonicalDesignJson.SerializeToUtf8Bytes(command);
        if (body.Length > 16_777_216)
            throw new SpecificationPayloadTooLargeException();
        request.Content = new ByteArrayContent(body);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // ResponseHeadersRead returns as soon as the headers arrive, so frames can be consumed
        // while the server is still writing them.
        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellation.Token).ConfigureAwait(false);
        // Successful streams may declare up to 128 MiB and error bodies only 16 KiB. A 500 reply
        // that declares a 20 KiB body fails here, before any of it is read.
        var limit = response.IsSuccessStatusCode ? 128 * 1024 * 1024 : 16 * 1024;
        if (response.Content.Headers.ContentLength is { } length && length > limit)
            throw new SpecificationPayloadTooLargeException();
        // The stream is opened before the status is examined, because the failure path below also
        // needs to read the body.
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation.Token)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Error bodies are read whole as JSON within the 16 KiB limit; success bodies are
            // never read this way.
            var failure = await SpecificationRemoteProtocol.ReadJsonAsync(
                stream,
                limit,
                cancellation.Token).ConfigureAwait(false);
            // Fallback diagnostic: a 503 with an unreadable body yields code "http_error" and
            // "Specification request failed (503).".
            var error = new SpecificationRemoteError(
                "http_error",
                $"Specification request failed ({(int)response.StatusCode}).");
            try
            {
                error = CanonicalDesignJson.Deserialize<SpecificationRemoteError>(failure);
            }
            catch (System.Text.Json.JsonException)
            {
                // Keep the status-derived diagnostic; the service may return HTML during host failure.
            }
            // Every non-success status, including redirects (which this client never follows),
            // surfaces as SpecificationRemoteException carrying the HTTP status.
            throw new SpecificationRemoteException(response.StatusCode, error.Code, error.Message);
        }
        // Media-type parameters are excluded from the comparison, so a charset on the header does
        // not matter, but a plain JSON reply is refused.
        if (response.Content.Headers.ContentType?.MediaType !=
            "application/vnd.torlavo.circuit-stream.v1+ndjson")
            throw new InvalidDataException("The server did not return the supported research progress stream.");
        // Holds the latest validated result. A later result frame replaces an earlier one, so the
        // last frame with a result decides the return value.
        SpecificationCircuitRecord? result = null;
        await foreach (var frame in SpecificationCircuitStreamProtocol.ReadAsync(
                           stream,
                           cancellation.Token).ConfigureAwait(false))
        {
            // Findings are forwarded only after their plan matches the command's, so a progress
            // observer never sees another plan's findings.
            if (frame.Findings is { } usefulFindings)
            {
                if (usefulFindings.Plan != command.Plan)
                    throw new InvalidDataException("The research update belongs to another frozen plan.");
                findings?.Report(usefulFindings);
            }
            // Each result frame is normalized and plan-checked as it arrives, so a mismatched
            // result ends the stream at once.
            if (frame.Result is { } record)
                result = ValidateCircuit(record, command.Plan);
            // Empty activity strings are dropped and not reported.
            if (frame.Activity.Length > 0)
                activity?.Report(frame.Activity);
        }
        // A stream that ends without any result frame, for example after only activity updates, is
        // treated as truncated.
        return result ?? throw new EndOfStreamException(
            "The research stream has no complete result.");
    }

    /// <summary>
    /// One shared HttpClient serves every request this instance makes; Dispose is the only place it
    /// is released.
    /// </summary>
    readonly HttpClient _http;
    /// <summary>
    /// An origin with an empty or "/" path (the constructor enforces this), so relative routes
    /// resolve directly beneath it.
    /// </summary>
    readonly Uri _webBaseUri;
    /// <summary>
    /// Sent as a bearer Authorization header on every request, including streaming and transfer
    /// calls.
    /// </summary>
    readonly string _apiKey;

    public SpecificationRemoteClient(Uri webBaseUri, string apiKey)
    {
        ArgumentNullException.ThrowIfNull(webBaseUri);
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        // Accepts only an absolute HTTPS origin, or plain HTTP when the host is loopback. A
        // user-info part, a query, a fragment or any path beyond "/" is refused, so an origin
        // whose path is "/app" fails while one ending in "/" passes.
        if (!webBaseUri.IsAbsoluteUri ||
            webBaseUri.Scheme != Uri.UriSchemeHttps &&
            (webBaseUri.Scheme != Uri.UriSchemeHttp || !webBaseUri.IsLoopback) ||
            webBaseUri.UserInfo.Length > 0 || webBaseUri.Query.Length > 0 ||
            webBaseUri.Fragment.Length > 0 || webBaseUri.AbsolutePath.Length > 1)
            throw new ArgumentException(
                "Use an HTTPS Web origin, or HTTP loopback for local development.",
                nameof(webBaseUri));
        _webBaseUri = webBaseUri;
        _apiKey = apiKey;
        // Automatic redirects are off, so a 3xx reply comes back to SendAsync as a non-success
        // status and the bearer header is never re-sent to another location. Cookies are off, so
        // the key is the only credential sent.
        _http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
        })
        {
            // Applies to every call through this client. The streaming methods also add their own
            // three-minute linked cancellation.
            Timeout = TimeSpan.FromMinutes(3),
        };
    }

    /// <summary>Reads the shared draft, the project's complete baseline sequence, and save history.</summary>
    public Task<SpecificationRemoteState> OpenAsync(
        Guid projectId,
        string workflowId,
        CancellationToken token = default)
        => OpenAsync(projectId, workflowId, pagedHistory: false, token);

    /// <summary>
    /// The paged form adds "history=paged" so the server may return a bounded first page with a
    /// continuation instead of the complete history, which the simpler overload requests by passing
    /// false.
    /// </summary>
    public async Task<SpecificationRemoteState> OpenAsync(
        Guid projectId,
        string workflowId,
        bool pagedHistory,
        CancellationToken token = default)
    {
        var state = await SendAsync<SpecificationRemoteState>(
                HttpMethod.Get,
                SpecificationRemoteProtocol.WorkflowPath(projectId, workflowId) +
                (pagedHistory ? "?history=paged" : ""),
                null,
                token);
        // A state with no actor id is rejected before anything in it is used.
        if (string.IsNullOrWhiteSpace(state.ActorId))
            throw new InvalidDataException("The server did not identify the authenticated account.");
        // The draft is opened before the history checks below, so any exception Open throws is
        // raised first.
        state.Draft?.Open();
        // Each history entry must pass the same receipt checks as a fresh save.
        foreach (var version in state.History)
            Validate(version);
        // Paged history gets the bounds, duplicate and cursor checks of a history page, with an
        // empty query so no expected ref hash or earlier commit is enforced.
        if (state.HistoryContinuation is not null)
            ValidateHistoryPage(state.History, state.HistoryContinuation,
                new SpecificationHistoryQuery(null, null, null));
        if (state.Draft is not null)
        {
            // Because && binds tighter than ||, the draft's commit is compared with the newest
            // entry only when history is unpaged, while the revision hash is always compared. With
            // paging, entry 0 at c2 and a draft at c1 passes if their revision hashes match; an
            // empty history with a draft always fails.
            if (state.History.Count == 0 ||
                state.HistoryContinuation is null &&
                state.History[0].CommitId != state.Draft.CommitId ||
                state.History[0].RevisionHash != state.Draft.RevisionHash)
                throw new InvalidDataException("The remote draft does not match its saved history.");
        }
        return state;
    }

    /// <summary>Reads one exact immutable saved version by lower-case object identity.</summary>
    public async Task<SpecificationRemoteSnapshot> ReadAsync(
        Guid projectId,
        string workflowId,
        string commit,
        CancellationToken token = default)
    {
        // The commit is validated before it is concatenated into the URL path.
        SpecificationRemoteProtocol.ValidateCommit(commit);
        var snapshot = await SendAsync<SpecificationRemoteSnapshot>(
                HttpMethod.Get,
                SpecificationRemoteProtocol.WorkflowPath(projectId, workflowId) + "/revisions/" + commit,
                null, token);
        // Opening comes first, so the commit comparison below runs on the opened snapshot.
        snapshot.Open();
        // The comparison ignores case, so a server that returns the id in upper case is still
        // accepted for a lower-case request.
        if (!snapshot.CommitId.Equals(commit, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The server returned a different saved version.");
        return snapshot;
    }

    /// <summary>Reads one exact frozen baseline without depending on current Git refs.</summary>
    public async Task<SpecificationRemoteBaseline> ReadBaselineAsync(
        Guid projectId,
        string workflowId,
        SpecificationBaselineIdentity identity,
        CancellationToken token = default)
    {
        // The identity is POSTed as the body instead of being placed in the URL, and the reply
        // must echo it exactly.
        var baseline = await CommandAsync<SpecificationRemoteBaseline>(
            projectId,
            workflowId,
            "/baseline/read",
            identity,
            token);
        baseline.Open();
        // Uses the identity type's own equality, so a baseline with any differing identity field
        // is refused.
        if (baseline.Identity != identity)
            throw new InvalidDataException("The server returned a different frozen baseline.");
        return baseline;
    }

    /// <summary>
    /// This and the routes down to SetArrangementAsync are thin SaveAsync wrappers; each posts its
    /// request to a workflow-scoped route and gets back a checked receipt.
    /// </summary>
    public Task<SpecificationRemoteCheckpoint> CreateAsync(Guid projectId, string workflowId,
        SpecificationCreateRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/create", request, token);

    public Task<SpecificationRemoteCheckpoint> ChangeNetAsync(Guid projectId, string workflowId,
        SpecificationNetRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/net", request, token);

    public Task<SpecificationRemoteCheckpoint> ChangeInterfaceAsync(Guid projectId, string workflowId,
        SpecificationInterfaceRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/interface", request, token);

    public Task<SpecificationRemoteCheckpoint> MapInterfaceAsync(Guid projectId, string workflowId,
        SpecificationInterfaceMappingRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/interface/mapping", request, token);

    public Task<SpecificationRemoteCheckpoint> ChangeSharedSetupAsync(Guid projectId, string workflowId,
        SpecificationSharedSetupRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/shared-setup", request, token);

    public Task<SpecificationRemoteCheckpoint> SetComponentPositionsAsync(Guid projectId, string workflowId,
        SpecificationComponentPositionsRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/component-positions", request, token);

    public Task<SpecificationRemoteCheckpoint> ChangePartAsync(Guid projectId, string workflowId,
        SpecificationPartRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/part", request, token);

    /// <summary>
    /// Lookup and inspection go through CommandAsync, not SaveAsync, so they return data without
    /// creating a saved version and their replies are not checked here.
    /// </summary>
    public Task<SpecificationCircuitFact> LookupReplacementAsync(Guid projectId, string workflowId,
        SpecificationPartLookupRequest request, CancellationToken token = default)
        => CommandAsync<SpecificationCircuitFact>(projectId, workflowId, "/circuit/part/lookup", request, token);

    public Task<SpecificationComponentInspection> InspectReplacementAsync(Guid projectId, string workflowId,
        SpecificationPartInspectRequest request, CancellationToken token = default)
        => CommandAsync<SpecificationComponentInspection>(projectId, workflowId, "/circuit/part/inspect", request, token);

    /// <summary>
    /// Replacing a part, unlike looking one up, records a saved version and so returns a checked
    /// receipt.
    /// </summary>
    public Task<SpecificationRemoteCheckpoint> ReplacePartAsync(Guid projectId, string workflowId,
        SpecificationPartReplaceRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/circuit/part/replace", request, token);

    public Task<SpecificationRemoteCheckpoint> ChangeDecisionAsync(Guid projectId, string workflowId,
        SpecificationDecisionRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/decision", request, token);

    public Task<SpecificationRemoteCheckpoint> ChangeRequirementAsync(Guid projectId, string workflowId,
        SpecificationRequirementRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/requirement", request, token);

    public Task<SpecificationRemoteCheckpoint> ApplyMarkdownAsync(Guid projectId, string workflowId,
        SpecificationMarkdownRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/markdown", request, token);

    public Task<SpecificationRemoteCheckpoint> AnswerQuestionAsync(Guid projectId, string workflowId,
        SpecificationQuestionRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/question", request, token);

    public Task<SpecificationRemoteCheckpoint> RestoreAsync(Guid projectId, string workflowId,
        SpecificationRestoreRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/restore", request, token);

    public Task<SpecificationRemoteCheckpoint> ContinueBaselineAsync(Guid projectId, string workflowId,
        SpecificationContinueBaselineRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/continue-baseline", request, token);

    /// <summary>Clones an exact frozen specification pair into a new independent version chain.</summary>
    public Task<SpecificationRemoteCheckpoint> ForkVersionAsync(Guid projectId, string workflowId,
        SpecificationVersionForkRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/fork-version", request, token);

    public Task<SpecificationRemoteCheckpoint> AcceptIntakeAsync(Guid projectId, string workflowId,
        SpecificationIntakeAcceptRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/intake/accept", request, token);

    public Task<SpecificationRemoteCheckpoint> ReconsiderIntakeAsync(Guid projectId, string workflowId,
        SpecificationIntakeReconsiderRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/intake/reconsider", request, token);

    public Task<SpecificationRemoteCheckpoint> SetDesignViewsAsync(Guid projectId, string workflowId,
        SpecificationDesignViewsRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/design-views", request, token);

    public Task<SpecificationRemoteCheckpoint> ChangePinAsync(Guid projectId, string workflowId,
        SpecificationPinRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/pin", request, token);

    public Task<SpecificationRemoteCheckpoint> ChangePinCapabilitiesAsync(Guid projectId, string workflowId,
        SpecificationPinCapabilitiesRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/pin-capabilities", request, token);

    public Task<SpecificationRemoteCheckpoint> SetBoardSetupAsync(Guid projectId, string workflowId,
        SpecificationBoardSetupRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/board-setup", request, token);

    public Task<SpecificationRemoteCheckpoint> SetReviewPlanAsync(Guid projectId, string workflowId,
        SpecificationReviewPlanRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/review-plan", request, token);

    public Task<SpecificationRemoteCheckpoint> SetSupportingInputAsync(Guid projectId, string workflowId,
        SpecificationSupportingInputRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/supporting-input", request, token);

    public Task<SpecificationRemoteCheckpoint> ImportCadAsync(Guid projectId, string workflowId,
        SpecificationCadImportRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/cad-import", request, token);

    public Task<SpecificationRemoteCheckpoint> SetCadReconciliationAsync(Guid projectId, string workflowId,
        SpecificationCadReconciliationRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/cad-reconciliation", request, token);

    public Task<SpecificationRemoteCheckpoint> CaptureEvidenceAsync(Guid projectId, string workflowId,
        SpecificationEvidenceRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/evidence", request, token);

    public Task<SpecificationRemoteCheckpoint> SetArrangementAsync(Guid projectId, string workflowId,
        SpecificationArrangementRequest request, CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/arrangement", request, token);

    /// <summary>
    /// Freezing returns a baseline, not a receipt, so it bypasses SaveAsync and performs its own
    /// checks.
    /// </summary>
    public async Task<SpecificationRemoteBaseline> FreezeAsync(Guid projectId, string workflowId,
        SpecificationFreezeRequest request, CancellationToken token = default)
    {
        var baseline = await CommandAsync<SpecificationRemoteBaseline>(projectId, workflowId,
                "/freeze", request, token);
        // The baseline is opened before its identity and record are read below.
        baseline.Open();
        // The frozen content must be the exact commit the caller asked to freeze, and its recorded
        // design hash must equal the hash the caller expected. A freeze of any other commit or
        // revision is refused.
        if (baseline.Identity.ContentCommit != request.ContentCommit ||
            baseline.Record.DesignRevisionHash != request.ExpectedHash)
            throw new InvalidDataException(
                "The frozen baseline does not match the requested saved version.");
        return baseline;
    }

    /// <summary>
    /// Shared by every route that records a saved version: the receipt is checked by Validate
    /// before it is returned.
    /// </summary>
    async Task<SpecificationRemoteCheckpoint> SaveAsync(Guid projectId, string workflowId,
        string route, object request, CancellationToken token)
    {
        var receipt = await CommandAsync<SpecificationRemoteCheckpoint>(
                projectId, workflowId, route, request, token);
        Validate(receipt);
        return receipt;
    }

    /// <summary>
    /// Every command is a POST to a workflow-scoped route. The route suffix is appended to the
    /// workflow path and the request object becomes the JSON body.
    /// </summary>
    Task<T> CommandAsync<T>(Guid projectId, string workflowId, string route,
        object request, CancellationToken token)
        => SendAsync<T>(HttpMethod.Post,
            SpecificationRemoteProtocol.WorkflowPath(projectId, workflowId) + route,
            request, token);

    /// <summary>
    /// The common JSON transport for every non-streaming, non-transfer call. It caps sizes in both
    /// directions, reads the whole body, maps failures to SpecificationRemoteException and
    /// deserializes success replies as T.
    /// </summary>
    async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken token)
    {
        // Trimming the leading slash keeps absolute-looking paths, such as the source-catalog
        // routes, resolving beneath the configured origin.
        using var request = new HttpRequestMessage(method, new Uri(_webBaseUri, path.TrimStart('/')));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // GET calls pass a null body, so no content or content type is attached.
        if (body is not null)
        {
            var content = CanonicalDesignJson.SerializeToUtf8Bytes(body);
            // Evidence captures get a 24 MiB request budget; every other body is capped at 16 MiB.
            // The check runs on the serialized bytes, before sending.
            var bodyLimit = body is SpecificationEvidenceRequest ? 24 * 1024 * 1024 : 16 * 1024 * 1024;
            if (content.Length > bodyLimit)
                throw new SpecificationPayloadTooLargeException();
            request.Content = new ByteArrayContent(content);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        // ResponseHeadersRead lets the declared length be checked before the body is buffered.
        using var response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, token);
        // The same 128 MiB and 16 KiB bounds as the streaming calls apply. A declared length over
        // the bound fails immediately; the bound is also passed to ReadJsonAsync.
        var limit = response.IsSuccessStatusCode ? 128 * 1024 * 1024 : 16 * 1024;
        if (response.Content.Headers.ContentLength is { } length && length > limit)
            throw new SpecificationPayloadTooLargeException();
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        // The body is read before the status is examined, so error replies and success replies go
        // through the same bounded read.
        var json = await SpecificationRemoteProtocol.ReadJsonAsync(stream, limit, token);
        if (!response.IsSuccessStatusCode)
        {
            // Fallback for error bodies that are not the JSON error shape. A 404 with an HTML page
            // keeps code "http_error" and the numeric status in its message.
            var error = new SpecificationRemoteError(
                "http_error",
                $"Specification request failed ({(int)response.StatusCode}).");
            try
            {
                error = CanonicalDesignJson.Deserialize<SpecificationRemoteError>(json);
            }
            catch (System.Text.Json.JsonException)
            {
                // Keep the status-derived diagnostic; the service may return HTML during host failure.
            }
            throw new SpecificationRemoteException(response.StatusCode, error.Code, error.Message);
        }
        // The media type is checked only on success, so an error reply with any content type still
        // reaches the exception above.
        if (response.Content.Headers.ContentType?.MediaType != "application/json")
            throw new InvalidDataException("The server did not return specification JSON.");
        // Deserialization uses the same canonical JSON settings that serialized the request.
        return CanonicalDesignJson.Deserialize<T>(json);
    }

    /// <summary>
    /// The shared receipt check for saves, history pages, tracked-draft histories and transfer
    /// imports.
    /// </summary>
    static void Validate(SpecificationRemoteCheckpoint receipt)
    {
        // A parent commit is optional, for example on a first version, but when present it must be
        // as valid as the commit itself.
        SpecificationRemoteProtocol.ValidateCommit(receipt.CommitId);
        if (receipt.ParentCommitId is not null)
            SpecificationRemoteProtocol.ValidateCommit(receipt.ParentCommitId);
        // Revisions start at 1, so a receipt with revision 0 or a negative revision, or with an
        // unknown revision hash, is refused.
        if (receipt.Revision < 1 || !receipt.RevisionHash.IsKnown)
            throw new InvalidDataException("The server returned an invalid saved version receipt.");
    }

    /// <summary>
    /// Disposes the shared HttpClient; no method of this instance should run after it.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
    }

    /// <summary>Compares an admitted code predecessor with its separately identified approved-reference record.</summary>
    public async Task<SpecificationArtifactEvaluation> EvaluateExecutionArtifactAgainstAsync(
        Guid projectId,
        string workflowId,
        SpecificationExecutionEvaluationRequest request,
        CancellationToken token = default)
    {
        // Unlike EvaluateExecutionArtifactAsync this route compares against an approved reference
        // baseline, so the reply is also checked for the baseline and schema below.
        var evaluation = await CommandAsync<SpecificationArtifactEvaluation>(
                projectId,
                workflowId,
                "/executions/evaluate-reference",
                request,
                token);
        // Round-trips through ExportBytes and Parse, so the caller gets the parsed form and not
        // the object the JSON deserializer produced.
        evaluation = SpecificationArtifactEvaluation.Parse(evaluation.ExportBytes());
        // Execution, plan, path and baseline must all echo the request, and the schema must be
        // exactly "torlavo.specification.artifact-evaluation.v3"; any other schema string is
        // refused.
        if (evaluation.Execution != request.Execution ||
            evaluation.Plan != request.Plan ||
            evaluation.Path != request.Path ||
            evaluation.Baseline != request.Baseline ||
            evaluation.Schema != "torlavo.specification.artifact-evaluation.v3")
            throw new InvalidDataException(
                "The evaluation response changed the selected reference or candidate artifact.");
        return evaluation;
    }

    /// <summary>Compares an admitted execution with its predecessor inside the same workflow.</summary>
    public async Task<SpecificationArtifactEvaluation> EvaluateExecutionArtifactAsync(
        Guid projectId,
        string workflowId,
        SpecificationExecutionArtifactRequest request,
        CancellationToken token = default)
    {
        // Same-workflow comparison, with no baseline in the request.
        var evaluation = await CommandAsync<SpecificationArtifactEvaluation>(
                projectId,
                workflowId,
                "/executions/evaluate",
                request,
                token);
        // The same Parse and ExportBytes round trip as the reference evaluation.
        evaluation = SpecificationArtifactEvaluation.Parse(evaluation.ExportBytes());
        // Only execution, plan and path are compared, since this request names no baseline.
        if (evaluation.Execution != request.Execution ||
            evaluation.Plan != request.Plan ||
            evaluation.Path != request.Path)
            throw new InvalidDataException(
                "The evaluation response changed its source or artifact.");
        return evaluation;
    }

    /// <summary>Lists current execution branch tips without unfreezing specification drafts.</summary>
    public async Task<IReadOnlyList<SpecificationExecutionBranch>> ExecutionBranchesAsync(
        Guid projectId,
        string workflowId,
        CancellationToken token = default)
    {
        // Branch tips are read by GET and only their commit ids are validated.
        var branches = await SendAsync<SpecificationExecutionBranch[]>(
            HttpMethod.Get,
            SpecificationRemoteProtocol.WorkflowPath(projectId, workflowId) + "/executions/branches",
            null,
            token);
        foreach (var branch in branches)
            SpecificationRemoteProtocol.ValidateCommit(branch.CommitId);
        return branches;
    }

    /// <summary>Reads complete per-plan history, optionally constrained to an immutable specification commit.</summary>
    public async Task<IReadOnlyList<SpecificationExecutionView>> ExecutionsAsync(
        Guid projectId,
        string workflowId,
        SpecificationExecutionQuery query,
        CancellationToken token = default)
    {
        // The query travels as a POST body, so plan and commit constraints are not placed in the
        // URL.
        var executions = await CommandAsync<SpecificationExecutionView[]>(
            projectId,
            workflowId,
            "/executions/read",
            query,
            token);
        foreach (var execution in executions)
        {
            SpecificationRemoteProtocol.ValidateWorkflow(execution.Identity.WorkflowId);
            // Every execution must come from the queried commit when one is pinned, compared without
            // regard to case, and from the queried plan.
            if (query.CommitId is not null &&
                !string.Equals(execution.Identity.CommitId, query.CommitId, StringComparison.OrdinalIgnoreCase) ||
                execution.Plan != query.Plan)
                throw new InvalidDataException("The execution response changed its source or commit.");
        }
        // Duplicate detection relies on the identity type's equality. Two runs with equal
        // identities make the distinct count smaller than the array length and fail.
        if (executions.Select(run => run.Identity).Distinct().Count() != executions.Length)
            throw new InvalidDataException("Duplicate execution identities.");
        return executions;
    }

    /// <summary>Downloads one exact artifact and verifies the server identity before anyone interprets it.</summary>
    public async Task<SpecificationExecutionArtifactBytes> ExecutionArtifactAsync(
        Guid projectId,
        string workflowId,
        SpecificationExecutionArtifactRequest request,
        CancellationToken token = default)
    {
        // The artifact bytes arrive inside JSON together with their claimed hash.
        var download = await CommandAsync<SpecificationExecutionArtifactBytes>(
            projectId,
            workflowId,
            "/executions/artifact",
            request,
            token);
        // The hash is recomputed from the received bytes, so content that does not match its
        // declared hash is refused even when execution and path match.
        if (download.Execution != request.Execution ||
            download.Path != request.Path ||
            ArtifactHash.Compute(download.Content) != download.ContentHash)
            throw new InvalidDataException("The returned execution artifact changed its identity or content.");
        // Verify runs last, after the identity and hash comparisons, before the download is handed
        // back.
        download.Verify();
        return download;
    }

    /// <summary>Reads one bounded page of the compact saved-version timeline.</summary>
    public async Task<SpecificationRemoteHistoryPage> HistoryPageAsync(
        Guid projectId,
        string workflowId,
        SpecificationHistoryQuery query,
        CancellationToken token = default)
    {
        // The query is checked against this workflow before the request is sent, so a cursor or
        // source for another workflow fails locally.
        ArgumentNullException.ThrowIfNull(query);
        query.Validate(workflowId);
        var page = await CommandAsync<SpecificationRemoteHistoryPage>(
                projectId,
                workflowId,
                "/history/page",
                query,
                token);
        // The page gets the shared checks: bounded size, no repeated or cursor commits, a
        // continuation tied to the last entry, and the caller's expected ref hash when one was
        // set.
        ValidateHistoryPage(page.Entries, page.Continuation, query);
        // The draft commit is optional, but when present it must be a valid commit.
        if (page.DraftCommit is not null)
            SpecificationRemoteProtocol.ValidateCommit(page.DraftCommit);
        // A first page (no AfterCommit) for a tracked source, or one where the server reports a
        // draft, must contain at least one version; later pages may be empty.
        if (query.AfterCommit is null && (query.TrackedSource is not null || page.DraftCommit is not null) &&
            page.Entries.Count == 0)
            throw new InvalidDataException("The selected source has no saved specification versions.");
        return page;
    }

    /// <summary>
    /// Shared by HistoryPageAsync and the paged form of OpenAsync. It rejects a page that is too
    /// large, repeats a commit, restarts at the cursor, or carries a cursor inconsistent with its
    /// contents.
    /// </summary>
    static void ValidateHistoryPage(
        IReadOnlyList<SpecificationRemoteCheckpoint> entries,
        SpecificationHistoryContinuation continuation,
        SpecificationHistoryQuery query)
    {
        // Null collections and pages of more than 32 entries are rejected before any entry is
        // examined.
        if (entries is null || continuation is null ||
            entries.Count > 32)
            throw new InvalidDataException("The saved version page is missing or too large.");
        continuation.Validate();
        // When the caller pinned a ref hash, a page from any other history state is refused, so
        // pages from different states cannot be stitched together.
        if (query.ExpectedRefHash is not null && continuation.RefHash != query.ExpectedRefHash)
            throw new InvalidDataException("The server returned a different saved version history.");
        // Ordinal comparison, so commits differing only in case count as distinct here.
        var commits = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            if (entry is null)
                throw new InvalidDataException("The saved version page contains an empty checkpoint.");
            Validate(entry);
            // An entry equal to the cursor commit means the server restarted at the item the
            // caller already had, which is treated like a repeat.
            if (!commits.Add(entry.CommitId) || entry.CommitId == query.AfterCommit)
                throw new InvalidDataException("The saved version page repeats an earlier checkpoint.");
        }
        // Trace: with 32 entries ending at commit c32, NextCommit "c32" passes, while NextCommit
        // "c31", or 31 entries with any NextCommit, fails.
        if (continuation.NextCommit is not null)
        {
            // A cursor must be accompanied by a complete bounded page.
            if (entries.Count != 32 ||
                continuation.NextCommit != entries[^1].CommitId)
                throw new InvalidDataException("The saved version page has an invalid continuation.");
        }
    }

    /// <summary>Reads the account's bounded interview resume candidates.</summary>
    public Task<IReadOnlyList<SpecificationIntakeSummary>> IntakeConversationsAsync(
        Guid project,
        string workflow,
        CancellationToken token = default)
        => SendAsync<IReadOnlyList<SpecificationIntakeSummary>>(
            HttpMethod.Get,
            SpecificationRemoteProtocol.WorkflowPath(project, workflow) + "/intake/conversations",
            null,
            token);

    /// <summary>Reads one durable conversation head by lower-case Git object identity.</summary>
    public async Task<SpecificationIntakeConversation> ReadIntakeConversationAsync(
        Guid project,
        string workflow,
        SpecificationIntakeCheckpointIdentity identity,
        CancellationToken token = default)
    {
        // The commit is validated before it is built into the URL.
        SpecificationRemoteProtocol.ValidateCommit(identity.CommitId);
        // The conversation id is formatted with "D", the hyphenated Guid form, in the path.
        var latest = await SendAsync<SpecificationRemoteIntakeConversation>(
            HttpMethod.Get,
            SpecificationRemoteProtocol.WorkflowPath(project, workflow) +
            $"/intake/conversations/{identity.ConversationId:D}/{identity.CommitId}",
            null,
            token);
        // The opened conversation, not the transport record, is what gets compared and returned.
        var conversation = latest.Open();
        // The latest head must carry exactly the requested conversation and commit identity.
        if (conversation.Latest.Identity != identity)
            throw new InvalidDataException("The server returned another saved conversation.");
        return conversation;
    }

    /// <summary>Atomically saves one exported checkpoint and returns a mutable continuation.</summary>
    public async Task<SpecificationIntakeCheckpointView> RetainIntakeAsync(
        Guid project,
        string workflow,
        SpecificationIntakeRetainRequest request,
        CancellationToken token = default)
    {
        // Posted directly through SendAsync, not CommandAsync, with the same workflow-scoped route
        // shape.
        var saved = await SendAsync<SpecificationRemoteIntakeCheckpoint>(
            HttpMethod.Post,
            SpecificationRemoteProtocol.WorkflowPath(project, workflow) + "/intake/retain",
            request,
            token);
        var view = saved.Open();
        // The saved checkpoint must have the same content hash as the one submitted, so a reply
        // for a different checkpoint is refused.
        if (view.Checkpoint.ContentHash != request.Checkpoint.ContentHash)
            throw new InvalidDataException("The server returned another interview checkpoint.");
        return view;
    }

    /// <summary>Reads the hosted capability catalogue distinctly from project/request validation.</summary>
    public Task<SpecificationHostedJobCapabilities> HostedJobCapabilitiesAsync(
        Guid projectId,
        string workflow,
        CancellationToken token = default)
        => SendAsync<SpecificationHostedJobCapabilities>(
            HttpMethod.Get,
            SpecificationRemoteProtocol.WorkflowPath(projectId, workflow) +
            "/jobs/capabilities?layout-assistance=v1",
            null,
            token);

    /// <summary>Resolves the supported layout workflow without creating a durable job.</summary>
    public async Task<SpecificationHostedRunReview> ReviewHostedRunAsync(
        Guid projectId,
        string workflow,
        SpecificationRunPlanIdentity plan,
        CancellationToken token = default)
    {
        // The plan identity itself is the body; the reply describes the request the server would
        // admit.
        var review = await CommandAsync<SpecificationHostedRunReview>(projectId, workflow,
            "/jobs/review", plan, token);
        // A fresh run must keep the caller's plan, carry a non-empty activation id and have no
        // ResumeFrom, which keeps fresh runs apart from resumes.
        if (review.Request.Plan != plan || review.Request.ActivationId == Guid.Empty ||
            review.Request.ResumeFrom is not null)
            throw new InvalidDataException("The server reviewed a different run plan.");
        // The workspace commit the server chose must be valid before the review is returned.
        SpecificationRemoteProtocol.ValidateCommit(review.Request.ProjectCommit);
        return review;
    }

    /// <summary>Resolves one clear-retry execution against the same frozen plan and exact workspace.</summary>
    public async Task<SpecificationHostedRunReview> ReviewHostedResumeAsync(
        Guid projectId,
        string workflow,
        SpecificationRunPlanIdentity plan,
        SpecificationExecutionIdentity execution,
        CancellationToken token = default)
    {
        // Plan and execution travel together in one request record.
        var review = await CommandAsync<SpecificationHostedRunReview>(
            projectId,
            workflow,
            "/jobs/review-resume",
            new SpecificationResumeReviewRequest(plan, execution),
            token);
        // The resume must name this plan and execution, use the execution's commit as its
        // workspace, and carry a non-empty activation id whose 32-digit no-hyphen form differs
        // from the execution's workflow id.
        if (review.Request.Plan != plan ||
            review.Request.ResumeFrom != execution ||
            review.Request.ProjectCommit != execution.CommitId ||
            review.Request.ActivationId == Guid.Empty ||
            review.Request.ActivationId.ToString("N") == execution.WorkflowId)
            throw new InvalidDataException("The server reviewed a different execution for resumption.");
        return review;
    }

    /// <summary>Starts an admitted response-bound job; only accepted account-owned jobs are useful.</summary>
    public async Task<SpecificationHostedJob> StartHostedRunAsync(
        Guid projectId,
        string workflow,
        SpecificationHostedRunRequest request,
        CancellationToken token = default)
    {
        // The reviewed request is sent back unchanged to start the job.
        var job = await CommandAsync<SpecificationHostedJob>(projectId, workflow,
            "/jobs/start", request, token);
        // The admitted job must carry the submitted request, compared by the request type's
        // equality, and its id must be the activation id from the review.
        if (job.Request != request || job.Id != request.ActivationId)
            throw new InvalidDataException("The admitted job differs from the reviewed request.");
        return job;
    }

    /// <summary>
    /// The array from GET is returned as the read-only list, with no per-job checks here.
    /// </summary>
    public async Task<IReadOnlyList<SpecificationHostedJob>> HostedJobsAsync(
        Guid projectId,
        string workflow,
        CancellationToken token = default)
        => await SendAsync<SpecificationHostedJob[]>(HttpMethod.Get,
            SpecificationRemoteProtocol.WorkflowPath(projectId, workflow) + "/jobs", null, token);

    /// <summary>
    /// Stop and publication retry share JobCommandAsync; only the route differs.
    /// </summary>
    public Task<SpecificationHostedJob> StopHostedRunAsync(
        Guid projectId, string workflow, Guid id, CancellationToken token = default)
        => JobCommandAsync(projectId, workflow, "/jobs/stop", id, token);

    public Task<SpecificationHostedJob> RetryHostedPublicationAsync(
        Guid projectId, string workflow, Guid id, CancellationToken token = default)
        => JobCommandAsync(projectId, workflow, "/jobs/retry-publication", id, token);

    /// <summary>
    /// Posts the bare job id as the JSON body and requires the reply to be that same job.
    /// </summary>
    async Task<SpecificationHostedJob> JobCommandAsync(
        Guid projectId, string workflow, string path, Guid id, CancellationToken token)
    {
        var job = await CommandAsync<SpecificationHostedJob>(projectId, workflow, path, id, token);
        // Both the job's own id and the activation id inside its request must equal the id sent.
        if (job.Id != id || job.Request.ActivationId != id)
            throw new InvalidDataException("The response belongs to another job.");
        return job;
    }

    /// <summary>Reads retained investigation headers without downloading every non-current analysis snapshot.</summary>
    public Task<IReadOnlyList<SpecificationResearchSummary>> ResearchCheckpointsAsync(
        Guid project,
        string workflow,
        CancellationToken token = default)
        => SendAsync<IReadOnlyList<SpecificationResearchSummary>>(
            HttpMethod.Get,
            SpecificationRemoteProtocol.WorkflowPath(project, workflow) + "/circuit/research?summary=true",
            null,
            token);

    /// <summary>Reopens one exact durable investigation by identity and immutable commit.</summary>
    public async Task<SpecificationResearchCheckpointView> ReadResearchAsync(
        Guid project,
        string workflow,
        SpecificationResearchCheckpointIdentity identity,
        CancellationToken token = default)
    {
        // The commit is validated before it is placed in the URL, beside the Guid in its
        // hyphenated form.
        SpecificationRemoteProtocol.ValidateCommit(identity.CommitId);
        var view = await SendAsync<SpecificationResearchCheckpointView>(
            HttpMethod.Get,
            SpecificationRemoteProtocol.WorkflowPath(project, workflow)
                + $"/circuit/research/{identity.Id:D}/{identity.CommitId}",
            null,
            token);
        // Export is called only for its effect and its result is discarded; any exception it
        // throws stops the read before the identity check.
        view.Checkpoint.Export();
        // Both the view's identity and the request id stored inside its checkpoint must match the
        // requested investigation.
        if (view.Identity != identity || view.Checkpoint.Request.Id != identity.Id)
            throw new InvalidDataException("The server returned another research checkpoint.");
        return view;
    }

    /// <summary>Starts or resumes an idempotent research operation over NDJSON progress frames.</summary>
    public async Task<SpecificationResearchCheckpointView> ResearchStreamingAsync(
        Guid project,
        string workflow,
        SpecificationResearchExecuteRequest command,
        SpecificationRunPlanIdentity plan,
        IProgress<string>? activity = null,
        IProgress<SpecificationCircuitProgress>? findings = null,
        IProgress<SpecificationResearchCheckpointIdentity>? checkpoints = null,
        CancellationToken token = default)
    {
        // As with circuit streaming, the linked source bounds the send and the entire frame stream
        // at three minutes, or less if the caller cancels first.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        cancellation.CancelAfter(TimeSpan.FromMinutes(3));
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(
                _webBaseUri,
                (SpecificationRemoteProtocol.WorkflowPath(project, workflow) + "/circuit/research-stream")
                .TrimStart('/')));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        request.Headers.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/vnd.torlavo.research-stream.v1+ndjson"));
        // The command is capped at 16 MiB after serialization, before any connection is made.
        var body = CanonicalDesignJson.SerializeToUtf8Bytes(command);
        if (body.Length > 16_777_216)
            throw new SpecificationPayloadTooLargeException();
        request.Content = new ByteArrayContent(body);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellation.Token).ConfigureAwait(false);
        // 128 MiB for a successful stream and 16 KiB for an error body, checked against the
        // declared length before reading.
        var limit = response.IsSuccessStatusCode ? 128 * 1024 * 1024 : 16 * 1024;
        if (response.Content.Headers.ContentLength is { } length && length > limit)
            throw new SpecificationPayloadTooLargeException();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation.Token).ConfigureAwait(false);
        // Only failures are read as a whole JSON document; successful replies are consumed frame
        // by frame below.
        if (!response.IsSuccessStatusCode)
        {
            var failure = await SpecificationRemoteProtocol.ReadJsonAsync(
                stream, limit, cancellation.Token).ConfigureAwait(false);
            var error = new SpecificationRemoteError(
                "http_error", $"Specification request failed ({(int)response.StatusCode}).");
            try
            {
                error = CanonicalDesignJson.Deserialize<SpecificationRemoteError>(failure);
            }
            catch (System.Text.Json.JsonException)
            {
                // HTML failures must retain a useful HTTP diagnostic rather than becoming protocol errors.
            }
            throw new SpecificationRemoteException(response.StatusCode, error.Code, error.Message);
        }
        // The reply must be the research NDJSON type, not the circuit stream type and not plain
        // JSON.
        if (response.Content.Headers.ContentType?.MediaType !=
            "application/vnd.torlavo.research-stream.v1+ndjson")
            throw new InvalidDataException(
                "The server did not return the supported durable research stream.");
        // Holds the most recent terminal frame that passed its checks; a later terminal frame
        // replaces it.
        SpecificationResearchCheckpointView? result = null;
        await foreach (var frame in SpecificationResearchStreamProtocol.ReadAsync(stream, cancellation.Token)
                           .ConfigureAwait(false))
        {
            // Findings are forwarded only when they belong to the plan the caller named.
            if (frame.Findings is { } usefulFindings)
            {
                if (usefulFindings.Plan != plan)
                    throw new InvalidDataException("The research update belongs to another frozen plan.");
                findings?.Report(usefulFindings);
            }
            // Each checkpoint announced mid-stream must belong to this command's investigation
            // before observers see it, so a caller can record where to resume.
            if (frame.Checkpoint is { } checkpoint)
            {
                if (checkpoint.Id != command.Id)
                    throw new InvalidDataException("The server retained another investigation.");
                checkpoints?.Report(checkpoint);
            }
            // A terminal frame must name this investigation and this frozen plan.
            if (frame.Result is { } terminal)
            {
                if (terminal.Identity.Id != command.Id || terminal.Checkpoint.Request.Plan != plan)
                    throw new InvalidDataException(
                        "The server returned another investigation or frozen plan.");
                // When the command starts a new investigation, the client rebuilds the expected
                // request from its id, plan, message, history and the hash of any previous
                // checkpoint, and requires the same content hash. Resumes carry no Start and skip
                // this check.
                if (command.Start is { } start && new SpecificationResearchRequest(
                        command.Id,
                        plan,
                        start.Message,
                        start.History,
                        start.Previous is null
                            ? null
                            : ArtifactHash.Compute(start.Previous.Export()).ToString())
                    .ContentHash != terminal.Checkpoint.Request.ContentHash)
                    throw new InvalidDataException("The server changed the original research request.");
                // Stored rather than returned at once, so later activity frames are still
                // reported.
                result = terminal;
            }
            if (frame.Activity.Length > 0)
                activity?.Report(frame.Activity);
        }
        // A stream that ends without a terminal frame fails even if checkpoints were reported
        // along the way.
        return result ?? throw new EndOfStreamException(
            "The research stream has no terminal response.");
    }

    /// <summary>Reads compact headers for durable frozen work packages.</summary>
    public async Task<IReadOnlyList<SpecificationRunPlanSummary>> RunPlansAsync(
        Guid projectId,
        string workflowId,
        CancellationToken token = default)
    {
        // Run headers are read by GET with no query.
        var runs = await SendAsync<SpecificationRunPlanSummary[]>(
                HttpMethod.Get,
                SpecificationRemoteProtocol.WorkflowPath(projectId, workflowId) + "/runs",
                null,
                token);
        foreach (var run in runs)
        {
            // Each run's commit must be valid before the run is accepted.
            SpecificationRemoteProtocol.ValidateCommit(run.Identity.CommitId);
            // Every run must belong to the requested workflow, and its identity's run id must
            // match its plan's run id.
            if (run.Plan.WorkflowId != workflowId || run.Identity.RunId != run.Plan.RunId)
                throw new InvalidDataException("A returned run belongs to a different source or identity.");
        }
        // Run ids must be unique across the whole list; two headers sharing an id fail together.
        if (runs.Select(run => run.Identity.RunId).Distinct().Count() != runs.Length)
            throw new InvalidDataException("The server returned duplicate run identities.");
        return runs;
    }

    /// <summary>Reads one exact self-identified frozen context plan.</summary>
    public async Task<SpecificationRemoteRunPlan> ReadRunPlanAsync(
        Guid projectId,
        string workflowId,
        SpecificationRunPlanIdentity identity,
        CancellationToken token = default)
    {
        // The identity is the POST body; the reply must identify itself as the same plan.
        var run = await CommandAsync<SpecificationRemoteRunPlan>(
                projectId,
                workflowId,
                "/runs/read",
                identity,
                token);
        // The run is opened before its identity and plan are read.
        run.Open();
        // The identity and the plan's workflow must both match what was requested.
        if (run.Identity != identity || run.Plan.WorkflowId != workflowId)
            throw new InvalidDataException("The server returned another run plan.");
        return run;
    }

    /// <summary>Creates one immutable chain-head work package by explicit operation identity.</summary>
    public async Task<SpecificationRemoteRunPlan> CreateRunPlanAsync(
        Guid projectId,
        string workflowId,
        SpecificationRunPlanRequest request,
        CancellationToken token = default)
    {
        // The request's OperationId becomes the run id, so repeating the same operation refers to
        // the same run.
        var run = await CommandAsync<SpecificationRemoteRunPlan>(
                projectId,
                workflowId,
                "/runs/create",
                request,
                token);
        run.Open();
        // Beyond the id and workflow, the stored plan must serialize to the same canonical JSON as
        // the submitted plan, so any field the server altered is caught.
        if (run.Identity.RunId != request.OperationId || run.Plan.WorkflowId != workflowId ||
            CanonicalDesignJson.Serialize(run.Plan) != CanonicalDesignJson.Serialize(request.Plan))
            throw new InvalidDataException("The saved run differs from the reviewed request.");
        return run;
    }

    /// <summary>Searches read-only specification sources for an authenticated logged-in client.</summary>
    public async Task<SpecificationSourceCatalogPage> SearchAsync(
        SpecificationSourceCatalogQuery query,
        CancellationToken cancellationToken = default)
    {
        // The source catalogue is not project- or workflow-scoped, so the route is a fixed path
        // and the query is validated locally first.
        query.Validate();
        var response = await SendAsync<SpecificationSourceCatalogPage>(
                HttpMethod.Post,
                "/api/specifications/v1/source-catalog/search",
                query,
                cancellationToken);
        // The page validates itself against the query that produced it.
        response.Validate(query);
        return response;
    }

    /// <summary>Reads one immutable fully caption-bound source from the catalogue.</summary>
    public async Task<SpecificationCatalogSource> ReadAsync(
        SpecificationSourceCatalogRead request,
        CancellationToken cancellationToken = default)
    {
        // The read request is validated locally before any network call.
        request.Validate();
        var response = await SendAsync<SpecificationCatalogSource>(
                HttpMethod.Post,
                "/api/specifications/v1/source-catalog/read",
                request,
                cancellationToken);
        // The document validates itself before its id and file name are compared.
        response.Validate();
        // A "pdf" request must yield a ".pdf" file and any other format an ".md" file. The
        // comparison is case-sensitive, so "spec.PDF" does not satisfy a "pdf" request.
        if (response.Id != request.Id || Path.GetExtension(response.FileName) !=
            (request.Format == "pdf" ? ".pdf" : ".md"))
            throw new InvalidDataException("The service returned a different catalogue document.");
        return response;
    }

    /// <summary>Lists detached final documents explicitly shared by other users for this workflow.</summary>
    public async Task<IReadOnlyList<SpecificationTrackedDraft>> TrackedDraftsAsync(
        Guid projectId,
        string workflowId,
        CancellationToken token = default)
    {
        // Shared sources are read by GET and checked with the same rules the catalogue applies to
        // embedded draft lists.
        var sources = await SendAsync<SpecificationTrackedDraft[]>(
                HttpMethod.Get,
                SpecificationRemoteProtocol.WorkflowPath(projectId, workflowId) + "/tracked-drafts",
                null,
                token);
        // Enforces the list bound, per-source field bounds and strictly ascending references
        // before anything is returned.
        ValidateTrackedDrafts(workflowId, sources);
        return sources;
    }

    /// <summary>Reads one visible source through its exact frozen or journey identity, not a mutable ref.</summary>
    public async Task<SpecificationRemoteSnapshot> ReadTrackedDraftAsync(
        Guid projectId,
        string workflowId,
        SpecificationTrackedDraftIdentity source,
        CancellationToken token = default)
    {
        // The source identity is checked against this workflow before it is sent.
        ArgumentNullException.ThrowIfNull(source);
        source.Validate(workflowId);
        var snapshot = await CommandAsync<SpecificationRemoteSnapshot>(
            projectId,
            workflowId,
            "/tracked-drafts/read",
            source,
            token);
        // Opening comes before the commit comparison.
        snapshot.Open();
        // Unlike ReadAsync, this comparison is exact and case-sensitive.
        if (snapshot.CommitId != source.CommitId)
            throw new InvalidDataException("The server returned a different cloned draft.");
        return snapshot;
    }

    /// <summary>Copies one visible final draft as a new source-labelled journey.</summary>
    public Task<SpecificationRemoteCheckpoint> ContinueTrackedDraftAsync(
        Guid projectId,
        string workflowId,
        SpecificationContinueTrackedDraftRequest request,
        CancellationToken token = default)
        => SaveAsync(projectId, workflowId, "/tracked-drafts/continue", request, token);

    /// <summary>Reads a bounded published specification chain by frozen or journey source identity.</summary>
    public async Task<IReadOnlyList<SpecificationRemoteCheckpoint>> TrackedDraftHistoryAsync(
        Guid projectId,
        string workflowId,
        SpecificationTrackedDraftIdentity source,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        source.Validate(workflowId);
        // The history comes back as a plain array of receipts.
        var history = await CommandAsync<SpecificationRemoteCheckpoint[]>(
            projectId,
            workflowId,
            "/tracked-drafts/history",
            source,
            token);
        // Between 1 and 10,000 entries, with the newest first: for source commit c9, the first
        // entry must be c9. An empty array fails.
        if (history is null || history.Length is 0 or > 10_000 ||
            history[0]?.CommitId != source.CommitId)
            throw new InvalidDataException("The cloned draft history does not match its source.");
        // Each receipt must be non-null and pass the shared Validate checks.
        foreach (var checkpoint in history)
        {
            if (checkpoint is null)
                throw new InvalidDataException("The cloned draft history contains an empty checkpoint.");
            Validate(checkpoint);
        }
        return history;
    }

    /// <summary>
    /// Shared by CatalogAsync and TrackedDraftsAsync. It bounds the list, bounds each source's
    /// fields, requires ascending references and checks each source's ties to the workflow.
    /// </summary>
    static void ValidateTrackedDrafts(
        string workflow,
        IReadOnlyList<SpecificationTrackedDraft> sources)
    {
        // At most 16 sources, the same page bound the catalogue uses for entries.
        if (sources is null || sources.Count > 16)
            throw new InvalidDataException("The cloned draft source list is invalid.");
        string? previous = null;
        foreach (var source in sources)
        {
            // A null source yields a null identity, which the pattern below rejects before source!
            // is dereferenced.
            var identity = source?.Identity;
            // References run from 1 to 512 characters, commits from 1 to 40, product names from 1
            // to 201 and issues to at most 1000. References must rise strictly in ordinal order,
            // so duplicates fail.
            if (identity?.Reference is not { Length: > 0 and <= 512 } ||
                identity.CommitId is not { Length: > 0 and <= 40 } ||
                source!.ProductName is not { Length: > 0 and <= 201 } ||
                source.Issue?.Length > 1000 ||
                previous is not null && string.CompareOrdinal(previous, identity.Reference) >= 0)
                throw new InvalidDataException("The cloned draft source identities are inconsistent.");
            // A source without an Issue must have an identity valid for this workflow and a
            // positive revision with a known hash. A source with an Issue must instead be a remote
            // draft ref for this workflow: for workflow "w1", "refs/remotes/a/spec-drafts/w1"
            // passes.
            if (source.Issue is null)
            {
                identity.Validate(workflow);
                if (source.Revision is not > 0 || source.RevisionHash is not { IsKnown: true })
                    throw new InvalidDataException("The cloned draft source has no valid revision.");
            }
            else if (!identity.Reference.StartsWith("refs/remotes/", StringComparison.Ordinal) ||
                     !identity.Reference.EndsWith("/spec-drafts/" + workflow, StringComparison.Ordinal))
                throw new InvalidDataException("The cloned draft belongs to a different workflow.");
            // Advances the ordering anchor to this reference.
            previous = identity.Reference;
        }
    }

    /// <summary>
    /// Streams a transfer envelope as request content without building the whole body in memory,
    /// using SpecificationTransferProtocol to write it.
    /// </summary>
    sealed class TransferContent : HttpContent
    {
        readonly SpecificationTransferEnvelope _envelope;
        readonly long _length;

        public TransferContent(SpecificationTransferEnvelope envelope)
        {
            _envelope = envelope;
            // The length is fixed at construction: 4 bytes plus the encoded header plus the
            // bundle. It must equal what WriteAsync writes, because TryComputeLength reports it as
            // the Content-Length.
            _length = 4 +
                SpecificationTransferProtocol.EncodeHeader(envelope.Header).Length + envelope.Bundle.Length;
            // The binary media type that the server's transfer routes work with.
            Headers.ContentType = new MediaTypeHeaderValue("application/vnd.torlavo.specification-transfer");
        }

        /// <summary>
        /// The overload without a token cannot observe cancellation, so it passes None.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context)
            => SpecificationTransferProtocol.WriteAsync(
                stream,
                _envelope.Header,
                _envelope.Bundle,
                CancellationToken.None);

        /// <summary>
        /// The token-aware overload passes the cancellation token through to the writer.
        /// </summary>
        protected override Task SerializeToStreamAsync(
            Stream stream,
            System.Net.TransportContext? context,
            CancellationToken cancellationToken)
            => SpecificationTransferProtocol.WriteAsync(
                stream,
                _envelope.Header,
                _envelope.Bundle,
                cancellationToken);

        /// <summary>
        /// Returning true with the precomputed length lets HttpClient send a Content-Length header
        /// instead of chunked encoding.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = _length;
            return true;
        }
    }

    /// <summary>
    /// Builds an authenticated POST for a transfer route. Callers add the Accept header and
    /// content, which differ between export and import.
    /// </summary>
    HttpRequestMessage TransferRequest(Guid projectId, string workflowId, string route)
    {
        return new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(_webBaseUri, (SpecificationRemoteProtocol.WorkflowPath(projectId, workflowId) + route)
                .TrimStart('/')))
        {
            Headers =
            {
                Authorization = new AuthenticationHeaderValue("Bearer", _apiKey),
            },
        };
    }

    /// <summary>
    /// Transfer calls read success bodies in their own formats, so only the failure path is shared.
    /// It returns when the status succeeded and otherwise always throws.
    /// </summary>
    static async Task RequireTransferSuccessAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;
        // Error bodies declaring more than 16 KiB are refused without being read.
        if (response.Content.Headers.ContentLength is > 16 * 1024)
            throw new SpecificationPayloadTooLargeException();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // The same 16 KiB limit is passed to the JSON read for replies with no declared length.
        var json = await SpecificationRemoteProtocol.ReadJsonAsync(stream, 16 * 1024, cancellationToken);
        // Fallback for error bodies that are not JSON: for a 502, code "http_error" and
        // "Specification transfer failed (502).".
        var error = new SpecificationRemoteError(
            "http_error",
            $"Specification transfer failed ({(int)response.StatusCode}).");
        try
        {
            error = CanonicalDesignJson.Deserialize<SpecificationRemoteError>(json);
        }
        catch (System.Text.Json.JsonException)
        {
            // HTML hosting/proxy failures have a status line but no JSON diagnostic.
        }
        throw new SpecificationRemoteException(response.StatusCode, error.Code, error.Message);
    }

    /// <summary>Downloads the caller's pristine draft bundle for one exact current saved version.</summary>
    public async Task<SpecificationTransferEnvelope> ExportTransferAsync(
        Guid projectId,
        string workflowId,
        SpecificationTransferExportRequest command,
        CancellationToken cancellationToken = default)
    {
        // Export sends JSON and expects the binary transfer type back.
        using var request = TransferRequest(
            projectId,
            workflowId,
            "/transfer/export");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(
            "application/vnd.torlavo.specification-transfer"));
        var body = CanonicalDesignJson.SerializeToUtf8Bytes(command);
        // The export command is small; more than 4 KiB of serialized JSON is refused before
        // sending.
        if (body.Length > 4 * 1024)
            throw new SpecificationPayloadTooLargeException();
        request.Content = new ByteArrayContent(body);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // Non-success statuses throw here, before the media type is checked.
        await RequireTransferSuccessAsync(response, cancellationToken);
        if (response.Content.Headers.ContentType?.MediaType !=
            "application/vnd.torlavo.specification-transfer")
            throw new InvalidDataException("The server did not return a binary specification transfer.");
        // A declared length above 80 MiB plus 4 bytes is refused before the stream is opened.
        if (response.Content.Headers.ContentLength is > 80 * 1024 * 1024 + 4)
            throw new SpecificationPayloadTooLargeException();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // Only the header is read first, so the request match can be checked before the bundle is
        // read.
        var exportHeader = await SpecificationTransferProtocol.ReadHeaderAsync(
            stream,
            cancellationToken);
        // The header must be an export for this project, account and operation, and for this
        // workflow. Both the expected commit and the manifest's draft commit must equal the commit
        // the caller expected.
        if (exportHeader.Kind != "export" ||
            exportHeader.ProjectId != projectId ||
            exportHeader.ActorId != command.ActorId ||
            exportHeader.OperationId != command.OperationId ||
            exportHeader.Manifest.WorkflowId != workflowId ||
            exportHeader.ExpectedCommit != command.ExpectedCommit ||
            exportHeader.Manifest.DraftCommit != command.ExpectedCommit)
            throw new InvalidDataException(
                "The downloaded transfer differs from the requested project, account or saved version.");
        // The bundle is read only after the header has matched the request.
        return await SpecificationTransferProtocol.ReadBundleAsync(
            stream,
            exportHeader,
            cancellationToken);
    }

    /// <summary>Reviews then imports a final reserved-file background journey without touching live Design JSON.</summary>
    public async Task<SpecificationGitTransferResult> ImportTransferAsync(
        Guid projectId,
        string workflowId,
        SpecificationTransferEnvelope envelope,
        CancellationToken cancellationToken = default)
    {
        // The envelope is checked locally before any request is built.
        SpecificationTransferProtocol.ValidateHeader(envelope.Header);
        // Only import envelopes for this project and workflow may be sent; an export envelope
        // passed back unchanged is refused here.
        if (envelope.Header.Kind != "import" ||
            envelope.Header.ProjectId != projectId ||
            envelope.Header.Manifest.WorkflowId != workflowId)
            throw new InvalidDataException("The reviewed transfer targets a different project or workflow.");
        using var request = TransferRequest(
            projectId,
            workflowId,
            "/transfer/import");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The envelope streams through TransferContent, which also supplies the Content-Length and
        // media type.
        request.Content = new TransferContent(envelope);
        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // Failures throw here before the receipt's media type is examined.
        await RequireTransferSuccessAsync(response, cancellationToken);
        if (response.Content.Headers.ContentType?.MediaType != "application/json")
            throw new InvalidDataException("The server did not return a transfer receipt.");
        // A receipt declaring more than 128 MiB is refused; the same bound is passed to the JSON
        // read.
        if (response.Content.Headers.ContentLength is > 128 * 1024 * 1024)
            throw new SpecificationPayloadTooLargeException();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var receipt = CanonicalDesignJson.Deserialize<SpecificationGitTransferResult>(
            await SpecificationRemoteProtocol.ReadJsonAsync(
                stream,
                128 * 1024 * 1024,
                cancellationToken));
        // The receipt's checkpoint passes the shared saved-version checks before it is compared
        // with the envelope.
        Validate(receipt.Checkpoint);
        // The receipt must name the submitted operation and the reviewed manifest hash, and its
        // checkpoint commit must be the manifest's draft commit, so the import is tied to the
        // exact content submitted.
        if (receipt.OperationId != envelope.Header.OperationId ||
            receipt.ManifestHash != envelope.Header.ReviewedManifestHash ||
            receipt.Checkpoint.CommitId != envelope.Header.Manifest.DraftCommit)
            throw new InvalidDataException(
                "The transfer receipt differs from the submitted operation and exact content.");
        return receipt;
    }
}
