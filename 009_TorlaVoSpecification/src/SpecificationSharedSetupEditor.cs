/*
 * Edits the shared setup of a specification snapshot for a form. The constructor picks the source
 * that matches the saved setup, or else the first source, and loads the saved values or the values
 * derived from that source. Every editable setter goes through Update, which clears a reported
 * save problem and the Reviewed flag and calls Changed for Problem and CanSave. Problem validates
 * a freshly built request and rejects one identical to the saved setup. Build returns that request
 * only once Reviewed is set and Problem is null.
 */
namespace TorlaVo.Specification;

public sealed class SpecificationSharedSetupEditor : SpecificationViewForm
{
    SpecificationSharedSetupSource _source; string _power, _rails, _interfaces, _reserved, _assembly, _packages, _headers, _rationale;
    bool _reviewed; string? _saveProblem; readonly string? _original; readonly TorlaVo.Core.Design.Serialization.StateHash _basis;

    public SpecificationSharedSetupEditor(SpecificationSnapshot snapshot)
    {
        Snapshot = snapshot; Review = SpecificationSharedSetupReview.Inspect(snapshot);
        _basis = SpecificationSharedSetup.ComputeBasis(snapshot, Sources);
        // Sources[0] below needs at least one source, so an empty review is rejected here.
        if (!Review.HasSources) throw new ArgumentException("Accept a circuit before reviewing its shared setup.");
        // Sources are matched by their canonical JSON, not by reference. With no saved setup or no
        // match, the first source is used, and SingleOrDefault throws if two sources match.
        _source = Sources.SingleOrDefault(source => Review.Saved is { } saved && TorlaVo.Core.Design.Serialization.CanonicalDesignJson.Serialize(source.Artifact) == TorlaVo.Core.Design.Serialization.CanonicalDesignJson.Serialize(saved.Source)) ?? Sources[0];
        var values = Review.Saved?.Values ?? SpecificationSharedSetup.ValuesFrom(_source);
        _power = values.PowerSource; _rails = Join(values.RailAssumptions); _interfaces = Join(values.Interfaces); _reserved = Join(values.ReservedPins);
        _assembly = values.AssemblyStyle; _packages = values.PackagePreference; _headers = values.StackingHeaderChoice; _rationale = Review.Saved?.Rationale ?? "";
        // Holds the canonical JSON of the saved setup so Problem can detect an unchanged request.
        // It is null when nothing is saved, so any valid request counts as a change.
        _original = Review.Saved is { } saved2 ? TorlaVo.Core.Design.Serialization.CanonicalDesignJson.Serialize(saved2) : null;
    }

    public SpecificationSnapshot Snapshot { get; }
    public SpecificationSharedSetupReview Review { get; }
    public IReadOnlyList<SpecificationSharedSetupSource> Sources => Review.Sources;
    public SpecificationSharedSetupSource Source
    {
        get => _source;
        set
        {
            // A value that is not one of the review's sources is silently ignored.
            if (!Sources.Contains(value)) return;
            Update(ref _source, value); Changed(nameof(SourceFields));
        }
    }
    public IReadOnlyList<SpecificationSetupField> SourceFields => Source.Fields;
    public string PowerSource { get => _power; set => Update(ref _power, value); }
    public string RailAssumptions { get => _rails; set => Update(ref _rails, value); }
    public string Interfaces { get => _interfaces; set => Update(ref _interfaces, value); }
    public string ReservedPins { get => _reserved; set => Update(ref _reserved, value); }
    public string AssemblyStyle { get => _assembly; set => Update(ref _assembly, value); }
    public string PackagePreference { get => _packages; set { Update(ref _packages, value); Changed(nameof(PackageChoice)); } }
    /// <summary>
    /// The getter returns null when the stored key matches no known choice. The setter ignores null
    /// and any choice outside PackageChoices.
    /// </summary>
    public SpecificationSetupPackageChoice? PackageChoice { get => SpecificationSharedSetup.PackageChoices.SingleOrDefault(choice => choice.Key == PackagePreference); set { if (value is not null && SpecificationSharedSetup.PackageChoices.Contains(value)) PackagePreference = value.Key; } }
    public string StackingHeaderChoice { get => _headers; set => Update(ref _headers, value); }
    public string Rationale { get => _rationale; set => Update(ref _rationale, value); }
    /// <summary>
    /// Uses Set rather than Update, so changing Reviewed does not reset itself.
    /// </summary>
    public bool Reviewed { get => _reviewed; set { Set(ref _reviewed, value); Changed(nameof(CanSave)); } }
    public bool CanSave => Reviewed && Problem is null;
    public string? Problem
    {
        get
        {
            if (_saveProblem is not null) return _saveProblem;
            // Any ArgumentException from value validation or the rationale check becomes the shown
            // problem. A problem from ReportProblem takes precedence until the next edit.
            try { var request = Request(); request.Values.Validate(); SpecificationIntake.RequireText(Rationale, 8000, "Why this setup fits the complete board"); return TorlaVo.Core.Design.Serialization.CanonicalDesignJson.Serialize(request) == _original ? "The shared setup has not changed." : null; }
            catch (ArgumentException ex) { return ex.Message; }
        }
    }
    public void UseSourceValues()
    {
        // Every field except Rationale is overwritten, and each setter resets the review.
        var values = SpecificationSharedSetup.ValuesFrom(Source); PowerSource = values.PowerSource; RailAssumptions = Join(values.RailAssumptions);
        Interfaces = Join(values.Interfaces); ReservedPins = Join(values.ReservedPins); AssemblyStyle = values.AssemblyStyle; PackagePreference = values.PackagePreference; StackingHeaderChoice = values.StackingHeaderChoice;
    }
    public SpecificationSharedSetup Build()
    {
        if (!CanSave) throw new InvalidOperationException($"Review the shared setup before saving. {Problem}"); return Request();
    }
    public void ReportProblem(string message) { _saveProblem = message; Reviewed = false; Changed(nameof(Problem)); }
    SpecificationSharedSetup Request() => new("torlavo.specification.shared-setup", "v1", _basis, Source.Artifact, new SpecificationSharedSetupValues(PowerSource, Lines(RailAssumptions), Lines(Interfaces), Lines(ReservedPins), AssemblyStyle, PackagePreference, StackingHeaderChoice), Rationale);
    static string Join(IReadOnlyList<string> values) => string.Join(Environment.NewLine, values);
    /// <summary>
    /// Splitting on '\n' and trimming strips the '\r' that Join adds on Windows, and blank lines
    /// are dropped. For example, "A\r\n\r\nB " gives ["A", "B"].
    /// </summary>
    static string[] Lines(string text) => text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    /// <summary>
    /// Assigning an equal value returns early, so review state and problems stay as they were.
    /// </summary>
    void Update<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null) { if (EqualityComparer<T>.Default.Equals(field, value)) return; Set(ref field, value, name); _saveProblem = null; Reviewed = false; Changed(nameof(Problem)); Changed(nameof(CanSave)); }
}
