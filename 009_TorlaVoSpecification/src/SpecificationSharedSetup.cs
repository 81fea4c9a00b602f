using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// The fabrication and assembly setup shared by the whole board: chosen from one accepted
/// circuit's setup, reviewed, and bound to the set of accepted circuits it was reviewed against.
/// </summary>
public sealed record SpecificationSharedSetup(
    string Schema,
    string SchemaVersion,
    StateHash Basis,
    ArtifactRef Source,
    SpecificationSharedSetupValues Values,
    string Rationale)
{
    private const string DomainId = "specification-shared-setup", CurrentSchema = "torlavo.specification.shared-setup";

    /// <summary>The package orderings a setup may prefer.</summary>
    public static IReadOnlyList<SpecificationSetupPackageChoice> PackageChoices { get; } =
    [
        new("SolderabilityFirst", "Easier to solder and inspect"),
        new("SizeFirst", "Smallest packages first")
    ];

    /// <summary>The saved setup of a snapshot, or null when none was saved.</summary>
    public static SpecificationSharedSetup? Read(SpecificationSnapshot snapshot)
    {
        var saved = SpecificationPreparationArtifacts.Read<SpecificationSharedSetup>(snapshot, DomainId);
        if (saved is not null && (saved.Schema != CurrentSchema || saved.SchemaVersion != "v1" || saved.Values is null))
            throw new InvalidDataException("Unsupported shared setup.");
        return saved;
    }

    /// <summary>
    /// The hash of the accepted circuit setups, in order. A saved setup whose basis differs was
    /// reviewed against other circuits and needs review again.
    /// </summary>
    public static StateHash ComputeBasis(SpecificationSnapshot snapshot, IReadOnlyList<SpecificationSharedSetupSource> sources)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(sources);
        return new StateHash(CanonicalDesignJson.ComputeHash(new
        {
            snapshot.Root.PackageId,
            Sources = sources.Select(source => source.Artifact).ToArray()
        }));
    }

    /// <summary>The setup values an accepted circuit was prepared with.</summary>
    public static SpecificationSharedSetupValues ValuesFrom(SpecificationSharedSetupSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return source.Values;
    }

    /// <summary>Checks the setup against the snapshot's current accepted circuits.</summary>
    public void ValidateEdit(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (Schema != CurrentSchema || SchemaVersion != "v1") throw new ArgumentException("Unsupported shared setup.");
        var sources = SpecificationSharedSetupSource.Read(snapshot);
        if (sources.Count == 0) throw new InvalidOperationException("Accept a circuit before reviewing its shared setup.");
        if (Basis != ComputeBasis(snapshot, sources))
            throw new InvalidOperationException("The accepted circuits changed. Reopen the shared setup review.");
        if (Source is null || !sources.Any(source => SpecificationMeasurement.SameSource(source.Artifact, Source)))
            throw new ArgumentException("Choose the setup of a circuit accepted in this specification.");
        (Values ?? throw new ArgumentException("Enter the shared setup values.")).Validate();
        SpecificationIntake.RequireText(Rationale, 8000, "Why this setup fits the complete board");
    }

    /// <summary>The canonical bytes saved as the shared-setup artifact.</summary>
    public byte[] ExportBytes() => CanonicalDesignJson.SerializeToUtf8Bytes(this);
}

/// <summary>The board-wide setup values, named as the circuit preparation setup names them.</summary>
public sealed record SpecificationSharedSetupValues(
    string PowerSource,
    IReadOnlyList<string> RailAssumptions,
    IReadOnlyList<string> Interfaces,
    IReadOnlyList<string> ReservedPins,
    string AssemblyStyle,
    string PackagePreference,
    string StackingHeaderChoice)
{
    /// <summary>Checks the wording limits and the package preference.</summary>
    public void Validate()
    {
        SpecificationIntake.RequireText(PowerSource, 200, "Power source");
        foreach (var (name, list) in new[] { ("Rail assumptions", RailAssumptions), ("Interfaces", Interfaces), ("Reserved pins", ReservedPins) })
            if (list is null || list.Count > 64 || list.Any(item => string.IsNullOrWhiteSpace(item) || item.Length > 200))
                throw new ArgumentException($"{name}: list at most 64 entries of up to 200 characters, one a line.");
        if (AssemblyStyle is null || AssemblyStyle.Length > 100) throw new ArgumentException("Assembly style must contain at most 100 characters.");
        if (!SpecificationSharedSetup.PackageChoices.Any(choice => choice.Key == PackagePreference))
            throw new ArgumentException("Choose a listed package preference.");
        if (StackingHeaderChoice is null || StackingHeaderChoice.Length > 200)
            throw new ArgumentException("The stacking header choice must contain at most 200 characters.");
    }
}

