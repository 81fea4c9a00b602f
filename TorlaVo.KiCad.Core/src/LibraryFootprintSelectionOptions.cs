namespace TorlaVo.KiCad.Core;

/// <summary>
/// The product reference a footprint is being chosen for, with the component version the choice
/// expects and whether a new revision may be appended.
/// </summary>
public sealed record LibraryFootprintSelectionOptions(
    Guid ComponentId,
    Guid RevisionId,
    long ComponentVersion,
    bool CanAppendRevision);
