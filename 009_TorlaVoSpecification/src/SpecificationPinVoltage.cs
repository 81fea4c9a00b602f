/*
 * Records and checks reviewed operating-voltage ranges for single logical pins. Retain stores an
 * optional source document and a JSON review record through a caller-supplied input callback. It
 * then rebuilds the pin descriptor with a voltage quantity whose provenance points at those stored
 * files. Inspect reads each pin's review back, checks its bytes against content hashes, and marks
 * it stale when the part and pin fields or the ranges no longer match the record. The editor holds
 * the form's fields, and Build turns them into a change, with Problem showing the message of any
 * ArgumentException that Build throws.
 */
using System.Globalization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>Purpose-built review of per-pin manufacturer operating voltage.</summary>
public static class SpecificationPinVoltage
{
    /// <summary>
    /// Retain writes this schema into every record, and Inspect rejects any record whose schema
    /// differs.
    /// </summary>
    public const string Schema = "torlavo.specification.pin-voltage.v1";
    /// <summary>
    /// Owns, AvailableSources and Inspect recognise review records written by Retain by this path
    /// prefix.
    /// </summary>
    const string ReviewPrefix = "inputs/electrical/pin-voltage-review-";

    /// <summary>
    /// Leaves out earlier review records, so they cannot be offered as evidence for a new review.
    /// </summary>
    public static IReadOnlyList<ArtifactRef> AvailableSources(SpecificationSnapshot snapshot) =>
        SpecificationPinCapabilities.AvailableSources(snapshot)
            .Where(source => !source.RelativePath.StartsWith(ReviewPrefix, StringComparison.Ordinal)).ToArray();

    /// <summary>
    /// Retain uses this test to drop the earlier review quantity before it appends the new one, so
    /// a pin holds at most one reviewed quantity.
    /// </summary>
    static bool Owns(DesignQuantity quantity) => quantity.Provenance
        .Any(source => source.RelativePath.StartsWith(ReviewPrefix, StringComparison.Ordinal));

    /// <summary>
    /// Inspect compares the stored hash with a fresh one. Changing any field listed here, such as
    /// the pin function or the footprint pad key, marks the review stale. The ranges are left out
    /// of the hash because Inspect compares them separately.
    /// </summary>
    static StateHash Basis(LogicalPartBinding part, LogicalPin pin) => new(CanonicalDesignJson.ComputeHash(
        (part.Id, part.BindingPolicy, part.ManufacturerPartNumber, part.GenericPolicy,
            part.SymbolArtifact, part.FootprintArtifact,
            pin.Id, pin.SymbolPinKey, pin.FootprintPadKey, pin.Function,
            pin.Descriptor.Direction, pin.Descriptor.SignalType)));

    /// <summary>
    /// The input callback receives bytes, a name stem, an extension and a kind, and it returns the
    /// reference of the stored file.
    /// </summary>
    internal static LogicalEndpointDescriptor Retain(SpecificationSnapshot snapshot,
        LogicalPartBinding part, LogicalPin pin, SpecificationPinVoltageChange change,
        Func<byte[], string, string, string, ArtifactRef> input)
    {
        // This check runs before the original bytes are looked up by path below.
        change.ValidateSource(snapshot);
        if (change.Source is { } original)
        {
            // The extension is lowercased before the check. For example, "Sheet.PDF" becomes
            // ".pdf" and keeps that extension, while "data.xlsx" is stored as ".bin".
            string extension = Path.GetExtension(original.RelativePath).ToLowerInvariant();
            if (extension is not (".pdf" or ".txt" or ".csv" or ".png" or ".jpg" or ".jpeg" or ".md" or ".json"))
                extension = ".bin";
            // The change now points at the stored copy, so both the record and the quantity
            // reference the copy and not the original path.
            change = change with
            {
                Source = input(snapshot.ExportFiles()[original.RelativePath], "pin-voltage-document", extension, "user-asset")
            };
        }
        // The record keeps the basis as it was at review time, which is what Inspect later
        // compares against.
        var record = new SpecificationPinVoltageRecord(Schema, Basis(part, pin), change);
        var review = input(CanonicalDesignJson.SerializeToUtf8Bytes(record), "pin-voltage-review", ".json", "user-asset");
        // The document comes first in provenance, then the review. Inspect expects two entries
        // when there is a source and one entry when there is not. Value and tolerance must stay
        // null.
        var quantity = new DesignQuantity("voltage", "V", null, null, change.CreateRange(),
            change.Source is null ? new[] { review } : new[] { change.Source, review });
        var descriptor = pin.Descriptor;
        // The descriptor and the quantity get the same range. Inspect checks both against the
        // record, so a later edit to either one marks the review stale.
        return new LogicalEndpointDescriptor(descriptor.Direction, descriptor.SignalType,
            descriptor.ElectricalDomain, change.CreateRange(),
            descriptor.Quantities.Where(value => !Owns(value)).Append(quantity).ToArray(),
            descriptor.ExtensionData, descriptor.InputTie);
    }

