using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// One standard reviewed for a market: its name and edition, whether and how it applies, the scope
/// and reason, how it will be verified, and the retained source with the place in it relied on.
/// </summary>
public sealed record SpecificationStandardReview(
    string Standard,
    string Edition,
    string Applicability,
    string Scope,
    string Rationale,
    string VerificationPlan,
    ArtifactRef? Source,
    string? SourceLocation);

/// <summary>
/// The applicability review of one market ("eu-eea" or "us") saved with its principal decision: the
/// product scope covered, why the listed standards cover it, who reviewed it and when, and the
/// standards reviewed.
/// </summary>
public sealed record SpecificationMarketReview(
    string Market,
    string ProductScope,
    string CoverageRationale,
    string Reviewer,
    string ReviewDate,
    IReadOnlyList<SpecificationStandardReview> Standards)
{
    /// <summary>The market a principal topic reviews, or null for topics without one.</summary>
    public static string? MarketForTopic(string? topicKey) => topicKey switch
    {
        "eea-standards" => "eu-eea",
        "us-standards" => "us",
        _ => null
    };

    /// <summary>
    /// The review's texts stay within their limits, its date is an ISO date, each standard and
    /// edition is named once, and every standard's source is one of the sources selected for the
    /// decision.
    /// </summary>
    public void ValidateSources(IReadOnlyList<ArtifactRef> sources)
    {
        if (Market is not ("eu-eea" or "us") || Standards is null || Standards.Count > 64 ||
            Standards.Select(item => (item.Standard?.Trim().ToUpperInvariant(), item.Edition?.Trim().ToUpperInvariant())).Distinct().Count() != Standards.Count)
            throw new ArgumentException("Review each standard edition of this market once.");
        foreach (var text in new[] { ProductScope, CoverageRationale })
            if (text is null || text.Length > 4000) throw new ArgumentException("Keep the market scope and coverage within 4,000 characters.");
        if (Reviewer is null || Reviewer.Length > 200 || ReviewDate is null ||
            (ReviewDate.Length > 0 && !DateOnly.TryParseExact(ReviewDate, "yyyy-MM-dd", out _)))
            throw new ArgumentException("Name the reviewer and give the review date as yyyy-mm-dd.");
        foreach (var standard in Standards)
        {
            SpecificationIntake.RequireText(standard.Standard, 200, "Standard");
            foreach (var text in new[] { standard.Edition, standard.Applicability, standard.Scope, standard.Rationale, standard.VerificationPlan, standard.SourceLocation ?? "" })
                if (text is null || text.Length > 4000) throw new ArgumentException("Keep each standard's review within 4,000 characters a field.");
            if (standard.Source is { } source && !sources.Any(item => CanonicalDesignJson.Serialize(item) == CanonicalDesignJson.Serialize(source)))
                throw new ArgumentException("Select the source of each reviewed standard for this decision.");
        }
    }
}

/// <summary>One retained source offered as evidence for a decision.</summary>
public sealed class SpecificationDecisionSourceEditor : SpecificationViewForm
{
    private bool _selected;

    public SpecificationDecisionSourceEditor(ArtifactRef artifact, bool selected, string? title)
    {
        Artifact = artifact;
        _selected = selected;
        Title = title ?? artifact.RelativePath;
    }

    public ArtifactRef Artifact { get; }
    public string Title { get; }
    public bool Selected { get => _selected; set => Set(ref _selected, value); }
}

/// <summary>One alternative of a decision as edited.</summary>
public sealed class SpecificationDecisionAlternativeEditor : SpecificationViewForm
{
    private string _summary;
    private string _tradeoffs;
    private bool _isSelected;

    public SpecificationDecisionAlternativeEditor(string key, string summary, string tradeoffs)
    {
        Key = key;
        _summary = summary;
        _tradeoffs = tradeoffs;
    }

    public string Key { get; }
    public string Summary { get => _summary; set => Set(ref _summary, value); }
    public string Tradeoffs { get => _tradeoffs; set => Set(ref _tradeoffs, value); }
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    public TorlaVo.Core.Design.Contracts.DesignDecisionAlternative Build() =>
        new(Key, Summary, string.IsNullOrWhiteSpace(Tradeoffs) ? null : Tradeoffs);
}

/// <summary>
/// One standard of a market review as edited. Selected marks the row shown; Summary and Gaps only
/// describe the entered fields.
/// </summary>
public sealed class SpecificationStandardEditor : SpecificationViewForm
{
    private bool _selected;
    private string _edition, _applicability, _scope, _rationale, _verificationPlan, _sourceLocation;
    private SpecificationDecisionSourceEditor? _sourceChoice;

