using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>One environmental condition linked to the saved numeric requirement that covers it, with the requirement's hash when linked and why it covers the condition.</summary>
public sealed record SpecificationEnvironmentTarget(
    string Key,
    DesignRequirementId? RequirementId,
    StateHash? RequirementHash,
    string Rationale);

/// <summary>One condition of an environment decision as it stands: the target saved for it, if any, and its open gap (empty when covered).</summary>
public sealed record SpecificationEnvironmentTargetStatus(
    string Key,
    SpecificationEnvironmentTarget? Reviewed,
    string Gap);

/// <summary>
/// The temperature or humidity review saved with its principal decision: for each of the topic's two
/// conditions, the saved numeric requirement whose range covers it.
/// </summary>
public sealed record SpecificationEnvironmentReview(
    string Topic,
    IReadOnlyList<SpecificationEnvironmentTarget> Targets)
{
    /// <summary>The two conditions each environment topic reviews.</summary>
    public static IReadOnlyList<string> Keys(string topic) => topic switch
    {
        "temperature" => ["operating-temperature", "storage-temperature"],
        "humidity" => ["operating-humidity", "condensing-humidity"],
        _ => throw new ArgumentException("Choose the temperature or humidity decision.", nameof(topic))
    };

    public static string Title(string key) => key switch
    {
        "operating-temperature" => "Operating temperature",
        "storage-temperature" => "Storage temperature",
        "operating-humidity" => "Operating humidity",
        "condensing-humidity" => "Condensation exposure",
        _ => key
    };

    /// <summary>The numeric requirement rule a topic's ranges are written in.</summary>
    public static string RuleFor(string topic) => $"torlavo.requirement.{topic}-limit.v1";

    /// <summary>
    /// What keeps a requirement from covering a condition: no numeric limit, a limit of another
    /// quantity, one needing review, or a range without both ends. Empty when it covers it.
    /// </summary>
    public static string RangeGap(SpecificationMeasurementReportItem? item, string topic)
    {
        if (item is null) return "This requirement has no numeric range.";
        if (item.Measurement.Input.RuleId != RuleFor(topic)) return "This requirement's numeric limit is not a " + topic + " range.";
        if (item.NeedsReview) return string.Join(" ", item.IssueDetails);
        return item.Measurement.Input.Minimum is null || item.Measurement.Input.Maximum is null
            ? "Record both ends of the range." : "";
    }

    /// <summary>
    /// The state of each condition of a topic. A saved target counts only while the decision it was
    /// saved with is unchanged and its requirement still has the hash it was reviewed with.
    /// </summary>
    public static IReadOnlyList<SpecificationEnvironmentTargetStatus> Inspect(SpecificationSnapshot snapshot, string topic,
        SpecificationEnvironmentReview? review, bool basisMatches, IReadOnlyList<SpecificationMeasurementReportItem> limits) =>
        Keys(topic).Select(key =>
        {
            var target = review?.Targets.SingleOrDefault(item => item.Key == key);
            if (target?.RequirementId is not { } id) return new SpecificationEnvironmentTargetStatus(key, target, "Link a saved numeric requirement.");
            var requirement = snapshot.Root.DesignContract.Requirements.SingleOrDefault(item => item.Id == id);
            var gap = requirement is null ? "The linked requirement was removed."
                : target.RequirementHash != new StateHash(CanonicalDesignJson.ComputeHash(requirement)) ? "The linked requirement changed after this review."
                : !basisMatches ? "The decision changed after this review."
                : RangeGap(limits.SingleOrDefault(item => item.Requirement.Id == id), topic);
            if (gap.Length == 0 && string.IsNullOrWhiteSpace(target.Rationale)) gap = "Explain how this requirement covers the condition.";
            return new SpecificationEnvironmentTargetStatus(key, target, gap);
        }).ToArray();

    /// <summary>
    /// Each of the topic's conditions appears once; a linked requirement exists with the hash it was
    /// chosen with, and the rationale stays within 2,000 characters.
    /// </summary>
    public void ValidateSelection(SpecificationSnapshot snapshot)
    {
        var keys = Keys(Topic);
        if (Targets is null || Targets.Count != keys.Count || keys.Any(key => Targets.Count(target => target.Key == key) != 1))
            throw new ArgumentException("Review each environmental condition once.");
        foreach (var target in Targets)
        {
            if (target.Rationale is null || target.Rationale.Length > 2000)
                throw new ArgumentException("Keep each environmental rationale within 2,000 characters.");
            if (target.RequirementId is not { } id) continue;
            var requirement = snapshot.Root.DesignContract.Requirements.SingleOrDefault(item => item.Id == id);
            if (requirement is null || target.RequirementHash != new StateHash(CanonicalDesignJson.ComputeHash(requirement)))
                throw new ArgumentException("Choose a replacement for a removed or changed environmental requirement.");
        }
    }
}
