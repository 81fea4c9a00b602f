using System.Collections.Immutable;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

/// <summary>Who asked for a batch: generation places freely, a user edit keeps the designer's
/// conventions, a user review may move an independent cluster to make room.</summary>
public enum BatchIntent
{
    Generation,
    UserEdit,
    UserReview,
}

/// <summary>A pin named by a batch: a pin of a part the batch adds (by reference), or a pin of
/// a symbol already placed on an occurrence (by symbol id).</summary>
public sealed record TerminalRef(string? OccurrencePath, Guid? SymbolId, string Reference, string PinNumber)
{
    public bool IsNew => SymbolId is null;

    public static TerminalRef New(string reference, string pinNumber) => new(null, null, reference, pinNumber);

    public static TerminalRef Existing(string occurrencePath, Guid symbolId, string reference, string pinNumber)
        => new(occurrencePath, symbolId, reference, pinNumber);
}

/// <summary>A connection of one terminal either to a named net or to another terminal.</summary>
public sealed record Connection(TerminalRef Terminal, string? Net, TerminalRef? Other);

/// <summary>An explicit pose for a new part's symbol.</summary>
public sealed record NewPartPose(Vector2L Position, double Orientation, MirrorDirection Mirror = default);

/// <summary>A part the batch adds: its symbol as written in the library, its footprint and
/// block, an optional pose, and the sheet occurrence it lands on.</summary>
public sealed record NewPart(
    string Reference,
    string Value,
    string LibIdAsWritten,
    LibSymbol Definition,
    string? Footprint,
    string? BlockId,
    NewPartPose? Pose,
    string TargetOccurrencePath);

/// <summary>A placement relation the batch states between a member part and its owner's pins.</summary>
public sealed record ChangeRelation(RelationMode Mode, string Member, string Owner, ImmutableArray<string> OwnerPins);

/// <summary>What to add and how to wire it: new parts, their connections, the pins that
/// get a no-connect marker and the pins intended to stay open, and placement relations.</summary>
public sealed record ChangeBatch(
    ImmutableArray<NewPart> NewParts,
    ImmutableArray<Connection> Connections,
    ImmutableArray<TerminalRef> NoConnects,
    ImmutableArray<TerminalRef> IntendedOpen,
    ImmutableArray<ChangeRelation> Relations)
{
    public static ChangeBatch Empty { get; } = new([], [], [], [], []);

    public BatchIntent Intent { get; init; } = BatchIntent.Generation;

    /// <summary>Occurrence paths the batch itself creates.</summary>
    public ImmutableArray<string> SheetPlan { get; init; } = [];
}

/// <summary>How hard the composer searches.</summary>
public sealed record ChangeSearchBudget(int CandidatesPerObligation = 12, int CompositionsPerRequest = 4)
{
    public static ChangeSearchBudget Default { get; } = new();
}

/// <summary>What a change may touch: sheets by occurrence path, or everything; existing items
/// that may move, attachment items that may be removed, locked items, an optional region and
/// whether the page may grow.</summary>
public sealed record ChangeScope
{
    public ImmutableArray<string> Sheets { get; init; } = [];
    public bool Everything { get; init; }
    public ImmutableHashSet<Guid> Movable { get; init; } = [];
    public ImmutableHashSet<Guid> AttachmentItems { get; init; } = [];
    public ImmutableHashSet<Guid> Locked { get; init; } = [];
    public Box2L? Region { get; init; }
    public bool MayGrowPage { get; init; }
    public SharedSheetEdits SharedSheets { get; init; } = SharedSheetEdits.Refuse;
    public TextRepairScope TextRepair { get; init; } = TextRepairScope.ChangedOnly;
    public ChangeSearchBudget Search { get; init; } = ChangeSearchBudget.Default;

    /// <summary>Additions on the one sheet occurrence; nothing existing moves.</summary>
    public static ChangeScope Local(string occurrencePath) => new() { Sheets = [occurrencePath] };

    /// <summary>Every sheet of the document, headers and paper included.</summary>
    public static ChangeScope WholeDocument(ChangeSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return new() { Sheets = [.. snapshot.Occurrences.Select(o => o.Path)], Everything = true, MayGrowPage = true };
    }

    /// <summary>The files this scope covers in the snapshot: all of them when it is everything,
    /// else the sheets of its occurrence paths.</summary>
    public AllowedSet Allowed(ChangeSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var files = new HashSet<Schematic>(ReferenceEqualityComparer.Instance);
        if (Everything) files.UnionWith(snapshot.Files);
        else
            foreach (var path in Sheets)
                if (snapshot.FindOccurrence(path) is { } occurrence) files.Add(occurrence.Sheet);
        return new AllowedSet(this, snapshot, files);
    }
}

