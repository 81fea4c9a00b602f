using System.Text.Json;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// One saved decision on a model proposal: the proposal's key, the retained review that rejected it
/// and the suggestion's index there, and, once reopened, the reason for a new review.
/// </summary>
public sealed record SpecificationIntakeDecision(
    string ProposalKey,
    string ReviewPath,
    int Index,
    string? ReconsiderationReason);

/// <summary>A saved proposal decision as shown for review, with the suggestion it was made on.</summary>
public sealed record SpecificationIntakeDecisionView(
    SpecificationIntakeDecision Decision,
    SpecificationIntakeSuggestion Suggestion,
    string? RejectionReason)
{
    public string Kind => Suggestion.Kind;
    public string Text => Suggestion.Text;

    /// <summary>A rejection stays in force until it has been reopened with a reason.</summary>
    public bool IsRejected => Decision.ReconsiderationReason is null;
}

/// <summary>
/// The specification's saved decisions on model proposals, kept as a preparation artifact so that a
/// rejected proposal is not offered for acceptance again until it is explicitly reopened.
/// </summary>
public sealed record SpecificationIntakeDecisions(
    string SchemaId,
    string SchemaVersion,
    IReadOnlyList<SpecificationIntakeDecision> Decisions)
{
    private const string DomainId = "specification-intake-decisions";

    public static SpecificationIntakeDecisions Create() => new("torlavo.specification.intake-decisions", "v1", []);

    public static SpecificationIntakeDecisions? Read(SpecificationSnapshot snapshot)
    {
        var document = SpecificationPreparationArtifacts.Read<SpecificationIntakeDecisions>(snapshot, DomainId);
        if (document is not null && (document.SchemaId != "torlavo.specification.intake-decisions" ||
            document.SchemaVersion != "v1" || document.Decisions is null ||
            document.Decisions.Select(item => item.ProposalKey).Distinct(StringComparer.Ordinal).Count() != document.Decisions.Count))
            throw new InvalidDataException("Unsupported proposal decisions.");
        return document;
    }

    public byte[] ExportBytes() => CanonicalDesignJson.SerializeToUtf8Bytes(this);

    /// <summary>The key a decision on a proposal is saved under: its derived proposal key.</summary>
    public static string Key(SpecificationIntakeSuggestion suggestion) => SpecificationDerivedArtifacts.ProposalKey(suggestion);

    /// <summary>Each saved decision with its suggestion, read from the retained review that made it.</summary>
    public IReadOnlyList<SpecificationIntakeDecisionView> Inspect(SpecificationSnapshot snapshot)
    {
        var files = snapshot.ExportFiles();
        return Decisions.Select(decision =>
        {
            if (!files.TryGetValue(decision.ReviewPath, out var bytes))
                throw new InvalidDataException("A saved proposal decision is missing its retained review.");
            var review = JsonSerializer.Deserialize<SpecificationIntakeReview>(bytes, SpecificationIntake.JsonOptions)!;
            var response = JsonSerializer.Deserialize<SpecificationIntakeResponse>(review.ModelResponse.Content, SpecificationIntake.JsonOptions)!;
            if (decision.Index < 0 || decision.Index >= response.Suggestions.Count ||
                Key(response.Suggestions[decision.Index]) != decision.ProposalKey)
                throw new InvalidDataException("A saved proposal decision does not match its retained review.");
            return new SpecificationIntakeDecisionView(decision, response.Suggestions[decision.Index],
                review.Rejected?.SingleOrDefault(item => item.Index == decision.Index)?.Reason);
        }).ToArray();
    }

    /// <summary>
    /// A suggestion is accepted or rejected at most once per review, and every rejection carries a
    /// reason of at most 2000 characters.
    /// </summary>
    public static void ValidateChoices(IReadOnlyList<SpecificationReviewedSuggestion> accepted, IReadOnlyList<SpecificationRejectedSuggestion> rejected)
    {
        var indices = accepted.Select(item => item.Index).Concat(rejected.Select(item => item.Index)).ToArray();
        if (indices.Distinct().Count() != indices.Length)
            throw new ArgumentException("Accept or reject each suggestion once.", nameof(accepted));
        foreach (var item in rejected)
            SpecificationIntake.RequireText(item.Reason, 2000, nameof(rejected));
    }

    /// <summary>The same checks as <see cref="ValidateChoices"/> over accepted indices, rejections and amended choices of a reply.</summary>
    public static void Require(SpecificationIntakeResponse response, IEnumerable<int> accepted,
        IEnumerable<SpecificationRejectedSuggestion>? rejected, IEnumerable<SpecificationReviewedSuggestion>? amended)
    {
        var acceptedIndices = accepted.ToArray();
        if (acceptedIndices.Any(index => index < 0 || index >= response.Suggestions.Count))
            throw new ArgumentException("Unknown suggestion index.", nameof(accepted));
        if ((amended ?? []).Any(choice => !acceptedIndices.Contains(choice.Index)))
            throw new ArgumentException("Only an accepted suggestion can be amended.", nameof(amended));
        ValidateChoices(acceptedIndices.Select(index => (amended ?? []).FirstOrDefault(choice => choice.Index == index)
            ?? new SpecificationReviewedSuggestion(index, response.Suggestions[index].Text)).ToArray(), (rejected ?? []).ToArray());
    }

    /// <summary>
    /// Refuses to accept a proposal that was rejected earlier and not reopened for a new review,
    /// whether the model offers it again or the reviewer's destination leads back to it.
    /// </summary>
    public static void RequireAcceptanceAllowed(SpecificationSnapshot snapshot, SpecificationIntakeSuggestion suggestion,
        SpecificationReviewedSuggestion choice)
    {
        var key = Key(suggestion);
        if (Read(snapshot)?.Decisions.Any(item => item.ProposalKey == key && item.ReconsiderationReason is null) == true)
            throw new ArgumentException("This proposal was rejected earlier. Reopen it for a new review before accepting it.", nameof(choice));
    }
}
