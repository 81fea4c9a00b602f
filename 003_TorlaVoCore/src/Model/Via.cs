using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.Model;

/// <summary>
/// A via between TopLayer and BottomLayer; Layer is its start layer. Position in nm.
/// </summary>
public sealed class Via : LayeredBoardItem
{
    public Vector2L Position { get; set; }
    public ViaType ViaType { get; set; }
    public LayerId TopLayer { get; set; } = LayerId.FCu;
    public LayerId BottomLayer { get; set; } = LayerId.BCu;
    public int NetCode { get; set; }
    public bool IsLocked { get; set; }
    public PadstackDefinition Padstack { get; set; } = new();
}
