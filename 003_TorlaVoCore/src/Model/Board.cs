using TorlaVo.Core.Drc;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Model;

/// <summary>
/// A PCB document (.kicad_pcb): header, layers, setup, nets and every board item. Coordinates in
/// nm. FileOrderedItems keeps top-level items in the order the file gave them so a write-back
/// keeps that order.
/// </summary>
public sealed class Board
{
    public int FormatVersion { get; set; } = 20240108;
    public string Generator { get; set; } = "pcbnew";
    public string? GeneratorVersion { get; set; }
    /// <summary>The file the board was read from, null for a board built in memory or from text.</summary>
    public string? SourcePath { get; set; }
    /// <summary>Repairs the s-expression parser had to make to read the file.</summary>
    public IReadOnlyList<SExprRecovery> SourceRecoveries { get; set; } = [];
    /// <summary>True when the file had its own (net n "name") table.</summary>
    public bool HasFileNetTable { get; set; }

    public PageSettings PageSettings { get; set; } = new();
    public Dictionary<LayerId, LayerDescriptor> LayerDescriptors { get; } = [];
    /// <summary>Layers in the order of the file's layers table.</summary>
    public List<LayerId> LayerOrder { get; } = [];
    public BoardSetup Setup { get; } = new();
    public BoardStackup Stackup { get; } = new();
    public Dictionary<string, string> Properties { get; } = new(StringComparer.Ordinal);
    public NetTable Nets { get; } = new();
    public Dictionary<string, NetClass> NetClasses { get; } = new(StringComparer.Ordinal);
    /// <summary>Custom design rules (text of each rule) from the project's rule file.</summary>
    public List<string> DrcRules { get; } = [];
    public DrcSettings? DrcSettings { get; set; }
    public List<BoardVariant> Variants { get; } = [];
    public string? CurrentVariant { get; set; }

    public List<Footprint> Footprints { get; } = [];
    public List<Track> Tracks { get; } = [];
    public List<TrackArc> Arcs { get; } = [];
    public List<Via> Vias { get; } = [];
    public List<Zone> Zones { get; } = [];
    public List<Shape> Shapes { get; } = [];
    public List<PcbText> Texts { get; } = [];
    public List<PcbTextBox> TextBoxes { get; } = [];
    public List<Dimension> Dimensions { get; } = [];
    public List<PcbBarcode> Barcodes { get; } = [];
    public List<PcbTable> Tables { get; } = [];
    public List<PcbTarget> Targets { get; } = [];
    public List<PcbImage> Images { get; } = [];
    public List<PcbPoint> Points { get; } = [];
    public List<PcbGroup> Groups { get; } = [];
    public List<PcbGenerator> Generators { get; } = [];
    /// <summary>Top-level items in file order (new items are appended).</summary>
    public List<object> FileOrderedItems { get; } = [];

    /// <summary>The variant with exactly this name, or null.</summary>
    public BoardVariant? FindVariant(string name) => Variants.FirstOrDefault(v => v.Name == name);
}
