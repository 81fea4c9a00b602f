using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Export;

/// <summary>
/// What a fabrication export writes (Gerber layers, drill, placement, drawings, netlists) and how:
/// coordinate format, plot options, assembly variant and the identity stamped into Gerber X2 files.
/// </summary>
public sealed class FabricationExportSettings
{
    /// <summary>Assembly variant to export; null takes the board's current variant, "" none.</summary>
    public string? VariantName { get; set; }
    public List<LayerId> CopperLayers { get; set; } = [];
    public GerberCoordinateFormat CoordinateFormat { get; set; } = GerberCoordinateFormat.FortySix;
    public GerberProjectIdentity? GerberProjectIdentity { get; set; }
    /// <summary>The creation time written into the files, so repeated exports are byte-identical.</summary>
    public DateTimeOffset? GenerationInstantUtc { get; set; }

    public bool ExportFrontSilk { get; set; }
    public bool ExportBackSilk { get; set; }
    public bool ExportFrontMask { get; set; }
    public bool ExportBackMask { get; set; }
    public bool ExportFrontPaste { get; set; }
    public bool ExportBackPaste { get; set; }
    public bool ExportEdgeCuts { get; set; }
    public bool ExportGerberPlacement { get; set; }
    public bool ExportFrontAssemblyDrawing { get; set; }
    public bool ExportBackAssemblyDrawing { get; set; }
    public bool ExportDrillMapDrawing { get; set; }
    public bool ExportFabricationDocumentationDrawing { get; set; }
    public bool ExportLayerStackDrawing { get; set; }
    public bool ExportFootprintReport { get; set; }
    public bool ExportIpc2581 { get; set; }
    public bool ExportIpcD356 { get; set; }
    public bool ExportOdb { get; set; }
    public bool GenerateGerberJobFile { get; set; }

    public bool UseExtendedX2Format { get; set; }
    public bool IncludeNetlistAttributes { get; set; }
    public bool DisableApertureMacros { get; set; }
    public bool UseProtelFilenameExtensions { get; set; }
    public bool SubtractSoldermaskFromSilkscreen { get; set; }
    public bool CheckZoneFillsBeforePlotting { get; set; }
    public bool PlotDrawingSheet { get; set; }
    public bool MirroredPlot { get; set; }
    public bool NegativePlot { get; set; }
    public bool SketchPadsOnFabricationLayers { get; set; }
    public bool IncludePadNumbers { get; set; }
    public bool UseDrillPlaceFileOrigin { get; set; }
    public double PlotScaling { get; set; } = 1;
    public PlotMode PlotMode { get; set; } = PlotMode.Filled;
    public DrillMarksMode DrillMarks { get; set; } = DrillMarksMode.None;
    public DnpIndicationMode DnpIndication { get; set; } = DnpIndicationMode.IndicateDnp;

    /// <summary>Reference prefixes left out of placement files (fiducials and the like).</summary>
    public HashSet<string> PnpExcludedPrefixes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string MpnFieldName { get; set; } = "MPN";
    public string ManufacturerFieldName { get; set; } = "Manufacturer";
}

/// <summary>Gerber X2 project attributes: project name and id, revision, and the id shared by files of the same coordinates.</summary>
public sealed record GerberProjectIdentity(string Name, string ProjectId, string Revision, string SameCoordinatesId);

/// <summary>Gerber number format: 4.6 mm, 4 or 6 decimal places, or integer nanometres.</summary>
public enum GerberCoordinateFormat
{
    FortySix,
    Format4K,
    Format6K,
    NanometerIntegers
}

/// <summary>How do-not-populate parts show in assembly outputs.</summary>
public enum DnpIndicationMode
{
    IndicateDnp,
    MarkingLayer,
    OmitDnp
}

/// <summary>Drill marks on plotted copper: none, a small mark, or the real hole size.</summary>
public enum DrillMarksMode
{
    None,
    Small,
    Actual
}

/// <summary>Filled shapes or outlines only.</summary>
public enum PlotMode
{
    Filled,
    Sketch
}

/// <summary>Units of dimension annotations.</summary>
public enum DimensionUnits
{
    Millimeters,
    Inches,
    Mils
}