/// <summary>One offered package ordering: its setup key and what it means.</summary>
public sealed record SpecificationSetupPackageChoice(string Key, string Label);

/// <summary>One labelled value of a circuit's setup, shown beside the shared setup editor.</summary>
public sealed record SpecificationSetupField(string Label, string Value);

/// <summary>The setup one accepted circuit preparation was made with, as retained in the revision.</summary>
public sealed record SpecificationSharedSetupSource(
    ArtifactRef Artifact,
    SpecificationSharedSetupValues Values,
    IReadOnlyList<SpecificationSetupField> Fields)
{
    /// <summary>The accepted circuit preparations of a snapshot that carry a setup, in input order.</summary>
    public static IReadOnlyList<SpecificationSharedSetupSource> Read(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var files = snapshot.ExportFiles();
        return [.. snapshot.Root.AuthoritativeInputs
            .Where(input => input.Artifact.RelativePath.StartsWith("inputs/electrical/preparation-", StringComparison.Ordinal))
            .Select(input => (input.Artifact, Record: SpecificationCircuitRecord.Read(files[input.Artifact.RelativePath])))
            .Where(item => item.Record.Configuration is { ValueKind: JsonValueKind.Object })
            .Select(item => Create(item.Artifact, item.Record.Configuration!.Value))];
    }

    private static SpecificationSharedSetupSource Create(ArtifactRef artifact, JsonElement configuration)
    {
        string Text(string name) => configuration.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        string[] List(string name) => configuration.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? [.. value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!)]
            : [];
        // An absent package preference is the setup's default ordering, solderability first.
        var package = Text("packagePreference") is { Length: > 0 } preference ? preference : SpecificationSharedSetup.PackageChoices[0].Key;
        var values = new SpecificationSharedSetupValues(Text("powerSource"), List("railAssumptions"), List("interfaces"),
            List("reservedPins"), Text("assemblyStyle"), package, Text("stackingHeaderChoice"));
        SpecificationSetupField[] fields =
        [
            new("Board family", Text("boardFamily")),
            new("Power source", values.PowerSource),
            new("Rail assumptions", string.Join(", ", values.RailAssumptions)),
            new("Interfaces", string.Join(", ", values.Interfaces)),
            new("Reserved pins", string.Join(", ", values.ReservedPins)),
            new("Assembly style", values.AssemblyStyle),
            new("Package preference", SpecificationSharedSetup.PackageChoices.FirstOrDefault(choice => choice.Key == package)?.Label ?? package),
            new("Stacking header", values.StackingHeaderChoice)
        ];
        return new(artifact, values, fields);
    }
}

/// <summary>The shared-setup state of a snapshot: the accepted circuit setups and the saved review.</summary>
public sealed record SpecificationSharedSetupReview(
    IReadOnlyList<SpecificationSharedSetupSource> Sources,
    SpecificationSharedSetup? Saved,
    bool IsCurrent)
{
    public bool HasSources => Sources.Count > 0;

    /// <summary>Accepted circuits exist and no setup was reviewed against exactly them.</summary>
    public bool NeedsReview => HasSources && !IsCurrent;

    public static SpecificationSharedSetupReview Inspect(SpecificationSnapshot snapshot)
    {
        var sources = SpecificationSharedSetupSource.Read(snapshot);
        var saved = SpecificationSharedSetup.Read(snapshot);
        return new(sources, saved, saved is not null && saved.Basis == SpecificationSharedSetup.ComputeBasis(snapshot, sources));
    }
}
