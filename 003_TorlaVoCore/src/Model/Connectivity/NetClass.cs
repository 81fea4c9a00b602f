namespace TorlaVo.Core.Model.Connectivity;

/// <summary>
/// A net class's routing rules; lengths in nm.
/// </summary>
public sealed class NetClass
{
    public long Clearance { get; set; }
    public long TrackWidth { get; set; }
    public long ViaDiameter { get; set; }
    public long ViaDrill { get; set; }
}
