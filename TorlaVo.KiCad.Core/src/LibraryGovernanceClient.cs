/*
 * Reads and writes organization and project library policies through a shared CloudTransport,
 * checking the caller's context before each policy call and the server's reply after it. A write
 * takes two steps: PrepareOrganizationUpdate or PrepareProjectUpdate normalizes the document,
 * picks an idempotency key, trims the reason and serializes a payload into a command bound to the
 * context. SubmitAsync then checks that the context still matches that command, sends the payload
 * with a PUT, and requires the returned version to be exactly one higher than expected. Responses
 * go through the same Normalize methods, so a malformed server policy surfaces as an
 * invalid-response error. Reconciliation and history calls are handed to separate clients built on
 * the same transport.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

public sealed class LibraryGovernanceClient : ILibraryGovernanceClient,
    ILibraryReviewReconciliationClient, ILibraryPolicyHistoryClient
{
    /// <summary>
    /// One options instance is used to serialize payloads in the Prepare methods and as both
    /// request and response options in Options(), so writes and reads share one wire format.
    /// </summary>
    private static readonly JsonSerializerOptions WireJson = CreateJsonOptions();
    private CloudTransport transport;

    public LibraryGovernanceClient(CloudTransport transport)
        => this.transport = transport;

    /// <summary>
    /// Each call builds a fresh delegate client over the same transport; the transport is the only
    /// state carried over.
    /// </summary>
    public Task<LibraryReviewReconciliationStatusResponse> GetReconciliationAsync(
        LibraryContext context, CancellationToken cancellationToken = default)
        => new LibraryReviewReconciliationClient(transport)
            .GetReconciliationAsync(context, cancellationToken);

    public Task<LibraryPolicyHistoryPage> GetOrganizationHistoryAsync(
        LibraryContext context, int limit = 25, string cursor = null,
        CancellationToken cancellationToken = default)
        => new LibraryPolicyHistoryClient(transport)
            .GetOrganizationHistoryAsync(context, limit, cursor, cancellationToken);

    public Task<LibraryPolicyHistoryPage> GetProjectHistoryAsync(
        LibraryContext context, int limit = 25, string cursor = null,
        CancellationToken cancellationToken = default)
        => new LibraryPolicyHistoryClient(transport)
            .GetProjectHistoryAsync(context, limit, cursor, cancellationToken);

    /// <summary>
    /// Property names are camelCase, and unknown JSON members are rejected. Enums travel as
    /// camelCase strings; passing false stops numeric enum values from being accepted.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        IgnoreReadOnlyProperties = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) }
    };

    public async Task<OrganizationLibraryPolicyResponse> GetOrganizationAsync(
        LibraryContext context, CancellationToken cancellationToken = default)
    {
        // organizationRequired guarantees that OrganizationId has a value, so the .Value on the
        // next line cannot throw.
        RequireContext(context, "library:read", organizationRequired: true);
        var response = await transport.SendAsync<OrganizationLibraryPolicyResponse>(
            HttpMethod.Get, OrganizationPath(context.OrganizationId.Value), null,
            cancellationToken, null, Options());
        // The reply must name the same organization. Its policy is normalized before it is
        // returned.
        return ValidateOrganizationResponse(response, context.OrganizationId.Value);
    }

    public async Task<ProjectLibraryPolicyResponse> GetProjectAsync(
        LibraryContext context, CancellationToken cancellationToken = default)
    {
        // Only the project is required here; OrganizationId may be null, and ProjectPath then
        // leaves out the query string.
        RequireContext(context, "library:read", projectRequired: true);
        var response = await transport.SendAsync<ProjectLibraryPolicyResponse>(
            HttpMethod.Get, ProjectPath(context.ProjectId.Value, context.OrganizationId), null,
            cancellationToken, null, Options());
        return ValidateProjectResponse(response, context.OrganizationId, context.ProjectId.Value);
    }

    public OrganizationLibraryPolicyUpdate PrepareOrganizationUpdate(
        LibraryContext context, OrganizationLibraryPolicyDocument policy,
        string reason, string idempotencyKey = null)
    {
        RequireContext(context, "library:policy:organization", organizationRequired: true);
        // Normalize throws invalid_policy on a bad document and returns a copy with sorted,
        // de-duplicated lifecycle lists, so the payload carries the normalized form.
        policy = Normalize(policy);
        var (key, trimmedReason) = ValidateCommand(policy.Version, reason, idempotencyKey);
        // The body is serialized now into a JsonElement of the form {"policy": ..., "reason":
        // ...}. Later changes to the caller's document objects therefore cannot alter what
        // SubmitAsync sends.
        var payload = JsonSerializer.SerializeToElement(
            new OrganizationUpdateBody(policy, trimmedReason), WireJson);
        return new OrganizationLibraryPolicyUpdate(context, policy.Version, key, trimmedReason, payload);
    }

    public ProjectLibraryPolicyUpdate PrepareProjectUpdate(
        LibraryContext context, ProjectLibraryPolicyDocument overrides,
        long expectedOrganizationVersion, string reason, string idempotencyKey = null)
    {
        RequireContext(context, "library:policy:project", projectRequired: true);
        overrides = Normalize(overrides);
        // The organization version the overrides were built against cannot be negative.
        // SubmitAsync later compares it with the organization version in the reply.
        if (expectedOrganizationVersion < 0)
            throw InvalidPolicy();
        var (key, trimmedReason) = ValidateCommand(overrides.Version, reason, idempotencyKey);
        var payload = JsonSerializer.SerializeToElement(
            new ProjectUpdateBody(overrides, expectedOrganizationVersion, trimmedReason), WireJson);
        return new ProjectLibraryPolicyUpdate(context, overrides.Version,
            expectedOrganizationVersion, key, trimmedReason, payload);
    }

    public async Task<OrganizationLibraryPolicyResponse> SubmitAsync(
        LibraryContext context, OrganizationLibraryPolicyUpdate command,
        CancellationToken cancellationToken = default)
    {
        RequireContext(context, "library:policy:organization", organizationRequired: true);
        // A command prepared under one account, organization or project selection is refused if
        // the context has since switched to another.
        ValidateBinding(context, command);
        var response = await transport.SendAsync<OrganizationLibraryPolicyResponse>(
            HttpMethod.Put, OrganizationPath(command.OrganizationId.Value), command.Payload,
            cancellationToken, null, Options(command));
        response = ValidateOrganizationResponse(response, command.OrganizationId.Value);
        // This is an optimistic version check: a command whose expected version is 4 must get back
        // a policy at version 5, and any other number is an invalid response.
        if (response.Policy.Version != command.ExpectedVersion + 1)
            throw InvalidResponse();
        return response;
    }

    public async Task<ProjectLibraryPolicyResponse> SubmitAsync(
        LibraryContext context, ProjectLibraryPolicyUpdate command,
        CancellationToken cancellationToken = default)
    {
        RequireContext(context, "library:policy:project", projectRequired: true);
        ValidateBinding(context, command);
        var response = await transport.SendAsync<ProjectLibraryPolicyResponse>(
            HttpMethod.Put, ProjectPath(command.ProjectId.Value, command.OrganizationId), command.Payload,
            cancellationToken, null, Options(command));
        response = ValidateProjectResponse(response, command.OrganizationId, command.ProjectId.Value);
        // Only the overrides advance by one version. The organization policy in the reply must
        // still be at the version the overrides were prepared against.
        if (response.Overrides.Version != command.ExpectedVersion + 1
            || response.OrganizationPolicy.Version != command.ExpectedOrganizationVersion)
            throw InvalidResponse();
        return response;
    }

    /// <summary>
    /// Schema must be 1, version at least 0, and cache age from 1 to 2592000 seconds (30 × 86400).
    /// The five enum settings must be non-null with defined Mode and Value. A new record is
    /// returned and the input is not modified.
    /// </summary>
    public static OrganizationLibraryPolicyDocument Normalize(OrganizationLibraryPolicyDocument document)
    {
        if (document is null || document.SchemaVersion != 1 || document.Version < 0
            || document.MaximumCachedAuthorizationAgeSeconds is < 1 or > 2592000)
            throw InvalidPolicy();
        ValidateSetting(document.ReviewFieldRequirement);
        ValidateSetting(document.PlacementReviewMinimum);
        ValidateSetting(document.ReleaseReviewMinimum);
        ValidateSetting(document.SeparationOfDuties);
        ValidateSetting(document.OfflineNewPlacement);
        return document with
        {
            PlacementLifecycleRestrictions = NormalizeLifecycleSetting(document.PlacementLifecycleRestrictions),
            ReleaseLifecycleRestrictions = NormalizeLifecycleSetting(document.ReleaseLifecycleRestrictions)
        };
    }

    /// <summary>
    /// Unlike the organization document, each override here may be null. Non-null ones only need a
    /// defined Value, because LibraryProjectPolicyValue has no Mode to check.
    /// </summary>
    public static ProjectLibraryPolicyDocument Normalize(ProjectLibraryPolicyDocument document)
    {
        if (document is null || document.SchemaVersion != 1 || document.Version < 0)
            throw InvalidPolicy();
        ValidateValue(document.ReviewFieldRequirement);
        ValidateValue(document.PlacementReviewMinimum);
        ValidateValue(document.ReleaseReviewMinimum);
        ValidateValue(document.SeparationOfDuties);
        ValidateValue(document.OfflineNewPlacement);
        return document with
        {
            PlacementLifecycleRestrictions = NormalizeLifecycleValue(document.PlacementLifecycleRestrictions),
            ReleaseLifecycleRestrictions = NormalizeLifecycleValue(document.ReleaseLifecycleRestrictions)
        };
    }

    /// <summary>
    /// The context's ids are rebuilt into a selection and run through LibraryContextClient's
    /// validators. The context must then hold library:read plus the operation's capability, and any
    /// required organization or project id; failing any of these gives policy_forbidden.
    /// </summary>
    private static void RequireContext(LibraryContext context, string capability,
        bool organizationRequired = false, bool projectRequired = false)
    {
        ArgumentNullException.ThrowIfNull(context);
        var selection = new LibraryContextSelection(
            context.AccountId, context.OrganizationId, context.ProjectId, null);
        LibraryContextClient.ValidateSelection(selection);
        LibraryContextClient.ValidateResponse(context, selection);
        if (!context.HasCapability("library:read") || !context.HasCapability(capability)
            || (organizationRequired && !context.OrganizationId.HasValue)
            || (projectRequired && !context.ProjectId.HasValue))
            throw new PluginException(
                "The selected cloud context does not permit this policy operation.",
                null, "policy_forbidden", null);
    }

    private static void ValidateBinding(LibraryContext context, LibraryPolicyUpdateCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        if (context.AccountId != command.AccountId
            || context.OrganizationId != command.OrganizationId
            || context.ProjectId != command.ProjectId)
            throw new PluginException(
                "The cloud selection changed. Reload the policy before saving.",
                null, "context_changed", null);
    }

    private static (string Key, string Reason) ValidateCommand(long version, string reason, string key)
    {
        // A generated key is "policy-" plus 32 hex digits, 39 characters in all, which always
        // passes the key rules below.
        key ??= "policy-" + Guid.NewGuid().ToString("N");
        // long.MaxValue is refused because SubmitAsync compares against version + 1, which would
        // overflow. Keys must be 1–100 ASCII letters, digits or - _ . :. The reason must be
        // non-blank, at most 2000 characters once trimmed, and free of control characters other
        // than CR, LF and tab.
        if (version < 0 || version == long.MaxValue
            || key.Length is < 1 or > 100
            || key.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_' or '.' or ':'))
            || string.IsNullOrWhiteSpace(reason)
            || reason.Trim().Length > 2000
            || reason.Any(c => char.IsControl(c) && c is not ('\r' or '\n' or '\t')))
            throw new PluginException(
                "Provide a valid policy version, request identifier and reason (1–2000 characters).",
                null, "invalid_policy", null);
        return (key, reason.Trim());
    }

    /// <summary>
    /// Every organization setting is mandatory; null or an undefined Mode or Value throws
    /// invalid_policy.
    /// </summary>
    private static void ValidateSetting<T>(LibraryPolicySetting<T> setting) where T : struct, Enum
    {
        if (setting is null || !Enum.IsDefined(setting.Mode) || !Enum.IsDefined(setting.Value))
            throw InvalidPolicy();
    }

    /// <summary>
    /// Null passes; only a present value is checked against the enum.
    /// </summary>
    private static void ValidateValue<T>(LibraryProjectPolicyValue<T> value) where T : struct, Enum
    {
        if (value is not null && !Enum.IsDefined(value.Value))
            throw InvalidPolicy();
    }

    /// <summary>
    /// Mode is checked here because NormalizeLifecycle only checks the array in Value.
    /// </summary>
    private static LibraryPolicySetting<LibraryLifecycleStatus[]> NormalizeLifecycleSetting(
        LibraryPolicySetting<LibraryLifecycleStatus[]> setting)
    {
        if (setting is null || !Enum.IsDefined(setting.Mode))
            throw InvalidPolicy();
        return setting with { Value = NormalizeLifecycle(setting.Value) };
    }

    private static LibraryProjectPolicyValue<LibraryLifecycleStatus[]> NormalizeLifecycleValue(
        LibraryProjectPolicyValue<LibraryLifecycleStatus[]> value)
        => value is null ? null : value with { Value = NormalizeLifecycle(value.Value) };

    /// <summary>
    /// Allows up to 256 entries before de-duplication; an empty array is accepted. The order
    /// follows the enum's numeric values, so values with underlying numbers 3, 1, 3 become 1, 3.
    /// </summary>
    private static LibraryLifecycleStatus[] NormalizeLifecycle(LibraryLifecycleStatus[] values)
    {
        if (values is null || values.Length > 256 || values.Any(value => !Enum.IsDefined(value)))
            throw InvalidPolicy();
        return values.Distinct().Order().ToArray();
    }

    /// <summary>
    /// Validation failures from Normalize on server data are turned into InvalidResponse, which has
    /// no error code. They are therefore not reported as the caller's invalid_policy.
    /// </summary>
    private static OrganizationLibraryPolicyResponse ValidateOrganizationResponse(
        OrganizationLibraryPolicyResponse response, int organizationId)
    {
        if (response is null || response.SchemaVersion != 1 || response.OrganizationId != organizationId)
            throw InvalidResponse();
        try
        {
            return response with { Policy = Normalize(response.Policy) };
        }
        catch (PluginException)
        {
            throw InvalidResponse();
        }
    }

    /// <summary>
    /// The comparison uses int?, so a null organization id matches only a reply whose
    /// OrganizationId is also null.
    /// </summary>
    private static ProjectLibraryPolicyResponse ValidateProjectResponse(
        ProjectLibraryPolicyResponse response, int? organizationId, Guid projectId)
    {
        if (response is null || response.SchemaVersion != 1
            || response.OrganizationId != organizationId || response.ProjectId != projectId)
            throw InvalidResponse();
        try
        {
            return response with
            {
                OrganizationPolicy = Normalize(response.OrganizationPolicy),
                Overrides = Normalize(response.Overrides)
            };
        }
        catch (PluginException)
        {
            throw InvalidResponse();
        }
    }

    /// <summary>
    /// Invariant formatting keeps the id culture-neutral; id 42 gives
    /// "/v1/library/organizations/42/policies".
    /// </summary>
    private static string OrganizationPath(int id)
        => "/v1/library/organizations/" + id.ToString(CultureInfo.InvariantCulture) + "/policies";

    /// <summary>
    /// The project Guid is written in hyphenated "D" form. Organization 7 appends
    /// "?organizationId=7", while null appends nothing.
    /// </summary>
    private static string ProjectPath(Guid id, int? organizationId)
        => $"/v1/library/projects/{id:D}/policies"
            + (organizationId is null
                ? ""
                : "?organizationId=" + organizationId.Value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Reads pass no command, so the idempotency key and expected version are both null; writes
    /// take both from the command.
    /// </summary>
    private static CloudRequestOptions Options(LibraryPolicyUpdateCommand command = null) => new()
    {
        RequestJsonOptions = WireJson,
        ResponseJsonOptions = WireJson,
        IdempotencyKey = command?.IdempotencyKey,
        ExpectedVersion = command?.ExpectedVersion
    };

    private static PluginException InvalidPolicy()
        => new("The policy document contains an invalid schema, version or rule value.",
            null, "invalid_policy", null);

    /// <summary>
    /// Unlike InvalidPolicy, this error carries no code, so callers can tell a bad server reply
    /// from bad input.
    /// </summary>
    private static PluginException InvalidResponse()
        => new("TorlaVoWeb returned an invalid or mismatched policy response.",
            null, null, null);

    /// <summary>
    /// Serialized as the organization PUT body; the camelCase policy gives the wire names "policy"
    /// and "reason".
    /// </summary>
    private sealed record OrganizationUpdateBody(OrganizationLibraryPolicyDocument Policy, string Reason);

    /// <summary>
    /// Project PUT body; the expected organization version travels in the body next to the
    /// overrides.
    /// </summary>
    private sealed record ProjectUpdateBody(
        ProjectLibraryPolicyDocument Overrides, long ExpectedOrganizationVersion, string Reason);
}
