using System.Globalization;

namespace TorlaVo.Specification;

/// <summary>One principal question as preparation sees it: its answer state and the sources it cites.</summary>
public sealed record SpecificationPreparationQuestion(
    SpecificationNode Node,
    string Status,
    string Answer,
    bool NeedsAnswer,
    string Consequence,
    IReadOnlyList<string> Sources);

/// <summary>One requirement and whether it still needs an acceptance method.</summary>
public sealed record SpecificationPreparationRequirement(SpecificationNode Node, string AcceptanceMethod, bool NeedsAcceptanceMethod);

/// <summary>
/// What a revision still lacks before design generation: open questions and choices, missing
/// acceptance methods, and the reviews (numeric limits, markets, environment, pins, shared setup,
/// component positions) whose inputs changed or were never reviewed. Application-derived; it grants
/// no design readiness.
/// </summary>
public sealed record SpecificationPreparationReport(
    IReadOnlyList<SpecificationPreparationQuestion> Questions,
    IReadOnlyList<SpecificationPreparationRequirement> Requirements,
    int UnansweredBlocking,
    int AnsweredCount,
    int MissingAcceptanceMethods,
    SpecificationKnowledgeContext Knowledge,
    IReadOnlyList<string> GateDecisions,
    IReadOnlyList<SpecificationKnowledgeContext> IntakeKnowledge)
{
    public int PartialAnswers { get; init; }
    public IReadOnlyList<SpecificationDecisionCard> Decisions { get; init; } = [];
    public IReadOnlyList<SpecificationMeasurementReportItem> NumericLimits { get; init; } = [];
    public IReadOnlyList<SpecificationPinCapabilityReview> PinCapabilities { get; init; } = [];
    public IReadOnlyList<SpecificationPinVoltageReview> PinVoltages { get; init; } = [];
    public SpecificationSharedSetupReview? SharedSetup { get; init; }
    public SpecificationComponentPositionReview? ComponentPositions { get; init; }

    /// <summary>Principal choices with no recorded decision.</summary>
    public int UndecidedCount => Decisions.Count(card => card.Template is not null && !card.IsDecided);

    /// <summary>Recorded decisions whose tracked inputs changed since review.</summary>
    public int DecisionContextReviewCount => Decisions.Count(card => card.Context?.NeedsReview == true);

    public int NumericReviewCount => NumericLimits.Count(item => item.NeedsReview);

    /// <summary>Decided market topics without a market review made against the current decision.</summary>
    public int MarketReviewCount => Decisions.Count(card => card.IsDecided &&
        SpecificationMarketReview.MarketForTopic(card.Template?.Key) is not null && (card.MarketReview is null || !card.MarketBasisMatches));

    /// <summary>Decided environment topics without an environment review made against the current decision.</summary>
    public int EnvironmentReviewCount => Decisions.Count(card => card.IsDecided && card.IsEnvironment &&
        (card.EnvironmentReview is null || !card.EnvironmentBasisMatches));

    public int PinCapabilityReviewCount => PinCapabilities.Count(review => review.IsStale);

    public int PinVoltageReviewCount => PinVoltages.Count(review => review.IsStale);

    /// <summary>Component positions must be reviewed before board generation (not before schematics).</summary>
    public bool HasBoardPlacementGaps => ComponentPositions?.NeedsReview == true;

    /// <summary>Whether anything here must be resolved before any generation.</summary>
    public bool HasBlockingGaps => BlockingItems.Count > 0;

    /// <summary>The blocking gaps in one sentence, for example "2 blocking questions need answers; 1 principal choice is open".</summary>
    public string BlockingSummary => BlockingItems.Count == 0 ? "No blocking preparation gaps" : string.Join("; ", BlockingItems);

    public string DecisionsLabel
    {
        get
        {
            var principal = Decisions.Count(card => card.Template is not null);
            return string.Create(CultureInfo.InvariantCulture, $"{principal - UndecidedCount} of {principal} principal choices decided");
        }
    }

    public string ChoicesLabel => string.Create(CultureInfo.InvariantCulture,
        $"{AnsweredCount} of {Questions.Count} questions answered{(PartialAnswers > 0 ? $", {PartialAnswers} partly" : "")}");

    private IReadOnlyList<string> BlockingItems
    {
        get
        {
            var items = new List<string>();
            void Add(int count, string one, string many) { if (count > 0) items.Add(string.Create(CultureInfo.InvariantCulture, $"{count} {(count == 1 ? one : many)}")); }
            Add(UnansweredBlocking, "blocking question needs an answer", "blocking questions need answers");
            Add(MissingAcceptanceMethods, "requirement needs an acceptance method", "requirements need acceptance methods");
            Add(UndecidedCount, "principal choice is open", "principal choices are open");
            Add(DecisionContextReviewCount, "decision has changed inputs", "decisions have changed inputs");
            Add(NumericReviewCount, "numeric limit needs review", "numeric limits need review");
            Add(MarketReviewCount, "market review is missing or stale", "market reviews are missing or stale");
            Add(EnvironmentReviewCount, "environment review is missing or stale", "environment reviews are missing or stale");
            Add(PinCapabilityReviewCount, "pin capability review is stale", "pin capability reviews are stale");
            Add(PinVoltageReviewCount, "pin operating range review is stale", "pin operating range reviews are stale");
            if (SharedSetup?.NeedsReview == true) items.Add("the shared setup needs review");
            return items;
        }
    }
}
