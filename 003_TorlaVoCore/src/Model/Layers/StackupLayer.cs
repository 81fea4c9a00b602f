namespace TorlaVo.Core.Model.Layers;

/// <summary>
/// One row of the board's physical stackup (copper, dielectric, mask, silkscreen...); thickness in nm.
/// </summary>
public sealed class StackupLayer
{
    public string Name { get; set; } = "";
    public LayerId? LayerId { get; set; }
    public StackupItemType Type { get; set; }
    /// <summary>The type as KiCad wrote it ("copper", "core", "prepreg"...).</summary>
    public string TypeName { get; set; } = "";
    public long? Thickness { get; set; }
    public bool ThicknessLocked { get; set; }
    public string? Material { get; set; }
    public double? EpsilonR { get; set; }
    public double? LossTangent { get; set; }
    public string? Color { get; set; }
    /// <summary>Further dielectric sub-layers of a multi-layer dielectric row (KiCad addsublayer).</summary>
    public List<StackupLayer> Sublayers { get; } = [];
    public List<UnknownSExprNode> UnknownTokens { get; } = [];
}
