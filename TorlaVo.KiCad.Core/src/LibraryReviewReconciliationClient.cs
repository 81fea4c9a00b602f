/*
 * Fetches the review reconciliation status for a library context from the cloud and rejects any
 * reply that does not match that context. GetReconciliationAsync checks the context and its
 * library:read capability, builds a project or organization path, and sends a GET capped at 8192
 * response bytes with strict JSON options. It then passes the result through Validate. Validate is
 * public and static, so a response can also be checked on its own.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace TorlaVo.KiCad.Core
{
    /// <summary>
    /// Reads authenticated cloud-library review reconciliation health for the selected organization or project.
    /// </summary>
    public sealed class LibraryReviewReconciliationClient : ILibraryReviewReconciliationClient
    {
        /// <summary>
        /// Property names must match case exactly, unknown members fail deserialization, required
        /// constructor parameters must be present, and enums must be camel-case strings rather than
        /// integers.
        /// </summary>
        private static readonly JsonSerializerOptions WireJson = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = false,
            RespectRequiredConstructorParameters = true,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) }
        };
        private readonly CloudTransport _transport;

        /// <summary>Creates a reconciliation client around a cloud transport.</summary>
        /// <param name="transport">The transport to use for requests.</param>
        public LibraryReviewReconciliationClient(CloudTransport transport)
        {
            _transport = transport;
        }

        /// <inheritdoc />
        public async Task<LibraryReviewReconciliationStatusResponse> GetReconciliationAsync(
            LibraryContext context,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(context);
            // ValidateResponse may return a different context instance, so every later check and
            // the request use the reassigned value.
            var selection = new LibraryContextSelection(context.AccountId, context.OrganizationId, context.ProjectId, null);
            LibraryContextClient.ValidateSelection(selection);
            context = LibraryContextClient.ValidateResponse(context, selection);
            // A context with only an account, or without library:read, throws here before any
            // request is sent.
            if (!context.HasCapability("library:read") || (!context.OrganizationId.HasValue && !context.ProjectId.HasValue))
            {
                throw new PluginException("Select an authorized cloud organization or project to read reconciliation status.");
            }
            // The query is used only on project paths, as in
            // /v1/library/projects/{project}/review-reconciliation?organizationId={organization}.
            // Organization paths carry the id in the path instead.
            var organizationQuery = context.OrganizationId is { } organizationId
                ? "?organizationId=" + organizationId.ToString(CultureInfo.InvariantCulture) : "";
            var path = context.ProjectId is { } projectId
                ? $"/v1/library/projects/{projectId:D}/review-reconciliation{organizationQuery}"
                : $"/v1/library/organizations/{context.OrganizationId!.Value.ToString(CultureInfo.InvariantCulture)}/review-reconciliation";
            var response = await _transport.SendAsync<LibraryReviewReconciliationStatusResponse>(
                HttpMethod.Get, path, null, cancellationToken,
                options: new CloudRequestOptions { ResponseJsonOptions = WireJson, MaximumResponseBytes = 8192 });
            return Validate(response, context);
        }

        /// <summary>Validates and canonicalizes a reconciliation response.</summary>
        public static LibraryReviewReconciliationStatusResponse Validate(LibraryReviewReconciliationStatusResponse? response, LibraryContext context)
        {
            var scopes = response?.Scopes;
            // The schema version must be 1 and the ids must equal the context. There must be one
            // or two distinct, non-null scopes named organization or project, each with a defined
            // state and a listed failure code. Without a project, the only scope must be
            // organization; with a project, exactly one scope must be project. Without an
            // organization, the single scope must be NotApplicable. With an organization,
            // NotApplicable is rejected. A failure code is allowed only on Pending or Failed.
            if (response is null || response.SchemaVersion != 1 ||
                response.OrganizationId != context.OrganizationId || response.ProjectId != context.ProjectId ||
                scopes is null || scopes.Count is < 1 or > 2 ||
                scopes.Any(static scope => scope is null || !Enum.IsDefined(scope.State) ||
                    scope.Scope is not ("organization" or "project") ||
                    scope.FailureCode is not (null or "InvalidStoredPolicy" or "LeaseAttemptsExceeded" or "ReconciliationUnavailable")) ||
                scopes.Select(static scope => scope.Scope).Distinct(StringComparer.Ordinal).Count() != scopes.Count ||
                ((context.ProjectId is null && (scopes.Count != 1 || scopes[0].Scope != "organization")) ||
                    (context.ProjectId is not null && scopes.Count(static scope => scope.Scope == "project") != 1)) ||
                (context.OrganizationId is null && (scopes.Count != 1 || scopes[0].State != LibraryReviewReconciliationState.NotApplicable)) ||
                scopes.Any(scope => scope.State == LibraryReviewReconciliationState.NotApplicable && context.OrganizationId is not null ||
                    (scope.FailureCode is not null && scope.State is not (LibraryReviewReconciliationState.Pending or LibraryReviewReconciliationState.Failed))))
            {
                throw new PluginException("TorlaVoWeb returned an invalid or mismatched reconciliation status.");
            }

            // Copying the scopes into a read-only array means later changes to the deserialized
            // list do not reach the returned response.
            return response with { Scopes = Array.AsReadOnly(scopes.ToArray()) };
        }
    }
}
