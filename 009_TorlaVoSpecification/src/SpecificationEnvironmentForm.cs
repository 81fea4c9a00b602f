/*
 * Edits one review that links saved numeric requirements to environment conditions.
 * SpecificationEnvironmentEditor builds a single option list from the snapshot's requirements and
 * the card's existing links, then creates one target editor per target status, all sharing that
 * list. Each target editor holds a selected option and a rationale, and its change events are
 * relayed by the parent as Targets and Summary changes. Build on the parent gathers each target's
 * Build, and HasChanges compares the canonical JSON of that result with the JSON captured at
 * construction.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

public sealed class SpecificationEnvironmentTargetEditor : SpecificationViewForm
{
    private SpecificationEnvironmentRequirement _selected;
    private string _rationale;

    public SpecificationEnvironmentTargetEditor(
        string key,
        IReadOnlyList<SpecificationEnvironmentRequirement> options,
        SpecificationEnvironmentTargetStatus status)
    {
        Key = key;
        Options = options;
        // Non-empty only when the saved status both named a requirement and reported a gap.
        SavedStatus = status.Reviewed?.RequirementId is not null
            && status.Gap.Length > 0 ? $"At the last save: {status.Gap}" : "";
        // When no saved id exists, the null-id placeholder at the front of the list matches.
        // Otherwise the first option is the fallback.
        _selected = options.SingleOrDefault(option => option.Id == status.Reviewed?.RequirementId) ?? options[0];
        _rationale = status.Reviewed?.Rationale ?? "";
    }

    public string Key { get; }
    public string Title => SpecificationEnvironmentReview.Title(Key);
    public string SavedStatus { get; }
    public IReadOnlyList<SpecificationEnvironmentRequirement> Options { get; }

    public SpecificationEnvironmentRequirement Selected
    {
        get => _selected;
        set
        {
            // A value outside Options is ignored, so the selection always stays within the shared
            // list.
            if (!Options.Contains(value)) return;
            Set(ref _selected, value);
            // These properties read from Selected, so bindings must hear that they changed too.
            Changed(nameof(Description));
            Changed(nameof(Gap));
            Changed(nameof(Minimum));
            Changed(nameof(Maximum));
            Changed(nameof(Unit));
        }
    }

    public string Rationale
    {
        get => _rationale;
        // Gap also depends on the rationale, so it is announced along with it.
        set { Set(ref _rationale, value); Changed(nameof(Gap)); }
    }

    public string Description => Selected.Description;
    /// <summary>
    /// The option's own gap wins. Otherwise a blank rationale produces a prompt. For example, a
    /// linked requirement with both ends of its range and an empty rationale still shows a gap,
    /// which keeps Summary in its open state.
    /// </summary>
    public string Gap => Selected.Gap.Length > 0 ? Selected.Gap
        : string.IsNullOrWhiteSpace(Rationale) ? "Explain how this requirement covers the condition." : "";
    public string Minimum => Selected.Minimum;
    public string Maximum => Selected.Maximum;
    public string Unit => Selected.Unit == "degC" ? "°C" : Selected.Unit;

    public SpecificationEnvironmentTarget Build()
    {
        // With the placeholder selected, the target carries a null id and a null hash.
        return new SpecificationEnvironmentTarget(
            Key,
            Selected.Id,
            Selected.Hash,
            Rationale);
    }
}

/// <summary>
/// Links saved numeric requirements to the temperature or humidity conditions
/// of a review and builds the resulting review.
/// </summary>
public sealed class SpecificationEnvironmentEditor : SpecificationViewForm
{
    private readonly string _original;
    public SpecificationEnvironmentEditor(
        SpecificationSnapshot snapshot,
        SpecificationDecisionCard card,
        bool readOnly)
    {
        // The literal text "null" stands for an absent review, so HasChanges always has a string
        // to compare.
        _original = card.EnvironmentReview is null
            ? "null"
            : CanonicalDesignJson.Serialize(card.EnvironmentReview);
        Topic = card.Template.Key;
        IsReadOnly = readOnly;
        var report = SpecificationMeasurementReport.Inspect(snapshot).Items;
        var requirements = snapshot.Root.DesignContract.Requirements;
        // OfType drops targets that carry no requirement id.
        var linked = card.EnvironmentReview?.Targets
            .Select(target => target.RequirementId).OfType<DesignRequirementId>().ToArray()
            ?? [];
        // The placeholder comes first. Its unit follows the topic, degC for temperature and %
        // otherwise.
        List<SpecificationEnvironmentRequirement> options =
        [
            new(null, null, "Choose a saved numeric requirement",
                "Create or review numeric requirements in the product map, then link them here.",
                "Choose a saved requirement with both ends of the range.", "?", "?",
                Topic == "temperature" ? "degC" : "%")
        ];
        foreach (var requirement in requirements)
        {
            var measurement = report.SingleOrDefault(item => item.Node.Selection.ObjectId == requirement.Id.Value);
            // A requirement is offered only if its measurement uses the topic's rule or it is
            // already linked, so an existing link stays selectable.
            if (measurement?.Measurement.Input.RuleId != SpecificationEnvironmentReview.RuleFor(Topic)
                && !linked.Contains(requirement.Id)) continue;
            var input = measurement?.Measurement.Input;
            var gap = SpecificationEnvironmentReview.RangeGap(measurement, Topic);
            options.Add(new SpecificationEnvironmentRequirement(
                requirement.Id,
                new StateHash(CanonicalDesignJson.ComputeHash(requirement)),
                requirement.Statement ?? requirement.Id.ToString(),
                measurement?.Description ?? "No numeric range", gap, Format(input?.Minimum),
                Format(input?.Maximum), input?.Unit ?? ""));
        }
        // Linked ids that no longer exist in the contract get a replacement prompt that keeps the
        // saved hash. Distinct stops two targets linking the same removed id from adding it twice.
        foreach (var missing in linked.Where(id => requirements.All(requirement => requirement.Id != id)).Distinct())
        {
            var target = card.EnvironmentReview!.Targets.First(target => target.RequirementId == missing);
            options.Add(new SpecificationEnvironmentRequirement(
                missing, target.RequirementHash, $"Removed requirement · {missing}",
                "Choose a replacement for the removed requirement.",
                "The linked requirement was removed.", "?", "?", ""));
        }
        Targets = card.EnvironmentTargets.Select(status => new SpecificationEnvironmentTargetEditor(
            status.Key, options.AsReadOnly(), status)).ToArray();
        // Any property change in a target can alter Summary, because Summary reads every target's
        // Gap.
        foreach (var target in Targets) target.PropertyChanged += (_, _) =>
        {
            Changed(nameof(Targets));
            Changed(nameof(Summary));
        };
    }

    public string Topic { get; }
    public bool IsReadOnly { get; }
    public bool HasChanges => _original != CanonicalDesignJson.Serialize(Build());
    public IReadOnlyList<SpecificationEnvironmentTargetEditor> Targets { get; }

    public string Summary => Targets.Any(target => target.Gap.Length > 0)
        ? "Keep missing ranges open. Component preparation waits for both conditions to be reviewed."
        : "Both ranges are linked. Review their scope before saving this choice.";

    public SpecificationEnvironmentReview Build()
    {
        return new SpecificationEnvironmentReview(
            Topic,
            Targets.Select(target => target.Build()).ToArray());
    }

    private static string Format(decimal? number)
    {
        // G29 drops trailing zeros, so 40.50 becomes "40.5". The invariant culture keeps the
        // decimal point, and a missing value shows "?".
        return number?.ToString("G29", System.Globalization.CultureInfo.InvariantCulture) ?? "?";
    }
}
