using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// A reviewed per-pin operating voltage: both bounds in one unit with the retained document, its
/// locator and the conditions they hold under; with no bounds, no source and no locator it
/// withdraws the pin's range.
/// </summary>
public sealed record SpecificationPinVoltageChange(
    string Unit,
    decimal? Minimum,
    decimal? Maximum,
    ArtifactRef? Source,
    string Locator,
    string Conditions)
{
    /// <summary>A withdrawal carries no bounds.</summary>
    public bool IsWithdrawal => Minimum is null && Maximum is null;

    /// <summary>Checks the change's own shape: a known unit, both bounds or neither, and the source and locator only a recorded range has.</summary>
    public void Validate()
    {
        if (Unit is not ("V" or "mV" or "uV")) throw new ArgumentException("Choose V, mV or uV for the voltage bounds.");
        if (Minimum is null != Maximum is null) throw new ArgumentException("Enter both voltage bounds or withdraw the range.");
        if ((Conditions ?? "").Length > 1000) throw new ArgumentException("Keep the operating conditions within 1000 characters.");
        if (IsWithdrawal)
        {
            if (Source is not null || !string.IsNullOrEmpty(Locator))
                throw new ArgumentException("A withdrawn range cites no source.");
            return;
        }
        if (Minimum > Maximum) throw new ArgumentException("The minimum voltage cannot exceed the maximum.");
        if (Source is null) throw new ArgumentException("Choose a retained source for the voltage bounds.");
        SpecificationIntake.RequireText(Locator, 300, "Page, table or section of the voltage bounds");
    }

    /// <summary>
    /// Checks the change, and that its source is an authoritative input of the snapshot whose
    /// retained bytes still have the recorded hash.
    /// </summary>
    public void ValidateSource(SpecificationSnapshot snapshot)
    {
        Validate();
        if (Source is not { } source) return;
        if (!snapshot.Root.AuthoritativeInputs.Any(input => SpecificationMeasurement.SameSource(input.Artifact, source)) ||
            !snapshot.ExportFiles().TryGetValue(source.RelativePath, out var bytes) ||
            ArtifactHash.Compute(bytes) != source.ContentHash)
            throw new ArgumentException("Choose a source retained in this specification.");
    }

    /// <summary>The recorded bounds as a voltage range in the chosen unit, or null for a withdrawal.</summary>
    public DesignRange? CreateRange() => IsWithdrawal ? null : new DesignRange("voltage", Unit, Minimum!.Value, Maximum!.Value);
}

/// <summary>The retained record of one pin-voltage review: the part and pin basis it was made against and the change.</summary>
public sealed record SpecificationPinVoltageRecord(string Schema, StateHash Basis, SpecificationPinVoltageChange Change);

/// <summary>A pin's recorded voltage review, whether its basis moved since, and the status line shown for it.</summary>
public sealed record SpecificationPinVoltageReview(
    TorlaVo.Core.Design.Contracts.DesignPinId PinId,
    SpecificationPinVoltageRecord Record,
    bool IsStale,
    string Status);
