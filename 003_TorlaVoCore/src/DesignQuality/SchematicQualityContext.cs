using TorlaVo.Core.Erc;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality;

/// <summary>
/// What a schematic quality rule sees besides the sheet: the run's settings, the sheet's net graph
/// and geometry, design annotations, and the sheet's path in the design.
/// </summary>
public sealed class SchematicQualityContext
{
    public SchematicQualityContext(
        QualitySettings settings,
        SchematicNetGraph netGraph,
        SchematicGeometry geometry,
        SchematicQualityAnnotations? annotations = null,
        string? sheetPath = null)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        NetGraph = netGraph ?? throw new ArgumentNullException(nameof(netGraph));
        Geometry = geometry ?? throw new ArgumentNullException(nameof(geometry));
        Annotations = annotations ?? SchematicQualityAnnotations.Empty;
        SheetPath = sheetPath;
    }

    public QualitySettings Settings { get; }

    public SchematicNetGraph NetGraph { get; }

    public SchematicGeometry Geometry { get; }

    public SchematicQualityAnnotations Annotations { get; }

    public string? SheetPath { get; }
}
