using System.Text;
using TorlaVo.Core.IO;
using TorlaVo.KiCad.Core;
using TorlaVo.Simulation;

namespace TorlaVo.KiCad.Engineering;

public sealed partial class EngineeringReviewService
{
  /// <summary>
  /// Runs the embedded SPICE operating-point check over a fresh copy of one saved schematic sheet.
  /// Advisory: parts without models are stubbed and reported by the check itself.
  /// </summary>
  public Task<SimulationCheckResult> SimulateAsync(DesignSnapshot snapshot, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(snapshot);
    if (snapshot.Kind != DesignKind.Schematic) throw new PluginException("Simulation runs on a saved schematic sheet.");
    return Task.Run(() => SimulationCheckService.Run(KicadSchParser.Parse(Encoding.UTF8.GetString(snapshot.GetCapturedBytes()))), cancellationToken);
  }
}
