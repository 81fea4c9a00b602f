/*
 * Reads, prepares and authorizes placement packages for one component revision through the cloud
 * transport, and downloads the assets listed in a package. Every server answer goes through
 * NormalizeResponse and NormalizeDecision. These recompute the policy outcome from the returned
 * rule snapshots and check ids, content key, operation and policy versions against what the caller
 * expected. Any mismatch becomes a library_package_invalid error instead of a partly trusted
 * result. Prepare only builds a command stamped with this instance's identity and the context.
 * SubmitPrepareAsync sends it, handing that identity and context back to the command's
 * RequireBinding.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Prepares component policy evidence and downloads only assets content-addressed by that exact response.
/// </summary>
public sealed class LibraryPackageClient : ILibraryPackageClient
{
    /// <summary>
    /// Shared by every request and response through Options. Responses with unknown properties or
    /// non-exact enum strings fail to deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions WireJson = CreateJsonOptions();
    private readonly CloudTransport _transport;
    /// <summary>
    /// A fresh object for each client instance. It is stored in every command that Prepare builds
    /// and passed to RequireBinding when the command is submitted.
    /// </summary>
    private readonly object _identity;

    public LibraryPackageClient(CloudTransport transport)
    {
        _transport = transport;
        _identity = new();
    }

    public Task<LibraryPreparationResponse> ReadPlacementPackageAsync(LibraryContext context, Guid componentId, Guid revisionId, string? expectedContentKey = null, CancellationToken cancellationToken = default) => ReadPackageAsync(context, componentId, revisionId, expectedContentKey, LibraryPackagePurpose.ClipboardPlacement, cancellationToken);
    public Task<LibraryPreparationResponse> ReadHttpLibraryPackageAsync(LibraryContext context, Guid componentId, Guid revisionId, string? expectedContentKey = null, CancellationToken cancellationToken = default) => ReadPackageAsync(context, componentId, revisionId, expectedContentKey, LibraryPackagePurpose.NativeHttp, cancellationToken);

    /// <summary>
    /// Reads a package with GET, without caller-supplied versions. The versions reported in the
    /// response are checked with RequireVersions and then become the expected versions for
    /// NormalizeResponse. The NativeHttp purpose is checked as CopyForPlacement, and clipboard
    /// placement as PreparePlacement.
    /// </summary>
    private async Task<LibraryPreparationResponse> ReadPackageAsync(LibraryContext context, Guid componentId, Guid revisionId, string? expectedContentKey, LibraryPackagePurpose purpose, CancellationToken cancellationToken)
    {
        context = RequireContext(context);
        RequireIds(componentId, revisionId);
        // A null key means the check falls back to the key the server returns. A malformed
        // non-null key is rejected before any request is sent.
        if (expectedContentKey is not null && !LibraryPackageValidation.Digest(expectedContentKey)) throw InvalidInput();
        var response = await _transport.SendAsync<LibraryPreparationResponse>(HttpMethod.Get, RevisionPath(componentId, revisionId, purpose == LibraryPackagePurpose.NativeHttp ? "http-library-package" : "placement-package", context), null, cancellationToken, null, Options());
        var decision = response?.Decision;
        if (decision is null || !LibraryPackageValidation.Digest(decision.ContentKey)) throw InvalidResponse();
        // Bad versions here come from the server, so the input error from RequireVersions is
        // turned into an invalid-response error.
        try { RequireVersions(context, decision.Versions.OrganizationVersion, decision.Versions.ProjectVersion); }
        catch (PluginException) { throw InvalidResponse(); }
        // When the caller gave no key, the decision's own key is used. The content-key comparison
        // then only confirms internal consistency.
        return NormalizeResponse(
            response!,
            context,
            componentId,
            revisionId,
            expectedContentKey ?? decision.ContentKey,
            purpose == LibraryPackagePurpose.NativeHttp ? LibraryPolicyOperation.CopyForPlacement : LibraryPolicyOperation.PreparePlacement,
            decision.Versions.OrganizationVersion,
            decision.Versions.ProjectVersion);
    }

    public LibraryPrepareCommand Prepare(LibraryContext context, Guid componentId, Guid revisionId, string expectedContentKey, long expectedOrganizationVersion, long expectedProjectVersion, string? idempotencyKey = null) => PrepareFor(context, componentId, revisionId, expectedContentKey, expectedOrganizationVersion, expectedProjectVersion, idempotencyKey, LibraryPackagePurpose.ClipboardPlacement);
    public LibraryPrepareCommand PrepareHttpLibrary(LibraryContext context, Guid componentId, Guid revisionId, string expectedContentKey, long expectedOrganizationVersion, long expectedProjectVersion, string? idempotencyKey = null) => PrepareFor(context, componentId, revisionId, expectedContentKey, expectedOrganizationVersion, expectedProjectVersion, idempotencyKey, LibraryPackagePurpose.NativeHttp);

    /// <summary>
    /// Builds the command locally without any network call. Versions and content key must already
    /// be known, typically from an earlier package read.
    /// </summary>
    private LibraryPrepareCommand PrepareFor(LibraryContext context, Guid componentId, Guid revisionId, string expectedContentKey, long expectedOrganizationVersion, long expectedProjectVersion, string? idempotencyKey, LibraryPackagePurpose purpose)
    {
        context = RequireContext(context);
        RequireIds(componentId, revisionId);
        RequireVersions(context, expectedOrganizationVersion, expectedProjectVersion);
        if (!LibraryPackageValidation.Digest(expectedContentKey)) throw InvalidInput();
        // A generated key is "prepare-" plus a 32-digit hex GUID, giving 40 characters, well
        // inside the 1 to 100 limit. A caller-supplied key may contain only ASCII letters, digits
        // and the characters - . : _.
        idempotencyKey ??= "prepare-" + Guid.NewGuid().ToString("N");
        if (idempotencyKey.Length is < 1 or > 100 || idempotencyKey.Any(static c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or ':' or '_'))) throw InvalidInput();
        // The body is serialized now with the wire options, so its properties go out as
        // expectedOrganizationVersion and expectedProjectVersion. Resending the same command
        // reuses both the payload and the idempotency key.
        var payload = JsonSerializer.SerializeToElement(new PrepareBody(expectedOrganizationVersion, expectedProjectVersion), WireJson);
        return new LibraryPrepareCommand(_identity, context, componentId, revisionId, expectedContentKey, expectedOrganizationVersion, expectedProjectVersion, idempotencyKey, payload, purpose);
    }

    /// <summary>
    /// Posts to prepare or prepare-http-library, depending on the command's purpose. Either way the
    /// response is checked as PreparePlacement against the key and versions the command was built
    /// with.
    /// </summary>
    public async Task<LibraryPreparationResponse> SubmitPrepareAsync(LibraryContext context, LibraryPrepareCommand command, CancellationToken cancellationToken = default)
    {
        context = RequireContext(context);
        if (command is null) throw InvalidInput();
        command.RequireBinding(_identity, context);
        var response = await _transport.SendAsync<LibraryPreparationResponse>(HttpMethod.Post, RevisionPath(command.ComponentId, command.RevisionId, command.Purpose == LibraryPackagePurpose.NativeHttp ? "prepare-http-library" : "prepare", context), command.Payload, cancellationToken, null, Options(command.IdempotencyKey));
        return NormalizeResponse(response, context, command.ComponentId, command.RevisionId, command.ExpectedContentKey, LibraryPolicyOperation.PreparePlacement, command.ExpectedOrganizationVersion, command.ExpectedProjectVersion);
    }

    /// <summary>
    /// Asks the server to authorize copying a package the caller already holds. The package is
    /// normalized first, and its identity fields form the binding sent in the body.
    /// </summary>
    public async Task<LibraryPreparationResponse> AuthorizeCopyAsync(LibraryContext context, LibraryPlacementPackage package, long expectedOrganizationVersion, long expectedProjectVersion, CancellationToken cancellationToken = default)
    {
        context = RequireContext(context);
        RequireVersions(context, expectedOrganizationVersion, expectedProjectVersion);
        package = NormalizePackage(package, context);
        var binding = new LibraryCopyBinding(package.ContentKey, package.MaterializationId, package.ValidatorVersion, package.EngineeringFingerprint, package.ManifestSha256);
        var response = NormalizeResponse(await _transport.SendAsync<LibraryPreparationResponse>(HttpMethod.Post, RevisionPath(package.ComponentId, package.RevisionId, "authorize-copy", context), new CopyBody(expectedOrganizationVersion, expectedProjectVersion, binding), cancellationToken, null, Options()), context, package.ComponentId, package.RevisionId, package.ContentKey, LibraryPolicyOperation.CopyForPlacement, expectedOrganizationVersion, expectedProjectVersion);
        // A response with no package, such as a blocked one, skips this comparison. A returned
        // package that differs in any compared field is treated as a conflict, and the caller has
        // to prepare again.
        if (response.Package is not null && !SamePackage(package, response.Package)) throw new PluginException("The prepared component package changed. Prepare and verify its current revision again.", errorCode: "library_preparation_conflict");
        return response;
    }

    public Task<CloudDownloadResult> DownloadAssetAsync(LibraryContext context, LibraryPlacementPackage package, LibraryPlacementPackageAsset asset, Stream stagingDestination, CancellationToken cancellationToken = default) => DownloadForAsync(context, package, asset, stagingDestination, LibraryPackagePurpose.ClipboardPlacement, cancellationToken);
    public Task<CloudDownloadResult> DownloadHttpLibraryAssetAsync(LibraryContext context, LibraryPlacementPackage package, LibraryPlacementPackageAsset asset, Stream stagingDestination, CancellationToken cancellationToken = default) => DownloadForAsync(context, package, asset, stagingDestination, LibraryPackagePurpose.NativeHttp, cancellationToken);

    /// <summary>
    /// The asset must be the package's own entry for that id and equal to it under !=. With
    /// duplicate ids, SingleOrDefault throws instead of returning. The destination stream must be
    /// writable.
    /// </summary>
    private async Task<CloudDownloadResult> DownloadForAsync(LibraryContext context, LibraryPlacementPackage package, LibraryPlacementPackageAsset asset, Stream stagingDestination, LibraryPackagePurpose purpose, CancellationToken cancellationToken)
    {
        context = RequireContext(context);
        package = NormalizePackage(package, context);
        if (asset is null || stagingDestination is not { CanWrite: true } || package.Assets.SingleOrDefault(candidate => candidate.AssetId == asset.AssetId) is not { } selected || selected != asset) throw InvalidInput();
        var relative = $"materializations/{package.MaterializationId:D}/assets/{asset.AssetId:D}";
        var path = RevisionPath(package.ComponentId, package.RevisionId, relative, context);
        // RevisionPath already adds a query when an organization or project is selected. So the
        // purpose flag is joined with & in that case and with ? otherwise.
        if (purpose == LibraryPackagePurpose.NativeHttp) path += path.Contains('?') ? "&purpose=nativeHttp" : "?purpose=nativeHttp";
        // The size argument is never below 1; for example, a declared size of 0 passes 1. The
        // exact byte count is checked afterwards anyway.
        var result = await _transport.DownloadToAsync(path, stagingDestination, Math.Max(1, asset.SizeBytes), asset.PlainSha256, cancellationToken);
        if (result.BytesWritten != asset.SizeBytes) throw new PluginException("The downloaded component asset does not match its declared size.", errorCode: "integrity_failure");
        return result;
    }

    /// <summary>
    /// Every call in this class passes PreparePlacement or CopyForPlacement. So any JobId, an empty
    /// GUID, or a needsFootprintSelection or failed state is rejected at once. That leaves ready,
    /// blocked and pending answers without a job.
    /// </summary>
    private static LibraryPreparationResponse NormalizeResponse(LibraryPreparationResponse response, LibraryContext context, Guid componentId, Guid revisionId, string contentKey, LibraryPolicyOperation operation, long organizationVersion, long projectVersion)
    {
        if (response is null || response.SchemaVersion != 1 || response.State is not ("ready" or "blocked" or "pending" or "needsFootprintSelection" or "failed") || (response.JobId == Guid.Empty || ((operation is LibraryPolicyOperation.PreparePlacement or LibraryPolicyOperation.CopyForPlacement) && response is { JobId: not null } or { State: "needsFootprintSelection" or "failed" }))) throw InvalidResponse();
        var decision = NormalizeDecision(response.Decision, context, componentId, revisionId, contentKey, operation, organizationVersion, projectVersion);
        // The package is validated against the caller's ids and expected key, not against its own
        // fields.
        var package = response.Package is null ? null : LibraryPackageValidation.Normalize(response.Package, context, componentId, revisionId, contentKey);
        // A ready answer must carry a package and an allowed decision, and must not also ask for a
        // draft review record.
        if (response.State == "ready" && (package is null || !decision.IsAllowed || decision.RequiresDraftReviewRecord || response.JobId is not null)) throw InvalidResponse();
        // Only ready answers may carry a package. A blocked answer must have a decision that is
        // not allowed.
        if (response.State != "ready" && package is not null || response.State == "blocked" && (decision.IsAllowed || response.JobId is not null) || response.State is ("needsFootprintSelection" or "failed") && response.JobId is null) throw InvalidResponse();
        // The caller receives the normalized copies in place of the raw decision and package.
        return response with { Decision = decision, Package = package };
    }

    /// <summary>
    /// Checks the decision against the request and recomputes the allow and draft-review results
    /// from the rule snapshots.
    /// </summary>
    private static LibraryUseDecision NormalizeDecision(LibraryUseDecision decision, LibraryContext context, Guid componentId, Guid revisionId, string contentKey, LibraryPolicyOperation operation, long organizationVersion, long projectVersion)
    {
        // Among these checks: when ReviewAppliesToExactRevision is true, ReviewStatus must be
        // present and not None. Rules must hold exactly one snapshot for each LibraryPolicyRule
        // member, with no nulls and no repeats. Findings and errors are each capped at 64.
        if (decision is null || decision.SchemaVersion != 1 || !LibraryPackageValidation.Digest(decision.ContentKey) || decision.ComponentId != componentId || decision.RevisionId != revisionId || decision.ContentKey != contentKey || decision.Operation != operation || !Enum.IsDefined(decision.Operation) || decision.Versions.OrganizationVersion != organizationVersion || decision.Versions.ProjectVersion != projectVersion || !Enum.IsDefined(decision.LifecycleStatus) || (decision.ReviewStatus is not null && !Enum.IsDefined(decision.ReviewStatus.Value)) || !(decision.ReviewStatus is not null && decision.ReviewStatus.Value != LibraryReviewStatus.None || !decision.ReviewAppliesToExactRevision) || decision.Findings is null || decision.Findings.Count > 64 || decision.Errors is null || decision.Errors.Count > 64 || decision.Rules is null || decision.Rules.Count != Enum.GetValues<LibraryPolicyRule>().Length || decision.Rules.Any(static rule => rule is null) || decision.Rules.Select(static rule => rule.Rule).Distinct().Count() != decision.Rules.Count) throw InvalidResponse();
        var rules = decision.Rules.Select(rule => NormalizeRule(rule, context)).ToArray();
        // Every rule is known to be present, so the byRule lookups below cannot miss.
        var byRule = rules.ToDictionary(static rule => rule.Rule);
        // A finding may not name a disabled rule. It must be blocking exactly when its rule is
        // enforced, so a finding under an Always rule that claims to be non-blocking is rejected.
        foreach (var finding in decision.Findings) if (finding is null || !Enum.IsDefined(finding.Rule) || !Enum.IsDefined(finding.Code) || !Text(finding.Message, 2000) || byRule[finding.Rule].Mode == LibraryPolicyMode.Disabled || finding.IsBlocking != Enforced(byRule[finding.Rule])) throw InvalidResponse();
        foreach (var error in decision.Errors) if (error is null || !Enum.IsDefined(error.Code) || error.Rule is { } rule && !Enum.IsDefined(rule) || !Text(error.Message, 2000)) throw InvalidResponse();
        // Allowed means no errors and no blocking finding, whatever the server claimed.
        var allowed = decision.Errors.Count == 0 && !decision.Findings.Any(static finding => finding.IsBlocking);
        var requirement = byRule[LibraryPolicyRule.ReviewFieldRequirement];
        // Values[0] is safe here because NormalizeRule required exactly one value for this rule.
        var missingReview = Enforced(requirement) && requirement.Values[0] == "required" && decision.ReviewStatus is null;
        // A draft review record is needed only when preparing, the review is missing and there are
        // no errors.
        var draftRequired = operation == LibraryPolicyOperation.PreparePlacement && missingReview && decision.Errors.Count == 0;
        // The server's two flags must equal the recomputed ones. An allowed decision must also not
        // be missing a required review, fall below the placement minimum, or have a lifecycle
        // status whose camel-case name is in an enforced restriction list.
        if (decision.IsAllowed != allowed || decision.RequiresDraftReviewRecord != draftRequired || allowed && (missingReview || ViolatesMinimum(decision, byRule[LibraryPolicyRule.PlacementReviewMinimum]) || Enforced(byRule[LibraryPolicyRule.PlacementLifecycleRestrictions]) && byRule[LibraryPolicyRule.PlacementLifecycleRestrictions].Values.Contains(Camel(decision.LifecycleStatus), StringComparer.Ordinal))) throw InvalidResponse();
        // Findings and errors are rebuilt as record copies in read-only arrays, so the returned
        // decision holds its own lists.
        return decision with { Rules = Array.AsReadOnly(rules), Findings = Array.AsReadOnly(decision.Findings.Select(static finding => finding with { }).ToArray()), Errors = Array.AsReadOnly(decision.Errors.Select(static error => error with { }).ToArray()) };
    }

    /// <summary>
    /// Only an organization-sourced rule may have an inactive override, and only when a project is
    /// selected and the organization mode is not OverrideInProject. A project-sourced rule needs a
    /// selected project and an organization mode of OverrideInProject. Its own mode must be
    /// OverrideInProject or Disabled. Review, separation and offline rules must hold exactly one
    /// matching enum name. All other rules must hold only lifecycle status names, at most 8 and
    /// distinct.
    /// </summary>
    private static LibraryEffectivePolicyRuleSnapshot NormalizeRule(LibraryEffectivePolicyRuleSnapshot rule, LibraryContext context)
    {
        if (!(Enum.IsDefined(rule.Rule) && Enum.IsDefined(rule.Mode) && Enum.IsDefined(rule.OrganizationMode) && Enum.IsDefined(rule.Source) && rule.Values is not null && rule.Values.Count <= 8 && !rule.Values.Any(static value => value is null) && rule.Values.Distinct(StringComparer.Ordinal).Count() == rule.Values.Count && (rule.Source != LibraryPolicySource.Organization || rule.Mode == rule.OrganizationMode && (!rule.HasInactiveOverride || context.ProjectId is not null && rule.OrganizationMode != LibraryPolicyMode.OverrideInProject)) && (rule.Source != LibraryPolicySource.Project || context.ProjectId is not null && rule.OrganizationMode == LibraryPolicyMode.OverrideInProject && rule.Mode is (LibraryPolicyMode.OverrideInProject or LibraryPolicyMode.Disabled) && !rule.HasInactiveOverride) && (rule.Rule switch { LibraryPolicyRule.ReviewFieldRequirement => OneValue<LibraryReviewRequirement>(rule.Values), LibraryPolicyRule.PlacementReviewMinimum or LibraryPolicyRule.ReleaseReviewMinimum => OneValue<LibraryReviewMinimum>(rule.Values), LibraryPolicyRule.SeparationOfDuties => OneValue<LibrarySeparationOfDuties>(rule.Values), LibraryPolicyRule.OfflineNewPlacement => OneValue<LibraryOfflinePlacementPolicy>(rule.Values), _ => rule.Values.All(static value => EnumValue<LibraryLifecycleStatus>(value)) })))
            throw InvalidResponse();
        return rule with { Values = Array.AsReadOnly(rule.Values.ToArray()) };
    }

    /// <summary>
    /// The value "any" never violates. Otherwise the review must cover this exact revision.
    /// "approved" then accepts only Approved, and any other minimum accepts Approved or Reviewed;
    /// for example, Reviewed fails an "approved" minimum.
    /// </summary>
    private static bool ViolatesMinimum(LibraryUseDecision decision, LibraryEffectivePolicyRuleSnapshot rule) => Enforced(rule) && rule.Values[0] != "any" && (!decision.ReviewAppliesToExactRevision || (rule.Values[0] == "approved" ? decision.ReviewStatus != LibraryReviewStatus.Approved : decision.ReviewStatus is not (LibraryReviewStatus.Approved or LibraryReviewStatus.Reviewed)));
    /// <summary>
    /// Disabled and any other mode count as not enforced.
    /// </summary>
    private static bool Enforced(LibraryEffectivePolicyRuleSnapshot rule) => rule.Mode is LibraryPolicyMode.Always or LibraryPolicyMode.OverrideInProject;
    private static bool OneValue<T>(IReadOnlyList<string> values) where T : struct, Enum => values.Count == 1 && EnumValue<T>(values[0]);
    /// <summary>
    /// Compares ordinally against camel-case member names, for example "overrideInProject" for
    /// LibraryPolicyMode.OverrideInProject.
    /// </summary>
    private static bool EnumValue<T>(string value) where T : struct, Enum => Enum.GetValues<T>().Any(item => Camel(item) == value);
    private static string Camel<T>(T value) where T : struct, Enum => JsonNamingPolicy.CamelCase.ConvertName(Enum.GetName(value)!);
    /// <summary>
    /// Text must not be blank and may have at most the given length. Tab, newline and carriage
    /// return are the only control characters allowed.
    /// </summary>
    private static bool Text(string? value, int maximum) => !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && !value.Any(static c => char.IsControl(c) && c is not ('\t' or '\n' or '\r'));
    /// <summary>
    /// Revalidates the context as if it had just been selected, then requires both the library:read
    /// and library:prepare capabilities. A context lacking either fails with a 403
    /// library_forbidden error.
    /// </summary>
    private static LibraryContext RequireContext(LibraryContext context)
    {
        if (context is null) throw InvalidInput();
        try
        {
            var selected = new LibraryContextSelection(context.AccountId, context.OrganizationId, context.ProjectId, null);
            LibraryContextClient.ValidateSelection(selected);
            context = LibraryContextClient.ValidateResponse(context, selected);
        }
        catch (ArgumentException) { throw InvalidInput(); }
        if (!context.HasCapability("library:read") || !context.HasCapability("library:prepare")) throw new PluginException("The selected cloud context does not permit preparing or using components.", 403, "library_forbidden");
        return context;
    }
    /// <summary>
    /// The package is checked against its own ids and key. This confirms it is well formed for the
    /// context, not that it matches an expected revision.
    /// </summary>
    private static LibraryPlacementPackage NormalizePackage(LibraryPlacementPackage package, LibraryContext context) => package is null ? throw InvalidInput() : LibraryPackageValidation.Normalize(package, context, package.ComponentId, package.RevisionId, package.ContentKey);
    /// <summary>
    /// Versions must lie between 0 and long.MaxValue - 1, and must be exactly 0 for a scope that is
    /// not selected. For example, with no project selected, a project version of 3 is rejected.
    /// </summary>
    private static void RequireVersions(LibraryContext context, long organization, long project) { if (organization < 0 || organization == long.MaxValue || project < 0 || project == long.MaxValue || context.OrganizationId is null && organization != 0 || context.ProjectId is null && project != 0) throw InvalidInput(); }
    private static void RequireIds(Guid componentId, Guid revisionId) { if (componentId == Guid.Empty || revisionId == Guid.Empty) throw InvalidInput(); }
    /// <summary>
    /// With both scopes selected the result looks like
    /// /v1/library/components/{c}/revisions/{r}/prepare?organizationId=…&amp;projectId=…. With
    /// neither selected, no query is added.
    /// </summary>
    private static string RevisionPath(Guid component, Guid revision, string suffix, LibraryContext context)
    {
        var query = new List<string>();
        if (context.OrganizationId is { } organizationId) query.Add("organizationId=" + organizationId.ToString(CultureInfo.InvariantCulture));
        if (context.ProjectId is { } projectId) query.Add("projectId=" + projectId.ToString("D"));
        return $"/v1/library/components/{component:D}/revisions/{revision:D}/{suffix}" + (query.Count == 0 ? "" : "?" + string.Join('&', query));
    }
    /// <summary>
    /// Assets are sorted by id before the sequence comparison, so two packages listing the same
    /// assets in a different order still count as the same.
    /// </summary>
    private static bool SamePackage(LibraryPlacementPackage original, LibraryPlacementPackage current) => original.MaterializationId == current.MaterializationId && original.ValidatorVersion == current.ValidatorVersion && original.EngineeringFingerprint == current.EngineeringFingerprint && original.ManifestSha256 == current.ManifestSha256 && original.ManifestJson == current.ManifestJson && original.ClipboardMetadataJson == current.ClipboardMetadataJson && original.LibraryAlias == current.LibraryAlias && original.SymbolLibraryPath == current.SymbolLibraryPath && original.FootprintLibraryPath == current.FootprintLibraryPath && original.Assets.Count == current.Assets.Count && original.Assets.OrderBy(static asset => asset.AssetId).SequenceEqual(current.Assets.OrderBy(static asset => asset.AssetId));
    private static CloudRequestOptions Options(string? key = null) => new() { RequestJsonOptions = WireJson, ResponseJsonOptions = WireJson, IdempotencyKey = key };
    private static PluginException InvalidInput() => new("Select a valid component revision, cloud context and current policy versions.", errorCode: "invalid_library_request");
    private static PluginException InvalidResponse() => new("TorlaVoWeb returned an invalid or mismatched component preparation response.", errorCode: "library_package_invalid");

    /// <summary>
    /// Unknown response properties are errors, required constructor parameters must be present, and
    /// nesting is limited to 32 levels.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 32,
        Converters =
        {
            new ExactEnumConverter<LibraryPolicyMode>(),
            new ExactEnumConverter<LibraryPolicyRule>(),
            new ExactEnumConverter<LibraryPolicySource>(),
            new ExactEnumConverter<LibraryPolicyOperation>(),
            new ExactEnumConverter<LibraryReviewStatus>(),
            new ExactEnumConverter<LibraryLifecycleStatus>(),
            new ExactEnumConverter<LibraryPolicyFindingCode>(),
            new ExactEnumConverter<LibraryPolicyValidationErrorCode>(),
        },
    };

    /// <summary>
    /// Sent as the prepare body, with camel-case property names.
    /// </summary>
    private sealed record PrepareBody(long ExpectedOrganizationVersion, long ExpectedProjectVersion);
    /// <summary>
    /// Carries the package identity fields, so the server can tie the authorization to exactly the
    /// package the caller holds.
    /// </summary>
    private sealed record CopyBody(long ExpectedOrganizationVersion, long ExpectedProjectVersion, LibraryCopyBinding Binding);

    /// <summary>
    /// Reads an enum only from a string token that exactly matches a member's camel-case name.
    /// "overrideInProject" is accepted, while "OverrideInProject" or the number 2 throw. Writing an
    /// undefined value throws too.
    /// </summary>
    private sealed class ExactEnumConverter<T> : JsonConverter<T> where T : struct, Enum
    {
        /// <summary>
        /// Built once for each enum type and matched ordinally, so case differences never match.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, T> Names = Enum.GetValues<T>().ToDictionary(Camel, static value => value, StringComparer.Ordinal);

        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.TokenType == JsonTokenType.String && Names.TryGetValue(reader.GetString()!, out var value) ? value : throw new JsonException();
        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) { if (!Enum.IsDefined(value)) throw new JsonException(); writer.WriteStringValue(Camel(value)); }
    }
}
