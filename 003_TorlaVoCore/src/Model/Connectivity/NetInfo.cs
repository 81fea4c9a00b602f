namespace TorlaVo.Core.Model.Connectivity;

/// <summary>
/// A board net: its number and name, and the net class it was assigned.
/// </summary>
public sealed class NetInfo
{
    public int NetCode { get; }
    public string Name { get; set; }
    /// <summary>The effective net class name ("Default" when none was assigned).</summary>
    public string NetClassName { get; set; } = "Default";
    /// <summary>The net class name exactly as assigned, null when the net has none of its own.</summary>
    public string? ExactNetClassName { get; set; }
    public List<string> AdditionalNetClasses { get; } = [];

    public NetInfo(int netCode, string name)
    {
        NetCode = netCode;
        Name = name;
    }
}
