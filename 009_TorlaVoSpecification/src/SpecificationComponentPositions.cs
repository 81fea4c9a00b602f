using System.Globalization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// Reviewed fixed positions of components and fiducials, measured from each footprint's origin in
/// the frame of the board outline they were reviewed against. Saved as one preparation artifact.
/// </summary>
public sealed record SpecificationComponentPositions(
    string Schema,
    string SchemaVersion,
    ArtifactRef OutlineSource,
    IReadOnlyList<SpecificationComponentPosition> Positions,
    string Rationale)
{
    private const string DomainId = "specification-component-positions", CurrentSchema = "torlavo.specification.component-positions";

    /// <summary>The saved positions of a snapshot, or null when none were saved.</summary>
    public static SpecificationComponentPositions? Read(SpecificationSnapshot snapshot)
    {
        var saved = SpecificationPreparationArtifacts.Read<SpecificationComponentPositions>(snapshot, DomainId);
        if (saved is not null && (saved.Schema != CurrentSchema || saved.SchemaVersion != "v1" || saved.Positions is null))
            throw new InvalidDataException("Unsupported component positions.");
        return saved;
    }

    /// <summary>Whether a saved position still refers to the part's current definition and footprint.</summary>
    public static bool Matches(SpecificationComponentPosition position, SpecificationPartDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(position);
        ArgumentNullException.ThrowIfNull(definition);
        return position.PartId == definition.Identity.PartId && position.DefinitionHash == definition.DefinitionHash &&
            SpecificationMeasurement.SameSource(position.FootprintArtifact, definition.FootprintArtifact);
    }

    /// <summary>
    /// Checks the positions against the snapshot: the current board outline, one position per
    /// current part definition, and every origin inside the board.
    /// </summary>
    public void ValidateEdit(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (Schema != CurrentSchema || SchemaVersion != "v1") throw new ArgumentException("Unsupported component positions.");
        SpecificationIntake.RequireText(Rationale, 8000, nameof(Rationale));
        var board = SpecificationBoardSetup.Read(snapshot) ?? throw new InvalidOperationException("Record the board outline before positioning components.");
        if (!SpecificationMeasurement.SameSource(OutlineSource, snapshot.Root.PhysicalDesignPlan.BoardSetup.Outline))
            throw new InvalidOperationException("The board outline changed. Review the component positions against the current outline.");
        if (Positions is null || Positions.Count > 1024) throw new ArgumentException("Fix at most 1024 component positions.");
        if (Positions.Select(position => position?.PartId).Distinct().Count() != Positions.Count)
            throw new ArgumentException("Each component has at most one fixed position.");
        var definitions = SpecificationPartDefinitions.Read(snapshot).ToDictionary(part => part.Identity.PartId);
        var exterior = SpecificationOutlineGeometry.Exterior(board.Outline);
        foreach (var position in Positions)
        {
            if (position is null) throw new ArgumentException("A component position is missing.");
            position.Validate();
            if (!definitions.TryGetValue(position.PartId, out var definition) || definition.Identity.Reference != position.Reference)
                throw new ArgumentException(position.Reference + " is not a component of this specification.");
            if (!Matches(position, definition))
                throw new InvalidOperationException(position.Reference + ": the component or footprint definition changed. Review its position again.");
            if (!SpecificationOutlineGeometry.Contains(exterior, new SpecificationBoardPoint(position.X, position.Y)))
                throw new ArgumentException(position.Reference + ": the footprint origin lies outside the board outline.");
        }
    }

    /// <summary>The canonical bytes saved as the component-positions artifact.</summary>
    public byte[] ExportBytes() => CanonicalDesignJson.SerializeToUtf8Bytes(this);
}

/// <summary>
/// One fixed component position: the footprint origin (millimetres), rotation (degrees) and side,
/// stamped with the part definition and footprint it was reviewed against.
/// </summary>
public sealed record SpecificationComponentPosition(
    DesignPartId PartId,
    string Reference,
    string Footprint,
    ArtifactHash DefinitionHash,
    ArtifactRef FootprintArtifact,
    decimal X,
    decimal Y,
    decimal Rotation,
    string Side,
    string Purpose)
{
    /// <summary>Checks the reference, ranges, side and purpose.</summary>
    public void Validate()
    {
        SpecificationIntake.RequireText(Reference, 100, nameof(Reference));
        if (FootprintArtifact is null || string.IsNullOrWhiteSpace(Footprint))
            throw new ArgumentException(Reference + ": choose a footprint before fixing its position.");
        if (X is < -10_000m or > 10_000m || Y is < -10_000m or > 10_000m)
            throw new ArgumentException(Reference + ": X and Y must lie within 10 m of the origin.");
        if (Rotation is < -360m or > 360m)
            throw new ArgumentException(Reference + ": the rotation must lie between -360 and 360 degrees.");
        if (Side is not ("top" or "bottom"))
            throw new ArgumentException(Reference + ": choose the top or bottom side.");
        if (Purpose is null || Purpose.Length > 1000)
            throw new ArgumentException(Reference + ": the purpose must contain at most 1000 characters.");
    }
}

/// <summary>The component-positioning state of a snapshot, as the preparation report shows it.</summary>
public sealed record SpecificationComponentPositionReview(
    SpecificationComponentPositions? Saved,
    bool HasBoard,
    int PartCount,
    IReadOnlyList<string> StaleReferences)
{
    /// <summary>Whether board generation must wait for a positioning review.</summary>
    public bool NeedsReview => !HasBoard || StaleReferences.Count > 0;

    /// <summary>One sentence on what positioning still needs.</summary>
    public string Status => !HasBoard
        ? "Record the board outline so component positions can be reviewed."
        : StaleReferences.Count > 0
            ? "Review the positions of " + string.Join(", ", StaleReferences) + " against their changed definitions."
            : Saved is null
                ? string.Create(CultureInfo.InvariantCulture, $"No fixed positions · {PartCount} components available for automatic placement.")
                : string.Create(CultureInfo.InvariantCulture, $"{Saved.Positions.Count} fixed positions reviewed.");

    /// <summary>Reads the saved positions and finds those whose part, footprint or outline changed since review.</summary>
    public static SpecificationComponentPositionReview Inspect(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var saved = SpecificationComponentPositions.Read(snapshot);
        var hasBoard = SpecificationBoardSetup.Read(snapshot) is not null;
        var definitions = SpecificationPartDefinitions.Read(snapshot);
        var outlineChanged = saved is not null &&
            !SpecificationMeasurement.SameSource(saved.OutlineSource, snapshot.Root.PhysicalDesignPlan.BoardSetup.Outline);
        var stale = (saved?.Positions ?? [])
            .Where(position => outlineChanged || !definitions.Any(definition => SpecificationComponentPositions.Matches(position, definition)))
            .Select(position => position.Reference).Order(StringComparer.Ordinal).ToArray();
        return new(saved, hasBoard, definitions.Count, stale);
    }
}
