/*
 * Declares the delegate shape for loading library symbols while a schematic is prepared, plus
 * enums for reading a schematic artifact bundle and for the result of deconflicting schematic
 * text.
 */
using TorlaVo.Core.Library;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir;
/// <summary>
/// The loader returns symbols keyed by string and is handed the caller's mutable warnings list, so
/// any warnings it adds reach the caller.
/// </summary>
internal delegate Task<Dictionary<string, LibSymbol>> SchematicPreparationSymbolLoader(
    BoardDesign design,
    LibraryService library,
    Schematic schematic,
    List<string> warnings,
    CancellationToken cancellationToken);

internal enum SchematicArtifactBundleReadIssueCode
{
    UnsupportedFileType,
    InvalidUtf8,
    ParseFailed,
    CanonicalReadBackMismatch,
    InvalidOrMissingUuid,
    DuplicateUuid,
    InvalidChildPath,
    MissingChildFile,
    UnreferencedExtraFile,
    HierarchyCycle,
    OccurrenceCensusInvalid,
}

public enum SchematicTextDeconflictionAbstentionKind
{
    IncompleteEvidence,
    UnsupportedResponsibleSubject,
    CandidateBudgetExhausted,
    ConnectivityChanged,
}

internal enum SchematicTextDeconflictionOutcome
{
    CleanUnchanged,
    Repaired,
}