    public static IReadOnlyList<SpecificationPinVoltageReview> Inspect(SpecificationSnapshot snapshot)
    {
        var output = new List<SpecificationPinVoltageReview>();
        IReadOnlyDictionary<string, byte[]> files = snapshot.ExportFiles();

        // A reference passes only if it matches an authoritative input, exists in the exported
        // files and hashes to its recorded content hash. One failure throws and stops the whole
        // Inspect.
        byte[] ReadSource(ArtifactRef reference)
        {
            if (!snapshot.Root.AuthoritativeInputs.Any(input => SpecificationMeasurement.SameSource(input.Artifact, reference)) ||
                !files.TryGetValue(reference.RelativePath, out var bytes) ||
                ArtifactHash.Compute(bytes) != reference.ContentHash)
                throw new InvalidDataException("The operating range's exact source or review bytes are missing.");
            return bytes;
        }

        // Pins without a reviewed quantity are skipped. A pin with more than one reviewed quantity
        // throws.
        foreach (var pin in snapshot.Root.LogicalDesignGraph.Pins)
        {
            var reviewed = pin.Descriptor.Quantities.Where(Owns).ToArray();
            if (reviewed.Length == 0) continue;
            if (reviewed.Length != 1) throw new InvalidDataException("A pin has conflicting operating-range review records.");
            var quantity = reviewed[0];
            // Only the exact shape that Retain writes is accepted.
            if (quantity.QuantityKind != "voltage" || quantity.Unit != "V" || quantity.Value is not null ||
                quantity.Tolerance is not null || quantity.ExtensionData.Count != 0)
                throw new InvalidDataException("The reviewed voltage quantity has unsupported semantics.");
            var reviews = quantity.Provenance.Where(source => source.RelativePath.StartsWith(ReviewPrefix, StringComparison.Ordinal)).ToArray();
            if (reviews.Length != 1) throw new InvalidDataException("A pin operating range needs one exact review record.");
            byte[] bytes = ReadSource(reviews[0]);
            // The size limit is checked after the bytes have passed the hash check and before they
            // are deserialized.
            if (bytes.Length > 32_000) throw new InvalidDataException("The operating-range review is too large.");
            var record = CanonicalDesignJson.Deserialize<SpecificationPinVoltageRecord>(System.Text.Encoding.UTF8.GetString(bytes));
            if (record.Schema != Schema || record.Change is null || !record.Basis.IsKnown)
                throw new InvalidDataException("Unsupported operating-range review.");
            record.Change.Validate();
            // The provenance count must match the record: 2 when the change has a source, 1 when
            // it has none.
            if (quantity.Provenance.Count != (record.Change.Source is null ? 1 : 2))
                throw new InvalidDataException("The reviewed voltage quantity has unexpected provenance.");
            if (record.Change.Source is { } source)
            {
                // The document's bytes are checked here only; the returned bytes are not used.
                ReadSource(source);
                if (!quantity.Provenance.Any(value => SpecificationMeasurement.SameSource(value, source)))
                    throw new InvalidDataException("The operating-range quantity lost its document provenance.");
            }
            // Single throws if no part, or more than one part, has this id.
            var part = snapshot.Root.LogicalDesignGraph.Parts.Single(part => part.Id == pin.PartId);
            // The review is stale if the part or pin basis changed, or if either stored range
            // differs from the range the record produces.
            bool stale = record.Basis != Basis(part, pin) || !SameRange(pin.Descriptor.OperatingRange, record.Change.CreateRange()) ||
                !SameRange(quantity.OperatingRange, record.Change.CreateRange());
            string label = Label(pin.Descriptor.OperatingRange);
            // A record without a range reports a withdrawal. Otherwise the status joins the label,
            // the locator and the conditions.
            string current = record.Change.CreateRange() is null
                ? "Operating range withdrawn; voltage compatibility remains unresolved."
                : label + " · " + record.Change.Locator + " · " + record.Change.Conditions;
            // Stale reviews show the re-review prompt instead of the current text.
            output.Add(new(pin.Id, record, stale,
                stale ? "Review this voltage range after the device, terminal or function changed." : current));
        }
        return output;
    }

