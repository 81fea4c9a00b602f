using System.Globalization;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// Reviewed relationships between observed external CAD and the intended specification: one
/// decision per observation, each bound to the exact span it was made on and to the CAD and
/// intent it was made against. Saved as one preparation artifact.
/// </summary>
public sealed record SpecificationCadReconciliation(string Schema, IReadOnlyList<SpecificationCadDecision> Decisions)
{
    private const string DomainId = "specification-cad-reconciliation", CurrentSchema = "torlavo.specification.cad-reconciliation.v1";

    /// <summary>The decisions a reviewer may record; the first is the default of a new decision.</summary>
    public static IReadOnlyList<SpecificationCadDecisionChoice> Outcomes { get; } =
    [
        new("matches", "Matches the specification", false),
        new("change-specification", "The specification needs to change", true),
        new("change-cad", "The CAD needs to change", true),
        new("not-applicable", "Outside the specified design", false)
    ];

    /// <summary>An empty reconciliation.</summary>
    public static SpecificationCadReconciliation Create() => new(CurrentSchema, []);

    /// <summary>The saved reconciliation of a snapshot, or null when none was saved.</summary>
    public static SpecificationCadReconciliation? Read(SpecificationSnapshot snapshot)
    {
        var saved = SpecificationPreparationArtifacts.Read<SpecificationCadReconciliation>(snapshot, DomainId);
        if (saved is not null && (saved.Schema != CurrentSchema || saved.Decisions is null || saved.Decisions.Any(decision => decision is null)))
            throw new InvalidDataException("Unsupported CAD reconciliation.");
        return saved;
    }

    /// <summary>The hash of the imported CAD source set a decision was made against.</summary>
    public static StateHash CadBasis(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return new(CanonicalDesignJson.ComputeHash(SpecificationCadDocument.Read(snapshot)?.Sources ?? []));
    }

    /// <summary>The hash of the intent a decision was made against: requirements, decisions and the logical design.</summary>
    public static StateHash IntentBasis(DesignRevisionRoot root)
    {
        ArgumentNullException.ThrowIfNull(root);
        return new(CanonicalDesignJson.ComputeHash(new { root.DesignContract.Requirements, root.DesignContract.Decisions, root.LogicalDesignGraph }));
    }

    /// <summary>
    /// The observations as they were when each decision was made, read again from the retained
    /// source each decision cites; decisions whose source is no longer retained are left out.
    /// </summary>
    public IReadOnlyDictionary<string, SpecificationCadObservation> RetainedObservations(DesignRevisionRoot root, IReadOnlyDictionary<string, byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var result = new Dictionary<string, SpecificationCadObservation>(StringComparer.Ordinal);
        foreach (var group in Decisions.GroupBy(decision => decision.Source.Artifact.RelativePath + "\n" + decision.Source.Artifact.ContentHash))
        {
            var source = group.First().Source;
            if (!files.TryGetValue(source.Artifact.RelativePath, out var bytes)) continue;
            var observations = SpecificationCadDocument.Observe(source, bytes).ToDictionary(item => item.Key, StringComparer.Ordinal);
            foreach (var decision in group)
                if (observations.TryGetValue(decision.ObservationKey, out var observation)) result[decision.ObservationKey] = observation;
        }
        return result;
    }

    /// <summary>
    /// Every saved decision with the observation it concerns and whether it needs review: the
    /// observation is absent from the latest import, its written span changed, or the intent
    /// changed since the decision.
    /// </summary>
    public static IReadOnlyList<SpecificationCadDecisionStatus> Inspect(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var saved = Read(snapshot);
        if (saved is null) return [];
        var files = snapshot.ExportFiles();
        var current = (SpecificationCadDocument.Read(snapshot)?.Inspect(files) ?? []).ToDictionary(item => item.Key, StringComparer.Ordinal);
        var retained = saved.RetainedObservations(snapshot.Root, files);
        var intent = IntentBasis(snapshot.Root);
        return [.. saved.Decisions.Select(decision =>
        {
            var present = current.GetValueOrDefault(decision.ObservationKey);
            var observation = present ?? retained.GetValueOrDefault(decision.ObservationKey) ?? new SpecificationCadObservation(
                decision.ObservationKey, decision.Source.Name, "", decision.ObservationKey, decision.Source.Name, 0, 0, 0,
                decision.SpanHash, "The reviewed source is no longer retained.");
            var choice = Outcomes.FirstOrDefault(item => item.Id == decision.Outcome);
            string? reason = present is null ? "The observation is absent from the latest import."
                : present.SpanHash != decision.SpanHash ? "The written CAD changed since the decision."
                : decision.IntentBasis != intent ? "The specification changed since the decision."
                : null;
            var explanation = reason is null
                ? (choice?.Label ?? decision.Outcome) + (choice?.ActionRequired == true ? " · the action is still open." : " · reviewed.")
                : reason + " Review the recorded decision again.";
            return new SpecificationCadDecisionStatus(decision, observation, reason is not null, choice?.ActionRequired ?? false, explanation);
        })];
    }

