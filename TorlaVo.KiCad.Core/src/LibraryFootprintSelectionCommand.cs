/*
 * Captures a footprint selection as an immutable command. The internal constructor copies account,
 * organization and project from a LibraryContext. It copies component, revision, expected version
 * and the append flag from LibraryFootprintSelectionOptions, and stores them with the chosen
 * footprint IDs, target, reason, idempotency key and payload. RequireBinding later checks that the
 * command is used with the same identity object and context it was built with.
 */
using System;
using System.Text.Json;

namespace TorlaVo.KiCad.Core;
/// <summary>Product reference plus footprint concept, immutable revision and active CAD asset.</summary>
public sealed class LibraryFootprintSelectionCommand
{
    /// <summary>
    /// Compared by reference in RequireBinding, so only the exact object passed at construction
    /// matches.
    /// </summary>
    private readonly object _identity;
    public string AccountId { get; }
    public int? OrganizationId { get; }
    public Guid? ProjectId { get; }
    public Guid ComponentId { get; }
    public Guid RevisionId { get; }
    public long ExpectedComponentVersion { get; }
    public bool CanAppendRevision { get; }
    public Guid FootprintComponentId { get; }
    public Guid FootprintRevisionId { get; }
    public Guid FootprintAssetId { get; }
    public LibraryCadSelectionTarget Target { get; }
    public string Reason { get; }
    public string IdempotencyKey { get; }
    internal JsonElement Payload { get; }
    internal LibraryFootprintSelectionCommand(object identity, LibraryContext context, LibraryFootprintSelectionOptions source, Guid footprintComponent, Guid footprintRevision, Guid footprintAsset, LibraryCadSelectionTarget target, string reason, string key, JsonElement payload) { _identity = identity; AccountId = context.AccountId; OrganizationId = context.OrganizationId; ProjectId = context.ProjectId; ComponentId = source.ComponentId; RevisionId = source.RevisionId; ExpectedComponentVersion = source.ComponentVersion; CanAppendRevision = source.CanAppendRevision; FootprintComponentId = footprintComponent; FootprintRevisionId = footprintRevision; FootprintAssetId = footprintAsset; Target = target; Reason = reason; IdempotencyKey = key; Payload = payload; }
    /// <summary>
    /// Throws with code context_changed if the identity, account, organization or project differs;
    /// nullable IDs count as equal when both are null.
    /// </summary>
    internal void RequireBinding(object identity, LibraryContext context) { if (identity != _identity || context.AccountId != AccountId || context.OrganizationId != OrganizationId || context.ProjectId != ProjectId) throw new PluginException("The footprint selection belongs to another cloud connection or context.", null, "context_changed", null); }
}
