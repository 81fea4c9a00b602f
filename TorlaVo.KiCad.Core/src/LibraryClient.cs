/*
 * Fetches the library context from the server, checks it against what was requested, and caches it
 * for one selection at a time. LibraryContextClient builds the query path and sends a GET through
 * the shared transport. It then rejects any response whose account, organization, project, scope,
 * role or capabilities do not match, and drops unknown capabilities. LibraryContextSession keeps
 * the reader, selection and cached context under one lock. Select must come before RefreshAsync.
 * Each Select, Clear or Dispose raises the revision, and each refresh raises a read sequence, so a
 * read that started earlier cannot overwrite newer state.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
namespace TorlaVo.KiCad.Core;
/// <summary>Typed transport client for the library context.</summary>
public sealed class LibraryContextClient : ILibraryContextReader
{
    /// <summary>
    /// Property names must match exactly; the Web defaults give camelCase names, and
    /// case-insensitive matching is turned off.
    /// </summary>
    private static readonly JsonSerializerOptions ResponseJson = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = false };
    /// <summary>
    /// Only these capabilities survive ValidateResponse; other well-formed capabilities are dropped
    /// rather than rejected.
    /// </summary>
    private static readonly HashSet<string> KnownCapabilities = new(StringComparer.Ordinal)
    {
        "library:read",
        "library:prepare",
        "library:review",
        "library:approve",
        "library:policy:organization",
        "library:policy:project",
        "library:reviewers:manage",
        "library:usage:read",
        "library:usage:index"
    };
    private readonly CloudTransport _transport;
    /// <summary>Creates a typed library-context client over the shared bounded transport.</summary>
    public LibraryContextClient(CloudTransport transport) => _transport = transport;
    /// <summary>Gets the server library context for an optional account, optional organization, and optional project.</summary>
    /// <remarks>Null organization and project identifiers select the personal context.</remarks>
    public async Task<LibraryContext> GetAsync(int? organizationId = null, Guid? projectId = null, string? expectedAccountId = null, CancellationToken cancellationToken = default)
    {
        // The same selection values are checked again in ValidateResponse, so the reply must echo
        // exactly what was asked for.
        ValidateSelection(new(expectedAccountId, organizationId, projectId));
        var query = new List<string>();
        if (organizationId is { } id) query.Add("organizationId=" + id.ToString(CultureInfo.InvariantCulture));
        if (projectId is { } project) query.Add("projectId=" + project.ToString("D"));
        // Example: organizationId 5 and no project gives "/v1/library/context?organizationId=5";
        // with both null there is no query string, which selects the personal context.
        string path = "/v1/library/context" + (query.Count == 0 ? "" : "?" + string.Join('&', query));
        var context = await _transport.SendAsync<LibraryContext>(HttpMethod.Get, path, cancellationToken: cancellationToken, options: new CloudRequestOptions { ResponseJsonOptions = ResponseJson });
        return ValidateResponse(context, new(expectedAccountId, organizationId, projectId));
    }
    internal static bool IsKnownCapability(string capability) => KnownCapabilities.Contains(capability);
    internal static void ValidateSelection(LibraryContextSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        // A null organization fails the pattern and passes; only 0 or negative values throw.
        if (selection.OrganizationId is <= 0) throw new ArgumentOutOfRangeException(nameof(selection), "Select a positive organization identifier.");
        if (selection.ProjectId is Guid id && id == Guid.Empty) throw new ArgumentException("Select a nonempty cloud project identifier.", nameof(selection));
        if (selection.AccountId is not null && !ValidAccountId(selection.AccountId)) throw new ArgumentException("Select a valid cloud account identifier.", nameof(selection));
    }
    internal static LibraryContext ValidateResponse(LibraryContext? context, LibraryContextSelection selection)
    {
        // A project takes precedence: organization 5 plus a project expects "project", and neither
        // expects "personal".
        var expectedScope = selection.ProjectId is not null ? "project" : selection.OrganizationId is null ? "personal" : "organization";
        // Every condition must hold. A null context, a schema version other than 1, more than 64
        // capabilities, or a single malformed capability all fail.
        if (context is { SchemaVersion: 1 } && ValidAccountId(context.AccountId) &&
            (selection.AccountId is null || StringComparer.Ordinal.Equals(context.AccountId, selection.AccountId)) &&
            context.OrganizationId == selection.OrganizationId && context.ProjectId == selection.ProjectId &&
            context.Scope == expectedScope && ValidProjectRole(context.ProjectRole, selection.ProjectId is not null) &&
            context.Capabilities is { Count: <= 64 } &&
            !context.Capabilities.Any(capability => !ValidCapability(capability)))
        {
            // Returns a copy. For example, ["library:read","x:y","library:read"] becomes
            // ["library:read"], keeping the order of first occurrence.
            return context with
            {
                Capabilities = Array.AsReadOnly(context.Capabilities.Where(IsKnownCapability).Distinct(StringComparer.Ordinal).ToArray())
            };
        }
        throw new PluginException("TorlaVoWeb returned an invalid or mismatched library context.", null, "library_context_invalid");
    }

    /// <summary>
    /// Allows 1 to 256 characters with no whitespace or control characters.
    /// </summary>
    private static bool ValidAccountId(string accountId) => accountId is { Length: > 0 and <= 256 } &&
        !accountId.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));
    /// <summary>
    /// A project context needs one of the four roles; any other context must report no role at all.
    /// </summary>
    private static bool ValidProjectRole(string? role, bool projectContext) =>
        projectContext ? role is "owner" or "editor" or "viewer" or "releaseViewer" : role is null;
    /// <summary>
    /// Allows 1 to 128 ASCII letters, digits, '-', ':' or '_'.
    /// </summary>
    private static bool ValidCapability(string capability) =>
        capability is { Length: > 0 and <= 128 } && capability.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or ':' or '_');
}
/// <summary>Thread-safe selection state.</summary>
public sealed class LibraryContextSession : IDisposable
{
    private readonly object _gate = new();
    private ILibraryContextReader? _reader;
    private LibraryContextSelection? _selection;
    private LibraryContext? _current;
    /// <summary>
    /// Linked token source for the in-flight refresh; it is cancelled when a newer refresh,
    /// selection, clear or disposal replaces it.
    /// </summary>
    private CancellationTokenSource? _pendingRead;
    private long _revision;
    /// <summary>
    /// Advanced by everything that advances _revision, and also by each refresh start, so only the
    /// latest refresh may publish.
    /// </summary>
    private long _readSequence;
    private bool _disposed;
    /// <summary>The current cached context, or null when unavailable.</summary>
    public LibraryContext? Current { get { lock (_gate) return _current; } }
    /// <summary>The active explicit selection, or null when none is selected.</summary>
    public LibraryContextSelection? Selection { get { lock (_gate) return _selection; } }
    /// <summary>Monotonic revision advanced by every selection change, clear, or disposal.</summary>
    public long Revision { get { lock (_gate) return _revision; } }
    /// <summary>Selects one explicit account/organization/project context and clears stale prior context.</summary>
    public void Select(ILibraryContextReader reader, LibraryContextSelection selection)
    {
        ArgumentNullException.ThrowIfNull(reader);
        LibraryContextClient.ValidateSelection(selection);
        CancellationTokenSource? obsolete;
        // The obsolete read is cancelled after leaving the lock, because Cancel runs registered
        // callbacks synchronously.
        lock (_gate) { ObjectDisposedException.ThrowIf(_disposed, this); obsolete = _pendingRead; _pendingRead = null; _reader = reader; _selection = selection; _current = null; _revision++; _readSequence++; }
        Cancel(obsolete);
    }
    /// <summary>Refreshes the selected cached context.</summary>
    public async Task<LibraryContext?> RefreshAsync(CancellationToken cancellationToken = default)
    {
        ILibraryContextReader reader;
        CancellationTokenSource? obsolete;
        CancellationTokenSource cancellation;
        LibraryContextSelection selection;
        long revision, readSequence;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            reader = _reader ?? throw new InvalidOperationException("Select a cloud context before refreshing it.");
            // Never null here, because _reader and _selection are always set and cleared together.
            selection = _selection!;
            // The cache reads as null while the refresh is in flight.
            _current = null;
            revision = _revision;
            readSequence = ++_readSequence;
            obsolete = _pendingRead;
            // Linked so that either the caller's token or a superseding call cancels the request.
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _pendingRead = cancellation;
        }
        Cancel(obsolete);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var value = await reader.GetAsync(selection.OrganizationId, selection.ProjectId, selection.AccountId, cancellation.Token);
            cancellationToken.ThrowIfCancellationRequested();
            // Validated again against the session's selection, because the reader can be any
            // ILibraryContextReader implementation.
            var validated = LibraryContextClient.ValidateResponse(value, selection);
            // A read that was superseded returns null instead of publishing a stale context.
            lock (_gate) { cancellationToken.ThrowIfCancellationRequested(); if (!IsCurrentRead(revision, readSequence)) return null; _current = validated; return validated; }
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Failures other than caller cancellation clear the cache only if this read is still
            // current, then rethrow. Caller cancellation skips this filter and leaves the state
            // unchanged.
            lock (_gate) { if (!IsCurrentRead(revision, readSequence)) return null; _current = null; }
            throw;
        }
        finally { lock (_gate) if (ReferenceEquals(_pendingRead, cancellation)) _pendingRead = null; cancellation.Dispose(); }
    }
    /// <summary>Clears the active source and cached context.</summary>
    public void Clear() { CancellationTokenSource? obsolete; lock (_gate) { ObjectDisposedException.ThrowIf(_disposed, this); obsolete = Reset(); } Cancel(obsolete); }
    /// <summary>Disposes selection state; disposal is idempotent.</summary>
    public void Dispose() { CancellationTokenSource? obsolete; lock (_gate) { if (_disposed) return; _disposed = true; obsolete = Reset(); } Cancel(obsolete); }
    /// <summary>
    /// The caller must hold _gate. The returned source is cancelled by the caller outside the lock.
    /// </summary>
    private CancellationTokenSource? Reset() { var obsolete = _pendingRead; _pendingRead = null; _reader = null; _selection = null; _current = null; _revision++; _readSequence++; return obsolete; }
    /// <summary>
    /// Both counters must still match the values captured when the refresh started.
    /// </summary>
    private bool IsCurrentRead(long revision, long readSequence) => !_disposed && _revision == revision && _readSequence == readSequence;
    /// <summary>
    /// The refresh's finally block may already have disposed the source, so a disposed source is
    /// ignored.
    /// </summary>
    private static void Cancel(CancellationTokenSource? cancellation) { try { cancellation?.Cancel(); } catch (ObjectDisposedException) { } }
}