    /// <summary>
    /// The format drops trailing zeros, and the invariant culture keeps a decimal point. For
    /// example, 1.800 and 3.60 give "Operating voltage: 1.8–3.6 V".
    /// </summary>
    public static string Label(DesignRange? range) => range is null
        ? "Operating voltage range not recorded."
        : string.Create(CultureInfo.InvariantCulture,
            $"Operating voltage: {range.Minimum:0.############################}–{range.Maximum:0.############################} {range.Unit}");

    /// <summary>
    /// Null equals only null. Otherwise the canonical hashes are compared, so separate instances
    /// with equal values count as the same range.
    /// </summary>
    static bool SameRange(DesignRange? left, DesignRange? right) => left is null || right is null
        ? left is null && right is null
        : CanonicalDesignJson.ComputeHash(left) == CanonicalDesignJson.ComputeHash(right);
}

/// <summary>Per-pin ranges use Project sources.</summary>
public sealed class SpecificationPinVoltageEditor : SpecificationViewForm
{
    /// <summary>
    /// The order matters here: index 0 is "keep" and index 1 is "record". IsRecording and
    /// IsChanging compare Mode against these two entries.
    /// </summary>
    public static IReadOnlyList<string> Modes { get; } =
        ["Keep current range", "Record or reaffirm range", "Withdraw range"];

