namespace TorlaVo.Core.DesignQuality;

/// <summary>The fabrication capability class a quality run is scored for, by name.</summary>
public sealed record FabProfile(string Name)
{
    /// <summary>An ordinary prototype fab's standard process, the class boards are generated for.</summary>
    public static FabProfile MainstreamPrototype { get; } = new("mainstream-prototype");
}
