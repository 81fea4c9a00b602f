/*
 * Edits the numeric measurement limit and optional CAD dimension check attached to a design
 * requirement. The constructor loads the stored measurement into string fields and snapshots them
 * as JSON, and HasChanges compares that snapshot with the current form. Each input setter clears
 * the Reviewed flag, so any edit must be re-reviewed before BuildChange will apply it. Quantity
 * selects the schema rule, which supplies both the unit list and the schema id written into the
 * change.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Requirements;

namespace TorlaVo.Specification;

public sealed class SpecificationMeasurementEditor : SpecificationViewForm
{
    /// <summary>
    /// Sentinel that heads CadMetrics; choosing it means no CAD check, and BuildChange tests for it
    /// by value.
    /// </summary>
    public const string NoCadCheck = "No CAD measurement";

    public IReadOnlyList<string> Quantities { get; } = Array.AsReadOnly(RequirementSchemaCatalog.All.Select(rule => rule.AnchorKey).ToArray());
    /// <summary>
    /// Rebuilt on every read from Rule, so it follows the current Quantity.
    /// </summary>
    public IReadOnlyList<string> Units => Array.AsReadOnly(Rule.Units.Select(unit => unit.Unit).ToArray());
    public IReadOnlyList<string> CadMetrics { get; } = new[] { NoCadCheck }.Concat(SpecificationCadMeasurement.Metrics.Values).ToArray();
    public bool Supported { get; }
    public bool NeedsReview { get; }
    public string ReviewedStatement { get; }

    private readonly string _original;
    private bool _enabled;
    private bool _reviewed;
    private string _quantity;
    private string _unit;
    private string _subject;
    private string _condition;
    private string _value;
    private string _minimum;
    private string _maximum;
    private string _cadMetric;
    private string _cadRationale;
    private readonly bool _hadCadCheck;

    public SpecificationMeasurementEditor(DesignRequirement requirement)
    {
        var measurement = SpecificationMeasurement.Read(requirement);
        // Only the two measurement schema ids, or a requirement with neither schema id nor
        // payload, can be edited; BuildChange throws on changes to anything else.
        Supported = requirement.PayloadSchemaId is "torlavo.specification.measurement.v1" or "torlavo.specification.measurement.v2" ||
            requirement.PayloadSchemaId is null && requirement.Payload is null;
        _enabled = measurement != null;
        _quantity = measurement == null ? "voltage" : RequirementSchemaCatalog.GetRequired(measurement.Input.RuleId).AnchorKey;
        _unit = measurement?.Input.Unit ?? "V";
        _subject = measurement?.Input.Subject ?? "";
        _condition = measurement?.Input.Condition ?? "";
        _value = Format(measurement?.Input.Value);
        _minimum = Format(measurement?.Input.Minimum);
        _maximum = Format(measurement?.Input.Maximum);
        _cadMetric = measurement?.CadCheck?.Label ?? NoCadCheck;
        _cadRationale = measurement?.CadCheck?.Rationale ?? "";
        _hadCadCheck = measurement?.CadCheck != null;
        // Flags a stored measurement whose reviewed meaning no longer matches the requirement, or
        // whose existing CAD check is out of date for that meaning and input.
        NeedsReview = measurement != null &&
            (measurement.ReviewedRequirement != SpecificationMeasurement.Meaning(requirement) ||
                measurement.CadCheck is { } cad && !cad.IsCurrent(SpecificationMeasurement.Meaning(requirement), measurement.Input));
        ReviewedStatement = measurement?.ReviewedRequirement.Statement ?? "No numeric intent has been reviewed.";
        // Taken after every field is set, so HasChanges starts false; _reviewed starts false, so
        // ticking Reviewed alone already counts as a change.
        _original = Form();
    }

    public bool HasChanges => Form() != _original;

    public bool Enabled
    {
        get => _enabled;
        set => SetInput(ref _enabled, value);
    }

    public bool Reviewed
    {
        get => _reviewed;
        set
        {
            // Uses Set rather than SetInput so that ticking the box does not clear itself; Notify
            // refreshes HasChanges because Reviewed is part of the snapshot.
            Set(ref _reviewed, value);
            Notify();
        }
    }

    public string Quantity
    {
        get => _quantity;
        set
        {
            // Unknown or unchanged quantities are ignored, so they never drop an existing review.
            if (!Quantities.Contains(value, StringComparer.Ordinal) || _quantity == value) return;
            Set(ref _quantity, value);
            // If the old unit is not offered by the new rule, the rule's first unit is chosen; for
            // example, "V" carried over to a rule that does not list it becomes Units[0].
            if (!Units.Contains(_unit, StringComparer.Ordinal)) Unit = Units[0];
            Changed(nameof(Units));
            InvalidateReview();
        }
    }

    public string Unit
    {
        get => _unit;
        set => SetInput(ref _unit, value);
    }

    public string Subject
    {
        get => _subject;
        set => SetInput(ref _subject, value);
    }

    public string Condition
    {
        get => _condition;
        set => SetInput(ref _condition, value);
    }

    public string Value
    {
        get => _value;
        set => SetInput(ref _value, value);
    }

    public string Minimum
    {
        get => _minimum;
        set => SetInput(ref _minimum, value);
    }

    public string Maximum
    {
        get => _maximum;
        set => SetInput(ref _maximum, value);
    }

    public string CadMetric
    {
        get => _cadMetric;
        set
        {
            // Labels outside CadMetrics are ignored silently.
            if (CadMetrics.Contains(value)) SetInput(ref _cadMetric, value);
        }
    }

    public string CadRationale
    {
        get => _cadRationale;
        set => SetInput(ref _cadRationale, value);
    }

    public void InvalidateReview()
    {
        Reviewed = false;
        Notify();
    }

    private void SetInput<T>(ref T field, T value, [CallerMemberName] string? property = null)
    {
        // Re-entering the same value returns early and keeps the review.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        Set(ref field, value, property);
        InvalidateReview();
    }

    /// <summary>Returns null when the reviewer's updated form matches this editor's snapshot.</summary>
    public SpecificationMeasurementChange? BuildChange()
    {
        // The change check runs first, so an unsupported requirement can be opened and closed
        // unchanged without an error; a disabled form yields null for both parts and needs no
        // review.
        if (!HasChanges) return null;
        if (!Supported) throw new InvalidOperationException("Preserve this requirement's existing typed data.");
        if (!Enabled) return new SpecificationMeasurementChange(null, null);
        if (!Reviewed) throw new InvalidOperationException("Review the numeric limit against the requirement, then select the review checkbox before applying it.");
        // A chosen metric builds a CAD change, choosing none where a check existed yields a
        // removal with null parts, and otherwise there is no CAD change.
        var cadChange = (CadMetric != NoCadCheck)
            ? BuildCadChange()
            : _hadCadCheck
                ? new SpecificationCadMeasurementChange(null, null)
                : null;
        // Blank numeric fields become null; Parse throws on malformed text.
        return new(new(Rule.SchemaId, Subject.Trim(), Condition.Trim(), Unit, Parse(Value), Parse(Minimum), Parse(Maximum)), cadChange);
    }

    private SpecificationCadMeasurementChange BuildCadChange()
    {
        // Only the length-limit rule accepts a CAD dimension, and the rationale must pass
        // RequireText with a limit of 4000.
        if (Rule.SchemaId != "torlavo.requirement.length-limit.v1")
            throw new ArgumentException("CAD dimensions require a length limit.");
        SpecificationIntake.RequireText(CadRationale, 4000, nameof(CadRationale));
        // Single requires exactly one metric with this label.
        var metric = SpecificationCadMeasurement.Metrics.Single(pair => pair.Value == CadMetric);
        return new(metric.Key, CadRationale);
    }

    /// <summary>
    /// Throws unless exactly one rule has this anchor key; the Quantity setter keeps the value
    /// within Quantities.
    /// </summary>
    private RequirementSchemaRule Rule => RequirementSchemaCatalog.All.Single(rule => rule.AnchorKey == Quantity);
    private void Notify() => Changed(nameof(HasChanges));

    /// <summary>
    /// NeedsReview and ReviewedStatement are left out, so they never count as changes.
    /// </summary>
    private string Form() => JsonSerializer.Serialize(
        new { Enabled, Reviewed, Quantity, Unit, Subject, Condition, Value, Minimum, Maximum, CadMetric, CadRationale });

    /// <summary>
    /// A custom pattern with the invariant culture writes the decimal in full with a dot and no
    /// exponent, e.g. 3.3m becomes "3.3" and 0.0000001m "0.0000001", so Parse reads it back unchanged.
    /// </summary>
    private static string Format(decimal? value) => value?.ToString("0.############################", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Only a leading sign and a dot are allowed: "-0.5" gives -0.5m, while "1,000", "1e3" and "
    /// 3.3" throw; empty or whitespace gives null.
    /// </summary>
    private static decimal? Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (!decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsed))
            throw new ArgumentException("Use decimal numbers with a dot and no thousands separator, or leave the value unknown.");
        return parsed;
    }
}
