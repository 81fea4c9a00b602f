using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// A design input a decision can rest on, a requirement or an interview question, as it stood when
/// seen: its identity, kind, label, the hash of its state, a short summary, and why it cannot be
/// linked (null when it can).
/// </summary>
public sealed record SpecificationDecisionInput(
    StableDesignId Id,
    string Kind,
    string Label,
    StateHash Hash,
    string? Details,
    string? Issue = null);

/// <summary>One tracked input of a decision: as reviewed, as it is now (null when removed), and what that means for the choice.</summary>
public sealed record SpecificationDecisionInputStatus(
    SpecificationDecisionInput Reviewed,
    SpecificationDecisionInput? Current,
    string Explanation);

/// <summary>A decision's tracked inputs compared with the current design.</summary>
public sealed record SpecificationDecisionContextView(
    IReadOnlyList<SpecificationDecisionInputStatus> Inputs,
    bool IsSupported)
{
    public bool NeedsReview => Inputs.Any(input => input.Current is null || input.Current.Hash != input.Reviewed.Hash);

    public string Summary => !IsSupported ? "This decision's review context was saved by a newer version."
        : Inputs.Count == 0 ? "No design inputs tracked for this choice."
        : NeedsReview ? $"{Inputs.Count(input => input.Current is null || input.Current.Hash != input.Reviewed.Hash)} of {Inputs.Count} tracked inputs changed since this choice was reviewed."
        : $"{Inputs.Count} tracked inputs unchanged since this choice was reviewed.";
}

/// <summary>
/// What a principal decision was reviewed against, saved beside it as its own artifact: the tracked
/// inputs as they stood, and the market and environment reviews with the hash of the decision they
/// were saved with.
/// </summary>
public sealed record SpecificationDecisionContext(
    string SchemaVersion,
    DesignDecisionId DecisionId,
    IReadOnlyList<SpecificationDecisionInput> Inputs,
    SpecificationMarketReview? MarketReview,
    StateHash? MarketDecisionHash,
    SpecificationEnvironmentReview? EnvironmentReview,
    StateHash? EnvironmentDecisionHash)
{
    private const string Prefix = "specification-decision-context-";

    public static string DomainId(DesignDecisionId id) => Prefix + id.ToString().Replace(':', '-');

    public byte[] ExportBytes() => CanonicalDesignJson.SerializeToUtf8Bytes(this);

    /// <summary>The saved context of every decision that has one, by decision.</summary>
    public static IReadOnlyDictionary<DesignDecisionId, SpecificationDecisionContext> Read(SpecificationSnapshot snapshot) =>
        snapshot.Root.DesignContract.DomainArtifacts
            .Where(artifact => artifact.DomainId.StartsWith(Prefix, StringComparison.Ordinal))
            .Select(artifact => SpecificationPreparationArtifacts.Read<SpecificationDecisionContext>(snapshot, artifact.DomainId)!)
            .ToDictionary(context => context.DecisionId);

    /// <summary>The requirements and interview questions of the snapshot, in contract order.</summary>
    public static IReadOnlyList<SpecificationDecisionInput> Available(SpecificationSnapshot snapshot)
    {
        var contract = snapshot.Root.DesignContract;
        return contract.Requirements.Select(requirement => new SpecificationDecisionInput(
                requirement.Id.Value, "requirement", requirement.Statement ?? requirement.Id.ToString(),
                new StateHash(CanonicalDesignJson.ComputeHash(requirement)),
                requirement.AcceptanceMethod is null ? requirement.Statement : requirement.Statement + "\nAcceptance: " + requirement.AcceptanceMethod,
                string.IsNullOrWhiteSpace(requirement.Statement) ? "This requirement has no statement to track." : null))
            .Concat(contract.Assumptions.Select(question => new SpecificationDecisionInput(
                question.Id.Value, "question", question.Statement,
                new StateHash(CanonicalDesignJson.ComputeHash(question)),
                SpecificationDecisionQuestionDetails.Format(question),
                string.IsNullOrWhiteSpace(question.Statement) ? "This question has no statement to track." : null)))
            .ToArray();
    }

    /// <summary>Compares a saved context's inputs with the inputs available now; null without a saved context.</summary>
    public static SpecificationDecisionContextView? Inspect(SpecificationDecisionContext? context, IReadOnlyList<SpecificationDecisionInput> available)
    {
        if (context is null) return null;
        return new(context.Inputs.Select(reviewed =>
        {
            var current = available.SingleOrDefault(input => input.Id == reviewed.Id);
            return new SpecificationDecisionInputStatus(reviewed, current,
                current is null ? "Removed since this choice was reviewed"
                : current.Hash != reviewed.Hash ? "Changed since this choice was reviewed" : "Unchanged since review");
        }).ToArray(), context.SchemaVersion == "v1");
    }

    /// <summary>
    /// The context to save with a decision, or null when it would equal the saved one (or there is
    /// nothing to save). Every tracked input must be available and linkable now.
    /// </summary>
    public static SpecificationDecisionContext? Capture(SpecificationSnapshot snapshot, DesignDecisionId id,
        IReadOnlyList<StableDesignId> trackedInputs, SpecificationMarketReview? market, StateHash decisionHash,
        SpecificationEnvironmentReview? environment)
    {
        var available = Available(snapshot);
        var inputs = trackedInputs.Select(tracked => available.SingleOrDefault(input => input.Id == tracked)
            ?? throw new ArgumentException("Track only inputs present in this specification.")).ToArray();
        if (inputs.FirstOrDefault(input => input.Issue is not null) is { } invalid)
            throw new ArgumentException(invalid.Label + ": " + invalid.Issue);
        var saved = Read(snapshot).GetValueOrDefault(id);
        // A review left out of this save keeps the one saved earlier with the hash it was saved with.
        var context = new SpecificationDecisionContext("v1", id, inputs,
            market ?? saved?.MarketReview, market is null ? saved?.MarketDecisionHash : decisionHash,
            environment ?? saved?.EnvironmentReview, environment is null ? saved?.EnvironmentDecisionHash : decisionHash);
        if (saved is null && inputs.Length == 0 && context.MarketReview is null && context.EnvironmentReview is null)
            return null;
        return saved is not null && CanonicalDesignJson.Serialize(saved) == CanonicalDesignJson.Serialize(context) ? null : context;
    }
}

/// <summary>The current text of interview questions linked to a decision.</summary>
public sealed class SpecificationDecisionQuestionDetails(SpecificationSnapshot snapshot)
{
    internal static string Format(DesignAssumption question) =>
        question.Statement + "\nAnswer: " + (string.IsNullOrWhiteSpace(question.Resolution) ? "No recorded answer" : question.Resolution) +
        "\nStatus: " + question.Status;

    /// <summary>The question's text while it is unchanged since the input was seen; null for other inputs or a changed question.</summary>
    public string? Read(SpecificationDecisionInput input) =>
        input.Kind == "question" && snapshot.Root.DesignContract.Assumptions.SingleOrDefault(question => question.Id.Value == input.Id) is { } question &&
        new StateHash(CanonicalDesignJson.ComputeHash(question)) == input.Hash ? Format(question) : null;
}
