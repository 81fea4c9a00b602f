namespace TorlaVo.Core.Model.Layers;

// LayerId is KiCad's deterministic layer-identifier contract and lives in its own file.
// LayerRole remains this engine's cross-module copper-function classification.

public enum LayerRole
{
    /// <summary>
    /// Signal is zero, so default(LayerRole) is Signal.
    /// </summary>
    Signal,
    Ground,
    Power
}