    /// <summary>
    /// Checks the decisions against the snapshot: one per observation in key order, a listed
    /// outcome, a rationale, live linked objects and a retained cited source.
    /// </summary>
    public void ValidateEdit(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (Schema != CurrentSchema || Decisions is null || Decisions.Count > 4096) throw new ArgumentException("Unsupported CAD reconciliation.");
        if (!Decisions.Select(decision => decision?.ObservationKey).SequenceEqual(
                Decisions.Select(decision => decision?.ObservationKey).Distinct().Order(StringComparer.Ordinal)))
            throw new ArgumentException("Record one decision per observation, in key order.");
        var files = snapshot.ExportFiles();
        var live = snapshot.Root.EnumerateLiveStableIds().Select(id => id.ToString()).ToHashSet(StringComparer.Ordinal);
        foreach (var decision in Decisions)
        {
            if (decision is null || string.IsNullOrEmpty(decision.ObservationKey) || decision.ObservationKey.Length > 1000)
                throw new ArgumentException("A decision needs the observation it concerns.");
            if (!Outcomes.Any(choice => choice.Id == decision.Outcome)) throw new ArgumentException("Choose a listed reconciliation outcome.");
            SpecificationIntake.RequireText(decision.Rationale, 4000, "Rationale");
            if (decision.RelatedObjectIds is null || decision.RelatedObjectIds.Count > 128 || decision.RelatedObjectIds.Any(id => !live.Contains(id)))
                throw new ArgumentException("Link a decision to at most 128 objects in this specification.");
            if (decision.Source?.Artifact is null || !files.TryGetValue(decision.Source.Artifact.RelativePath, out var bytes) ||
                TorlaVo.Core.Design.Artifacts.ArtifactHash.Compute(bytes) != decision.Source.Artifact.ContentHash)
                throw new InvalidOperationException("The CAD source of a decision is not retained in this specification.");
        }
    }

    /// <summary>The canonical bytes saved as the reconciliation artifact.</summary>
    public byte[] ExportBytes() => CanonicalDesignJson.SerializeToUtf8Bytes(this);
}

/// <summary>One reviewed relationship between an observation and the specification.</summary>
public sealed record SpecificationCadDecision(
    string ObservationKey,
    SpecificationCadSource Source,
    TorlaVo.Core.Design.Artifacts.ArtifactHash SpanHash,
    string Outcome,
    string Rationale,
    IReadOnlyList<string> RelatedObjectIds,
    StateHash CadBasis,
    StateHash IntentBasis);

/// <summary>A reconciliation outcome: its saved id, its wording, and whether it leaves an action open.</summary>
public sealed record SpecificationCadDecisionChoice(string Id, string Label, bool ActionRequired)
{
    public override string ToString() => Label;
}

/// <summary>A saved decision with the observation it concerns and its current review state.</summary>
public sealed record SpecificationCadDecisionStatus(
    SpecificationCadDecision Decision,
    SpecificationCadObservation Observation,
    bool NeedsReview,
    bool ActionRequired,
    string Explanation);

/// <summary>
/// How one reviewed observation differs now from when its decision was made, computed against one
/// exact revision so a stale comparison can be refused.
/// </summary>
public sealed record SpecificationCadReviewComparison(
    DesignRevisionHash CurrentRevision,
    string ObservationKey,
    SpecificationCadObservation? Reviewed,
    SpecificationCadObservation? Current,
    IReadOnlyList<string> Differences)
{
    /// <summary>Compares the saved decision's observation with the latest import.</summary>
    public static SpecificationCadReviewComparison Create(SpecificationSnapshot snapshot, string observationKey, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        token.ThrowIfCancellationRequested();
        var saved = SpecificationCadReconciliation.Read(snapshot) ?? throw new InvalidOperationException("No CAD reconciliation is saved.");
        if (!saved.Decisions.Any(decision => decision.ObservationKey == observationKey))
            throw new ArgumentException("Select a recorded relationship to compare.", nameof(observationKey));
        var files = snapshot.ExportFiles();
        var reviewed = saved.RetainedObservations(snapshot.Root, files).GetValueOrDefault(observationKey);
        token.ThrowIfCancellationRequested();
        var current = SpecificationCadDocument.Read(snapshot)?.Inspect(files).FirstOrDefault(item => item.Key == observationKey);
        var differences = new List<string>();
        if (reviewed is null) differences.Add("The reviewed source is no longer retained.");
        if (current is null) differences.Add("The observation is absent from the latest import.");
        if (reviewed is not null && current is not null)
        {
            if (reviewed.SpanHash == current.SpanHash) differences.Add("The written CAD is unchanged.");
            if (reviewed.Line != current.Line)
                differences.Add(string.Create(CultureInfo.InvariantCulture, $"Moved from line {reviewed.Line} to line {current.Line}."));
            var before = reviewed.Description.Split("; ", StringSplitOptions.RemoveEmptyEntries);
            var after = current.Description.Split("; ", StringSplitOptions.RemoveEmptyEntries);
            differences.AddRange(before.Except(after, StringComparer.Ordinal).Select(field => "Removed: " + field));
            differences.AddRange(after.Except(before, StringComparer.Ordinal).Select(field => "Added: " + field));
            if (reviewed.SpanHash != current.SpanHash && before.SequenceEqual(after))
                differences.Add("The written span changed outside its listed fields.");
        }
        return new(snapshot.RevisionHash, observationKey, reviewed, current, differences);
    }

    /// <summary>The comparison as one sentence for a discussion prompt, bounded in length.</summary>
    public string DiscussionContext()
    {
        var text = "Comparison with the reviewed CAD: " + string.Join(" ", Differences);
        return text.Length <= 2000 ? text : text[..2000] + "…";
    }
}
