using TorlaVo.Core.Model.Layers;

namespace TorlaVo.KiCad.Engineering;

public sealed partial class DesignNavigationIndex
{
  /// <summary>The saved board's layers in the order of its layers table; none without a board.</summary>
  public IReadOnlyList<LayerId> Layers => BoardSnapshot?.Board?.LayerOrder ?? [];
}
