using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality;

/// <summary>What aspect of design quality a rule judges.</summary>
public enum QualityCategory
{
    Readability,
    Placement,
    Wiring,
    WireQuality,
    Routing,
    Naming,
    Documentation,
    Completeness,
    PowerSymbols,
    PowerIntegrity,
    SignalIntegrity,
    Idiom
}

/// <summary>How far a finding can be trusted, from exact measurement down to heuristic.</summary>
public enum QualityConfidence
{
    Deterministic,
    Medium,
    Heuristic
}

/// <summary>How much a finding matters to the built product.</summary>
public enum QualityImpact
{
    Low,
    Medium,
    High
}

/// <summary>
/// One schematic quality finding: the rule, message, severity and category, where it is and the
/// items involved, the penalty it costs the score, and an optional region and waiver.
/// </summary>
public sealed record QualityViolation(
    string ViolationId,
    string RuleId,
    string Description,
    DrcSeverity Severity,
    QualityCategory Category,
    Vector2L Location,
    IReadOnlyList<SchematicItem> Items,
    double Penalty,
    Box2L? Region = null,
    string? WaiverReason = null,
    QualityConfidence Confidence = QualityConfidence.Deterministic)
{
    /// <summary>Set when settings or the profile exclude the finding from the score.</summary>
    public bool IsExcluded { get; init; }

    /// <summary>Set when the profile exempts the finding's rule from the score.</summary>
    public bool IsScoreExempt { get; init; }

    /// <summary>Set when the finding is waived on the sheet itself (it carries a waiver reason).</summary>
    public bool IsLocallyWaived { get; init; }

    /// <summary>A stable name of what the finding is about (e.g. a reference), kept when the coordinate-based id moves; null when the rule names none.</summary>
    public string? Subject { get; init; }

    /// <summary>The finding's identity as one inspection sees it: the rule and the ids of its items, sorted, so it holds while the items move.</summary>
    public string DiagnosticKey => RuleId + "|" + string.Join(",", Items.Select(i => i.Id.ToString("N")).Order(StringComparer.Ordinal));

    /// <summary>The sheet the engine found it on (its sheet name, "root" by default); null before a run.</summary>
    public string? SheetPath { get; init; }
}

/// <summary>
/// One board quality finding: the rule, message, severity and category, where it is and the board
/// items involved, the penalty it costs the score, how many occurrences it stands for, and its
/// confidence and impact.
/// </summary>
public sealed record BoardQualityViolation
{
    public BoardQualityViolation(
        string Id,
        string RuleId,
        string Message,
        DrcSeverity Severity,
        QualityCategory Category,
        Vector2L Location,
        IReadOnlyList<BoardItem> InvolvedItems,
        double PenaltyValue,
        Box2L? Region = null,
        QualityConfidence Confidence = QualityConfidence.Deterministic,
        double NetWeight = 1,
        QualityImpact Impact = QualityImpact.Medium,
        int Occurrences = 1)
    {
        ViolationId = Id;
        this.RuleId = RuleId;
        Description = Message;
        this.Severity = Severity;
        this.Category = Category;
        this.Location = Location;
        Items = InvolvedItems;
        Penalty = PenaltyValue;
        this.Region = Region;
        this.Confidence = Confidence;
        this.NetWeight = NetWeight;
        this.Impact = Impact;
        this.Occurrences = Occurrences;
    }

    public string ViolationId { get; init; }

    public string RuleId { get; init; }

    public string Description { get; init; }

    public DrcSeverity Severity { get; init; }

    public QualityCategory Category { get; init; }

    public Vector2L Location { get; init; }

    public IReadOnlyList<BoardItem> Items { get; init; }

    public double Penalty { get; init; }

    public Box2L? Region { get; init; }

    public QualityConfidence Confidence { get; init; }

    /// <summary>Weight of the nets involved when penalties are summed.</summary>
    public double NetWeight { get; init; }

    public QualityImpact Impact { get; init; }

    public int Occurrences { get; init; }

    /// <summary>Set when settings or the profile exclude the finding from the score.</summary>
    public bool IsExcluded { get; init; }
}

/// <summary>Identity and defaults shared by schematic and board quality rules.</summary>
public interface IQualityRule
{
    string Id { get; }

    string Name { get; }

    QualityCategory Category { get; }

    DrcSeverity DefaultSeverity { get; }

    /// <summary>Confidence of the rule's findings; a rule that does not say is deterministic.</summary>
    QualityConfidence Confidence => QualityConfidence.Deterministic;
}

/// <summary>A rule that reviews one schematic sheet.</summary>
public interface ISchematicQualityRule : IQualityRule
{
    IReadOnlyList<QualityViolation> Check(Schematic schematic, SchematicQualityContext context);
}

/// <summary>A rule that reviews a board.</summary>
public interface IBoardQualityRule : IQualityRule
{
    IReadOnlyList<BoardQualityViolation> Check(Board board, BoardQualityContext context);
}

/// <summary>Read-only list holding exactly one item, for violations that involve one item.</summary>
public sealed class SingleItemList<T> : IReadOnlyList<T>
{
    private readonly T _item;

    public SingleItemList(T item) => _item = item;

    public T this[int index] => index == 0 ? _item : throw new ArgumentOutOfRangeException(nameof(index));

    public int Count => 1;

    public IEnumerator<T> GetEnumerator()
    {
        yield return _item;
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
