/*
 * Immutable records carry a library access context and an optional selection of account,
 * organization, project or receiving editor, with every selection field defaulting to null.
 */
namespace TorlaVo.KiCad.Core;

public sealed record LibraryContext(
    int SchemaVersion,
    string AccountId,
    int? OrganizationId,
    Guid? ProjectId,
    string Scope,
    string ProjectRole,
    IReadOnlyList<string> Capabilities)
{
    public bool HasCapability(string capability)
    {
        // A listed capability still counts as absent unless LibraryContextClient recognises its
        // name, and the list match is case-sensitive ordinal, so "Read" and "read" differ.
        return LibraryContextClient.IsKnownCapability(capability) &&
               Capabilities.Contains(capability, StringComparer.Ordinal);
    }
}

public sealed record LibraryContextSelection(
    string? AccountId = null,
    int? OrganizationId = null,
    Guid? ProjectId = null,
    string? ReceivingEditorIdentity = null);
