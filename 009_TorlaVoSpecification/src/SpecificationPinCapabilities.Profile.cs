using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// A device's documented pin capabilities as reviewed by the user: the part and the device basis it
/// was reviewed against, the device and documentation revision, the retained source, notes, one
/// capability per retained pin, and the drafts whose suggestions were used.
/// </summary>
public sealed record SpecificationPinCapabilities(
    string Schema,
    string SchemaVersion,
    DesignPartId PartId,
    StateHash DeviceBasis,
    string Device,
    string DocumentRevision,
    ArtifactRef Source,
    string Notes,
    IReadOnlyList<SpecificationPinCapability> Pins,
    IReadOnlyList<SpecificationPinDraftUse>? Assistance)
{
    public const string SchemaId = "torlavo.specification.pin-capabilities";
    private const string DomainPrefix = "specification-pin-capabilities/";

    /// <summary>The domain id the profile of one part is saved under.</summary>
    public static string DomainId(DesignPartId partId) => DomainPrefix + partId;

    /// <summary>
    /// The hash of everything that identifies the device and its pins: the part's policy, part
    /// number, library files and each pin's keys. Any change makes an earlier review stale.
    /// </summary>
    public static StateHash Basis(SpecificationSnapshot snapshot, DesignPartId partId)
    {
        var graph = snapshot.Root.LogicalDesignGraph;
        var part = graph.Parts.Single(value => value.Id == partId);
        return new(CanonicalDesignJson.ComputeHash(new object[]
        {
            part.Id, part.BindingPolicy, part.ManufacturerPartNumber ?? "", part.GenericPolicy ?? "",
            part.SymbolArtifact, part.FootprintArtifact,
            graph.Pins.Where(pin => pin.PartId == partId).OrderBy(pin => pin.Id.ToString(), StringComparer.Ordinal)
                .Select(pin => new[] { pin.Id.ToString(), pin.SymbolPinKey, pin.FootprintPadKey }).ToArray()
        }));
    }

    /// <summary>Every saved profile of the revision.</summary>
    public static IReadOnlyList<SpecificationPinCapabilities> Read(SpecificationSnapshot snapshot) =>
        snapshot.Root.DesignContract.DomainArtifacts.Where(value => value.DomainId.StartsWith(DomainPrefix, StringComparison.Ordinal))
            .Select(value => SpecificationPreparationArtifacts.Read<SpecificationPinCapabilities>(snapshot, value.DomainId)!)
            .ToArray();

    /// <summary>The retained documents a profile may cite: the authoritative inputs and captured evidence sources.</summary>
    public static IReadOnlyList<ArtifactRef> AvailableSources(SpecificationSnapshot snapshot) =>
        SpecificationReviewPlan.AvailableSources(snapshot);

    /// <summary>
    /// Checks a profile before saving: an existing part reviewed against its current basis, the
    /// device and documentation revision, a retained source, and one reviewed capability for every
    /// retained pin of the part, each with at least one function and where it is documented.
    /// </summary>
    public void ValidateEdit(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var graph = snapshot.Root.LogicalDesignGraph;
        if (Schema != SchemaId || SchemaVersion != (Assistance is null ? "v1" : "v2"))
            throw new ArgumentException("This device capability format is not supported.");
        if (!graph.Parts.Any(part => part.Id == PartId)) throw new ArgumentException("Choose an existing device.");
        if (DeviceBasis != Basis(snapshot, PartId))
            throw new ArgumentException("The device or its pins changed. Review the device capabilities again.");
        SpecificationIntake.RequireText(Device, 200, "Device");
        SpecificationIntake.RequireText(DocumentRevision, 200, "Documentation revision");
        if ((Notes ?? "").Length > 4000) throw new ArgumentException("Keep the notes within 4000 characters.");
        if (Source is null || !AvailableSources(snapshot).Any(source => SpecificationMeasurement.SameSource(source, Source)))
            throw new ArgumentException("Select the exact retained device documentation.");
        var pins = graph.Pins.Where(pin => pin.PartId == PartId).Select(pin => pin.Id).ToHashSet();
        if (Pins is null || Pins.Count != pins.Count || !Pins.Select(pin => pin.PinId).ToHashSet().SetEquals(pins))
            throw new ArgumentException("Review every retained pin of the device exactly once.");
        foreach (var pin in Pins)
        {
            SpecificationIntake.RequireText(pin.Locator, 300, "Where the pin's functions are documented");
            if (pin.Functions is null || pin.Functions.Count is < 1 or > 64)
                throw new ArgumentException("Give every pin one to 64 documented functions.");
            foreach (var function in pin.Functions)
            {
                SpecificationIntake.RequireText(function.Function, 300, "Pin function");
                SpecificationIntake.RequireText(function.Direction, 50, "Pin function direction");
                SpecificationIntake.RequireText(function.SignalType, 50, "Pin function signal type");
            }
        }
        // Every use names pins of a draft made for this part.
        if (Assistance is not null && (Assistance.Count is < 1 or > 16 || Assistance.Any(use => use.Draft.Input.PartId != PartId ||
                use.Pins.Count == 0 || use.Pins.Any(id => !pins.Contains(id)))))
            throw new ArgumentException("A used draft does not belong to this device.");
    }

    public byte[] ExportBytes() => CanonicalDesignJson.SerializeToUtf8Bytes(this);
}

/// <summary>A saved capability profile and whether it still matches its device.</summary>
public sealed record SpecificationPinCapabilityReview(SpecificationPinCapabilities Profile, bool IsStale, string Status)
{
    /// <summary>Every saved profile with a status line; one whose device basis moved is stale.</summary>
    public static IReadOnlyList<SpecificationPinCapabilityReview> Inspect(SpecificationSnapshot snapshot) =>
        SpecificationPinCapabilities.Read(snapshot).Select(profile =>
        {
            bool stale = !snapshot.Root.LogicalDesignGraph.Parts.Any(part => part.Id == profile.PartId) ||
                profile.DeviceBasis != SpecificationPinCapabilities.Basis(snapshot, profile.PartId);
            return new SpecificationPinCapabilityReview(profile, stale, stale
                ? "Review the device capabilities again: the device or its pins changed."
                : $"Reviewed against {profile.Device} documentation revision {profile.DocumentRevision}.");
        }).ToArray();
}