/// <summary>One instance of a sheet file in the hierarchy: its instance path, the file, the
/// sheet symbol that places it (none for the root) and the parent occurrence.</summary>
public sealed record SheetOccurrence(string Path, Schematic Sheet, SchSheet? Symbol, SheetOccurrence? Parent);

/// <summary>One step of a patch, on the item or sheet named by Target.</summary>
public abstract record ChangeOperation(Guid Target);

public sealed record AddItemOp(
    Guid Target,
    SchematicItem Item,
    string OccurrencePath,
    int? FileOrderIndex = null,
    bool Explicit = true,
    bool InFileOrder = true) : ChangeOperation(Target);

public sealed record RemoveItemOp(Guid Target) : ChangeOperation(Target);

public sealed record MoveItemOp(Guid Target, Vector2L Delta) : ChangeOperation(Target);

public sealed record SetUuidExplicitOp(Guid Target, bool Explicit) : ChangeOperation(Target);

public sealed record AddLibSymbolOp(Guid Target, string OccurrencePath, string NameAsWritten, LibSymbol Definition)
    : ChangeOperation(Target);

public sealed record RemoveLibSymbolOp(Guid Target, string OccurrencePath, string NameAsWritten) : ChangeOperation(Target);

public sealed record SplitWireOp(Guid Target, Vector2L At, Guid FirstId, Guid SecondId, Guid JunctionId)
    : ChangeOperation(Target);

public sealed record SetSheetHeaderOp(Guid Target, string OccurrencePath, SheetHeader Header) : ChangeOperation(Target);

public sealed record SetPaperOp(Guid Target, string OccurrencePath, string Paper) : ChangeOperation(Target);

/// <summary>The header of a sheet file: format, generator, paper and title block.</summary>
public sealed record SheetHeader(
    int FormatVersion,
    string Generator,
    string? GeneratorVersion,
    string Paper,
    bool IsPortraitPaper,
    string? Title,
    string? Date,
    string? Revision,
    string? Company,
    bool? EmbeddedFonts)
{
    public static SheetHeader Capture(Schematic file)
    {
        ArgumentNullException.ThrowIfNull(file);
        return new(file.FormatVersion, file.Generator, file.GeneratorVersion, file.Paper, file.IsPortraitPaper,
            file.Title, file.Date, file.Revision, file.Company, file.EmbeddedFonts);
    }

    public void ApplyTo(Schematic file)
    {
        ArgumentNullException.ThrowIfNull(file);
        file.FormatVersion = FormatVersion;
        file.Generator = Generator;
        file.GeneratorVersion = GeneratorVersion;
        file.Paper = Paper;
        file.IsPortraitPaper = IsPortraitPaper;
        file.Title = Title;
        file.Date = Date;
        file.Revision = Revision;
        file.Company = Company;
        file.EmbeddedFonts = EmbeddedFonts;
    }
}

/// <summary>An ordered list of operations; applied in order, its receipt is the inverse.</summary>
public sealed record ChangePatch(ImmutableArray<ChangeOperation> Operations)
{
    public static ChangePatch Empty { get; } = new([]);

    public bool IsEmpty => Operations.IsDefaultOrEmpty;
}

/// <summary>A patch applied: the tree it was applied to, a snapshot of the result, the inverse
/// patch and every item id it touched.</summary>
public sealed record AppliedChange(Schematic Root, ChangeSnapshot Result, ChangePatch Inverse, ImmutableHashSet<Guid> Affected);

/// <summary>An accepted plan, ready to commit to the document of the revision it was planned on.</summary>
public sealed record CommittableChange(string RevisionId, ChangePatch Patch, ChangePatch Inverse, ImmutableHashSet<Guid> Affected);

/// <summary>The engine's answer: an accepted change, or the reason it is unable and the evidence.</summary>
public sealed record ChangeOutcome(CommittableChange? Change, UnableReason? Reason, IReadOnlyList<string> Evidence)
{
    public bool Accepted => Change is not null;

    /// <summary>The accepted change; only read after Accepted.</summary>
    public CommittableChange Result => Change ?? throw new InvalidOperationException($"The change was refused: {Reason}.");

    public static ChangeOutcome Accept(CommittableChange change) => new(change, null, []);

    public static ChangeOutcome Unable(UnableReason reason, IReadOnlyList<string> evidence) => new(null, reason, evidence);
}

/// <summary>A patch step that cannot apply to the tree it meets.</summary>
public sealed class ChangeApplyException(string message) : Exception(message);
