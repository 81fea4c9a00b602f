using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;

namespace TorlaVo.Specification;

/// <summary>The model's structured reply: its explanation, follow-up questions and reviewable suggestions.</summary>
public sealed record SpecificationIntakeResponse(
    string Message,
    IReadOnlyList<string> FollowUpQuestions,
    IReadOnlyList<SpecificationIntakeSuggestion> Suggestions);

/// <summary>
/// A model reply verified against the snapshot its request was made for: the request, the raw
/// response it came from and the parsed, checked suggestions.
/// </summary>
public sealed record SpecificationIntakeReply(
    SpecificationIntakeRequest Request,
    SpecificationModelResponse ModelResponse,
    SpecificationIntakeResponse Response);

/// <summary>
/// The retained record of one accepted intake review: the request and exact model response, and the
/// reviewed choices accepted and rejected. It is saved beside the change it produced under
/// "intake/reviews/&lt;hash&gt;.json", and that change carries <see cref="ChangeKey"/> as its
/// idempotency key.
/// </summary>
public sealed record SpecificationIntakeReview(
    string SchemaId,
    string OperationId,
    SpecificationIntakeRequest Request,
    SpecificationModelResponse ModelResponse,
    IReadOnlyList<SpecificationReviewedSuggestion> Accepted)
{
    public IReadOnlyList<SpecificationRejectedSuggestion>? Rejected { get; init; }

    /// <summary>"intake/" followed by the hash of the exported review, e.g. "intake/sha256:ab12…".</summary>
    [JsonIgnore]
    public string ChangeKey => "intake/" + ArtifactHash.Compute(ExportBytes());

    /// <summary>The review's file: the hash without its "sha256:" prefix under intake/reviews.</summary>
    [JsonIgnore]
    public string RelativePath => "intake/reviews/" + ArtifactHash.Compute(ExportBytes()).ToString()[7..] + ".json";

    public byte[] ExportBytes() => JsonSerializer.SerializeToUtf8Bytes(this, SpecificationIntake.JsonOptions);

    /// <summary>
    /// Reads a retained review and checks it belongs where it was found: it is stored in its exact
    /// exported form, the file name matches its content hash and exactly one sealed change carries
    /// its change key.
    /// </summary>
    public static SpecificationIntakeReview Read(string path, byte[] bytes, IReadOnlyList<DesignChangeSet> changes)
    {
        SpecificationIntakeReview review;
        try
        {
            review = JsonSerializer.Deserialize<SpecificationIntakeReview>(bytes, SpecificationIntake.JsonOptions)
                ?? throw new InvalidDataException("An intake review is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("An intake review cannot be read.", exception);
        }
        if (!review.SchemaId.StartsWith("torlavo.specification.intake-review.v", StringComparison.Ordinal) ||
            review.Accepted is null || review.Request is null || review.ModelResponse is null)
            throw new InvalidDataException("Unsupported intake review.");
        if (!review.ExportBytes().AsSpan().SequenceEqual(bytes) || review.RelativePath != path)
            throw new InvalidDataException("An intake review does not match its retained name.");
        if (changes.Count(change => change.IsExecutable && change.IdempotencyKey == review.ChangeKey) != 1)
            throw new InvalidDataException("An intake review is missing its sealed change.");
        return review;
    }
}