    public static IReadOnlyList<string> Units { get; } = ["V", "mV", "uV"];
    readonly SpecificationSnapshot? _snapshot;
    string _mode = "Keep current range", _minimum = "", _maximum = "", _unit = "V", _locator = "", _conditions = "";
    SpecificationReviewSourceChoice? _source;
    public SpecificationPinVoltageEditor(SpecificationSnapshot? snapshot,
        TorlaVo.Core.Design.Logical.DesignRange? current = null, SpecificationPinVoltageReview? review = null,
        IReadOnlyList<SpecificationReviewSourceChoice>? sources = null)
    {
        _snapshot = snapshot;
        Sources = sources ?? ResolveSources(snapshot);
        // A review's status is preferred over the plain label for the current range.
        Current = review?.Status ?? SpecificationPinVoltage.Label(current);
        var record = review?.Record.Change;
        // Values from the review record take priority. When there is no review, the fields are
        // seeded from the current range.
        _minimum = Format(record?.Minimum ?? current?.Minimum);
        _maximum = Format(record?.Maximum ?? current?.Maximum);
        _unit = record?.Unit ?? current?.Unit ?? "V";
        _locator = record?.Locator ?? "";
        _conditions = record?.Conditions ?? "";
        // If the recorded source is not among the offered choices, this stays null, and recording
        // will then ask for a source.
        _source = record?.Source is { } original
            ? Sources.FirstOrDefault(source => SpecificationMeasurement.SameSource(source.Artifact, original)) : null;
    }
    public string Current { get; }
    public static IReadOnlyList<SpecificationReviewSourceChoice> ResolveSources(SpecificationSnapshot? snapshot)
    {
        if (snapshot is null) return [];
        IReadOnlyList<SpecificationEvidenceView> evidence = SpecificationEvidence.Read(snapshot);
        // The title comes from the first evidence item with the same content hash, or null if
        // there is none.
        return SpecificationPinVoltage.AvailableSources(snapshot).Select(source =>
            new SpecificationReviewSourceChoice(source, evidence.FirstOrDefault(item =>
                item.Source.ContentHash == source.ContentHash)?.Title)).ToArray();
    }
    public IReadOnlyList<SpecificationReviewSourceChoice> Sources { get; }
    /// <summary>
    /// IsRecording and IsChanging depend on Mode, so they are notified as well.
    /// </summary>
    public string Mode { get => _mode; set { Update(ref _mode, value); Changed(nameof(IsRecording), nameof(IsChanging)); } }
    public bool IsRecording => Mode == Modes[1];
    public bool IsChanging => Mode != Modes[0];
    public string Minimum { get => _minimum; set => Update(ref _minimum, value); }
    public string Maximum { get => _maximum; set => Update(ref _maximum, value); }
    public string Unit { get => _unit; set => Update(ref _unit, value); }
    public SpecificationReviewSourceChoice? Source
    {
        get => _source;
        // SourceDetail depends on Source, so it is refreshed as well.
        set { Update(ref _source, value); Changed(nameof(SourceDetail)); }
    }
    public string SourceDetail => Source is null
        ? "Capture the document in Project sources, then select its retained file."
        : Source.Artifact.RelativePath + " · " + Source.Artifact.ContentHash;
    public string Locator { get => _locator; set => Update(ref _locator, value); }
    public string Conditions { get => _conditions; set => Update(ref _conditions, value); }
    /// <summary>
    /// Build runs on every read. Only ArgumentException is turned into a message; other exceptions
    /// still propagate.
    /// </summary>
    public string Problem
    {
        get
        {
            try { Build(); return ""; }
            catch (ArgumentException error) { return error.Message; }
        }
    }

    public SpecificationPinVoltageChange? Build()
    {
        if (!Modes.Contains(Mode)) throw new ArgumentException("Choose how to review this voltage range.");
        // "Keep current range" returns null, meaning there is nothing to apply.
        if (!IsChanging) return null;
        if (_snapshot is null)
            throw new ArgumentException("Open the specification before choosing a range source.");
        if (IsRecording && (Source is null || !Sources.Contains(Source)))
            throw new ArgumentException("Choose a retained source for the voltage bounds.");
        // Withdrawing produces unit V with no bounds, no source and an empty locator, but it keeps
        // the Conditions text.
        var change = new SpecificationPinVoltageChange(IsRecording ? Unit : "V",
            IsRecording ? Number(Minimum) : null, IsRecording ? Number(Maximum) : null,
            IsRecording ? Source!.Artifact : null, IsRecording ? Locator : "", Conditions);
        change.ValidateSource(_snapshot);
        // This is called only for its checks; the result is discarded.
        _ = change.CreateRange();
        return change;
    }
    /// <summary>
    /// Only a sign and a decimal point are allowed, with no surrounding spaces. Inputs such as
    /// "3.3V", "1,000", " 3.3" or "1e3" are rejected.
    /// </summary>
    static decimal Number(string text) => decimal.TryParse(text,
        System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign,
        System.Globalization.CultureInfo.InvariantCulture, out var value)
        ? value : throw new ArgumentException("Enter both voltage bounds using a decimal point, without unit text.");
    /// <summary>
    /// Uses the same trailing-zero-free format as Label, so a reopened value shows as it was
    /// entered, for example "3.3".
    /// </summary>
    static string Format(decimal? value) => value?.ToString("0.############################",
        System.Globalization.CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Equal values are skipped, so no notifications fire. Any real edit also notifies Problem,
    /// because every field can change the validation message.
    /// </summary>
    void Update<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        Set(ref field, value, name);
        Changed(nameof(Problem));
    }
}