    public SpecificationStandardEditor(SpecificationStandardReview standard, SpecificationDecisionSourceEditor? source)
    {
        Standard = standard.Standard;
        (_edition, _applicability, _scope, _rationale, _verificationPlan, _sourceLocation) =
            (standard.Edition, standard.Applicability, standard.Scope, standard.Rationale, standard.VerificationPlan, standard.SourceLocation ?? "");
        _sourceChoice = source;
    }

    public string Standard { get; }
    public bool Selected { get => _selected; set => Set(ref _selected, value); }
    public string Edition { get => _edition; set => Edit(ref _edition, value); }
    public string Applicability { get => _applicability; set => Edit(ref _applicability, value); }
    public string Scope { get => _scope; set => Edit(ref _scope, value); }
    public string Rationale { get => _rationale; set => Edit(ref _rationale, value); }
    public string VerificationPlan { get => _verificationPlan; set => Edit(ref _verificationPlan, value); }
    public string SourceLocation { get => _sourceLocation; set => Edit(ref _sourceLocation, value); }
    public SpecificationDecisionSourceEditor? SourceChoice { get => _sourceChoice; set => Edit(ref _sourceChoice, value); }

    public string Summary => $"{Standard}, {(Edition.Length > 0 ? Edition : "edition open")}: {(Applicability.Length > 0 ? Applicability : "applicability open")}";

    /// <summary>The fields still empty, for example "Scope, verification plan".</summary>
    public string Gaps => string.Join(", ", new[] { ("Edition", Edition), ("Applicability", Applicability), ("Scope", Scope),
            ("Reason", Rationale), ("Verification plan", VerificationPlan), ("Source", SourceChoice?.Title ?? "") }
        .Where(item => string.IsNullOrWhiteSpace(item.Item2)).Select(item => item.Item1));

    public SpecificationStandardReview Build() => new(Standard, Edition, Applicability, Scope, Rationale, VerificationPlan,
        SourceChoice?.Artifact, string.IsNullOrWhiteSpace(SourceLocation) ? null : SourceLocation);

    private void Edit<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        Set(ref field, value, name);
        Changed(nameof(Summary));
        Changed(nameof(Gaps));
    }
}

/// <summary>
/// The applicability review of a market decision: scope, coverage, reviewer and date, and the
/// standards reviewed, each with its source among the decision's sources.
/// </summary>
public sealed class SpecificationMarketEditor : SpecificationViewForm
{
    private readonly List<SpecificationStandardEditor> _standards = [];
    private string _productScope, _coverageRationale, _reviewer, _reviewDate;

    public SpecificationMarketEditor(string market, SpecificationMarketReview? saved,
        IReadOnlyList<SpecificationDecisionSourceEditor> sources, bool readOnly)
    {
        Market = market;
        IsReadOnly = readOnly;
        Sources = sources;
        (_productScope, _coverageRationale, _reviewer, _reviewDate) =
            (saved?.ProductScope ?? "", saved?.CoverageRationale ?? "", saved?.Reviewer ?? "", saved?.ReviewDate ?? "");
        // A saved standard keeps its source when that source is still offered; otherwise the row
        // waits for a new choice.
        foreach (var standard in saved?.Standards ?? [])
            Track(new SpecificationStandardEditor(standard, sources.FirstOrDefault(source => standard.Source is { } artifact &&
                CanonicalDesignJson.Serialize(source.Artifact) == CanonicalDesignJson.Serialize(artifact))));
    }

    public string Market { get; }
    public bool IsReadOnly { get; }
    public IReadOnlyList<SpecificationDecisionSourceEditor> Sources { get; }
    public IReadOnlyList<SpecificationStandardEditor> Standards => _standards;
    public string ProductScope { get => _productScope; set => Set(ref _productScope, value); }
    public string CoverageRationale { get => _coverageRationale; set => Set(ref _coverageRationale, value); }
    public string Reviewer { get => _reviewer; set => Set(ref _reviewer, value); }
    public string ReviewDate { get => _reviewDate; set => Set(ref _reviewDate, value); }

    /// <summary>Adds a standard to review by name; a name already listed is ignored.</summary>
    public void Add(string standard)
    {
        SpecificationIntake.RequireText(standard, 200, nameof(standard));
        if (IsReadOnly || _standards.Any(row => string.Equals(row.Standard.Trim(), standard.Trim(), StringComparison.OrdinalIgnoreCase))) return;
        Track(new SpecificationStandardEditor(new(standard.Trim(), "", "", "", "", "", null, null), null));
        Changed(nameof(Standards));
    }

    public SpecificationMarketReview Build() => new(Market, ProductScope, CoverageRationale, Reviewer, ReviewDate,
        _standards.Select(row => row.Build()).ToArray());

    /// <summary>A row's changes are raised under the row's own property names.</summary>
    private void Track(SpecificationStandardEditor row)
    {
        _standards.Add(row);
        row.PropertyChanged += (_, args) => Changed(args.PropertyName);
    }
}
