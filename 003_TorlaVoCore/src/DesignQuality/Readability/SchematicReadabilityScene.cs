using System.Collections.Immutable;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Rendering;

namespace TorlaVo.Core.DesignQuality.Readability;

/// <summary>What a readability object is: an owner body, one of its texts, a free text or label, or a wire.</summary>
public enum SchematicReadabilityObjectKind
{
    SymbolBody,
    SheetBody,
    CompleteSymbolText,
    SheetText,
    Text,
    Wire,
}

/// <summary>How a readability text is drawn in the schematic.</summary>
public enum SchematicReadabilityTextKind
{
    SymbolField,
    SheetName,
    SheetFile,
    FreeText,
    NetLabel,
    GlobalLabel,
    HierarchicalLabel,
    Title,
    MainTitle,
}

/// <summary>
/// One drawn object of one sheet occurrence: its kind, the occurrence path of its sheet, the
/// schematic item's id and, for a field, the field's name. <see cref="Canonical"/> is
/// "Kind|SheetPath|Id[|FieldRole]"; keys order by it.
/// </summary>
public readonly record struct SchematicReadabilityObjectKey(
    SchematicReadabilityObjectKind Kind,
    string SheetPath,
    Guid ObjectId,
    string? FieldRole = null) : IComparable<SchematicReadabilityObjectKey>
{
    public string Canonical => FieldRole is null
        ? $"{Kind}|{SheetPath}|{ObjectId:D}"
        : $"{Kind}|{SheetPath}|{ObjectId:D}|{FieldRole}";

    public int CompareTo(SchematicReadabilityObjectKey other)
        => string.CompareOrdinal(Canonical, other.Canonical);
}

/// <summary>
/// A drawn text: its key, the object that owns it (a field's symbol or sheet body; a label or free
/// text owns itself), its string and pose, and its ink as pen capsules with their envelope. A label
/// carries the point where it attaches to its net (<see cref="AttachmentPoint"/>).
/// </summary>
public sealed record SchematicReadabilityText(
    SchematicReadabilityObjectKey Key,
    SchematicReadabilityObjectKey Owner,
    SchematicReadabilityTextKind Kind,
    string Value,
    Vector2L Anchor,
    double OrientationDegrees,
    TextJustifyH JustifyH,
    TextJustifyV JustifyV,
    bool Mirror,
    long TextHeightIu,
    long TextWidthIu,
    long EffectiveStrokeWidthIu,
    ImmutableArray<SchematicReadabilityCapsule> Ink,
    Box2L InkEnvelope,
    Vector2L? AttachmentPoint = null);

/// <summary>A symbol body with its pins (or a sheet's box) that texts keep clear of.</summary>
public sealed record SchematicReadabilityBody(
    SchematicReadabilityObjectKey Key,
    string LibraryId,
    Box2L Envelope);

/// <summary>An electrical wire as drawn: one capsule of its pen.</summary>
public sealed record SchematicReadabilityWire(
    SchematicReadabilityObjectKey Key,
    SchematicReadabilityCapsule Capsule);

/// <summary>One sheet occurrence of a scene.</summary>
public sealed record SchematicReadabilitySheet(string SheetPath, Guid SchematicUuid);

/// <summary>A visible object the scene could not measure, and why.</summary>
public sealed record SchematicReadabilityScopeExclusion(
    SchematicReadabilityObjectKey Key,
    string Reason);

/// <summary>A sheet to draw into a scene at its occurrence path ("/root-uuid[/sheet-id...]").</summary>
public sealed record SchematicReadabilitySheetInput(string SheetPath, Schematic Schematic)
{
    /// <summary>The root sheet at its own occurrence path, "/" and its UUID.</summary>
    public static SchematicReadabilitySheetInput ForRoot(Schematic schematic)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        return new($"/{schematic.Uuid:D}", schematic);
    }
}

/// <summary>Why a scene could not be built completely.</summary>
public sealed record SchematicReadabilitySceneIssue(string Code, string Message);

/// <summary>
/// Every drawn text, body and wire of a set of sheet occurrences under one render profile and one
/// geometry identity; <see cref="SceneSha256"/> hashes all of it.
/// </summary>
public sealed record SchematicReadabilityScene(
    ImmutableArray<SchematicReadabilitySheet> Sheets,
    ImmutableArray<SchematicReadabilityText> Texts,
    ImmutableArray<SchematicReadabilityBody> Bodies,
    ImmutableArray<SchematicReadabilityWire> Wires,
    ImmutableArray<SchematicReadabilityScopeExclusion> ScopeExclusions,
    SchematicRenderSettings RenderSettings,
    SchematicReadabilityGeometryIdentity GeometryIdentity,
    string? RootOccurrencePath,
    string SceneSha256);

/// <summary>A built scene, or the issues that kept it from being built completely.</summary>
public sealed record SchematicReadabilitySceneBuildResult(
    SchematicReadabilityScene? Scene,
    ImmutableArray<SchematicReadabilitySceneIssue> Issues)
{
    public bool IsComplete => Scene is not null && Issues.IsEmpty;
}

/// <summary>
/// The version of the geometry the scene is measured with (stroke-text ink, body boxes, capsule
/// distances). A scene or report made under another version does not compare with this one.
/// </summary>
public sealed record SchematicReadabilityGeometryIdentity(string Version, string IdentitySha256)
{
    public static SchematicReadabilityGeometryIdentity Current { get; } = Create(
        "schematic-readability-geometry/v1:stroke-text-line-boxes;graphical-body-with-pins;round-capsule-signed-distance-floor");

    static SchematicReadabilityGeometryIdentity Create(string version) => new(version,
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(version))));
}

/// <summary>
/// What the drawing the readability scene measures rests on. The scene builder draws every text
/// with <see cref="SchematicStrokeTextGeometry"/>, the one stroke geometry of the tree, so the
/// measured ink is the drawn ink, and every scene binds its render profile's identity.
/// </summary>
public sealed record SchematicReadabilityRendererAudit(
    bool Wp3RRequired,
    bool CanonicalStrokeGeometryUsedByPreview,
    bool RendererGeometryParityEstablished,
    bool CompleteRenderRecipeStateBound)
{
    public static SchematicReadabilityRendererAudit Current { get; } = new(false, true, true, true);
}
