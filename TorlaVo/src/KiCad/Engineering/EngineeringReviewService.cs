/*
 * Loads saved .kicad_pcb or .kicad_sch files into DesignSnapshots and runs engineering checks on
 * them. AnalyzeAsync sends a snapshot to AnalyzeBoard or AnalyzeSchematic by kind. Each reparses
 * the captured bytes, runs a rule engine and a quality engine, and maps every violation through
 * Finding into one EngineeringFinding shape. Locate gives rule violations a millimetre position.
 * Order sorts the combined list before it is returned with the content hash, the overall quality
 * result and a scope statement.
 */
using System.Text;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Drc;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad.Engineering;

/// <summary>
/// Reads saved design documents and runs TorlaVo's own checks on them: DRC and board DQA for a
/// PCB, ERC and schematic DQA for one schematic sheet. Checks run on a fresh copy read from the
/// captured bytes, so a snapshot is never changed.
/// </summary>
public sealed partial class EngineeringReviewService
{
  /// <summary>
  /// Returned with every analysis so the reader knows what the findings do and do not cover.
  /// </summary>
  private const string BoardScope = "TorlaVo DRC and DQA over this saved PCB as filed (zones are not refilled). Not KiCad's native DRC, "
    + "not schematic parity and not fabrication approval; run verify_native for KiCad's own checks.";
  private const string SchematicScope = "TorlaVo ERC and DQA over this one saved sheet. Other sheets of the hierarchy are not included, "
    + "and heuristic findings are advisory; run verify_native for KiCad's own ERC.";

  public async Task<DesignSnapshot> LoadAsync(string path, CancellationToken cancellationToken = default)
  {
    // The bytes are read once and kept in the snapshot, so later analyses reparse exactly what was
    // loaded, decoded as UTF-8.
    var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
    // The extension is lower-cased first, so ".KICAD_PCB" is accepted. Any other extension throws,
    // and only after the file has been read.
    return Path.GetExtension(path).ToLowerInvariant() switch
    {
      ".kicad_pcb" => new DesignSnapshot(path, DesignKind.Board, bytes, board: KicadPcbParser.Parse(Encoding.UTF8.GetString(bytes))),
      ".kicad_sch" => new DesignSnapshot(path, DesignKind.Schematic, bytes, schematic: KicadSchParser.Parse(Encoding.UTF8.GetString(bytes))),
      _ => throw new PluginException("Only saved .kicad_pcb and .kicad_sch documents can be reviewed.")
    };
  }

  public Task<EngineeringAnalysis> AnalyzeAsync(DesignSnapshot snapshot, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(snapshot);
    // Any kind other than Board is analyzed as a schematic. The token only stops the work from
    // starting.
    return Task.Run(() => snapshot.Kind == DesignKind.Board ? AnalyzeBoard(snapshot) : AnalyzeSchematic(snapshot), cancellationToken);
  }

  private static EngineeringAnalysis AnalyzeBoard(DesignSnapshot snapshot)
  {
    var board = KicadPcbParser.Parse(Encoding.UTF8.GetString(snapshot.GetCapturedBytes()));
    // Zones keep their filled state from the file, as BoardScope states.
    var drc = DrcEngine.CreateDefault().Run(board, new DrcSettings { RefillZonesBeforeCheck = false });
    var quality = BoardQualityEngine.CreateDefault().Run(board, new QualitySettings());
    // DRC findings are always deterministic and positioned through Locate. DQA findings carry
    // their own location, converted from internal units to millimetres.
    var findings = drc.Violations.Select(violation => Finding("DRC", violation.RuleId, Severity(violation.Severity), violation.Description,
        QualityConfidence.Deterministic, violation.IsExcluded, Locate(violation.Items), violation.Items.Select(item => item.Id)))
      .Concat(quality.Violations.Select(violation => Finding("DQA", violation.RuleId, Severity(violation.Severity), violation.Description,
        violation.Confidence, violation.IsExcluded, (violation.Location.X / KicadPcbParser.IuPerMm, violation.Location.Y / KicadPcbParser.IuPerMm),
        violation.Items.Select(item => item.Id))));
    return new EngineeringAnalysis(snapshot.ContentHash, quality.Overall, BoardScope, Order(findings));
  }

  private static EngineeringAnalysis AnalyzeSchematic(DesignSnapshot snapshot)
  {
    var schematic = KicadSchParser.Parse(Encoding.UTF8.GetString(snapshot.GetCapturedBytes()));
    var erc = ErcEngine.CreateDefault().Run(schematic, new ErcSettings());
    var quality = SchematicQualityEngine.CreateDefault().Run(schematic, new QualitySettings());
    // ERC severity is mapped here, and anything other than Error or Warning becomes Info.
    var findings = erc.Violations.Select(violation => Finding("ERC", violation.RuleId,
        violation.Severity == ErcSeverity.Error ? "Error" : violation.Severity == ErcSeverity.Warning ? "Warning" : "Info", violation.Description,
        QualityConfidence.Deterministic, violation.IsExcluded, Locate(violation.Items), violation.Items.Select(item => item.Id)))
      .Concat(quality.Violations.Select(violation => Finding("DQA", violation.RuleId, Severity(violation.Severity), violation.Description,
        violation.Confidence, violation.IsExcluded, (violation.Location.X / KicadSchParser.IuPerMm, violation.Location.Y / KicadSchParser.IuPerMm),
        violation.Items.Select(item => item.Id))));
    return new EngineeringAnalysis(snapshot.ContentHash, quality.Overall, SchematicScope, Order(findings));
  }

  /// <summary>
  /// Any confidence other than Deterministic is labelled Heuristic, and repeated item ids are kept
  /// once.
  /// </summary>
  private static EngineeringFinding Finding(string source, string ruleId, string severity, string description, QualityConfidence confidence,
    bool excluded, (double X, double Y) position, IEnumerable<Guid> items) =>
    new(source, ruleId, severity, description, confidence == QualityConfidence.Deterministic ? "Deterministic" : "Heuristic",
      excluded, position.X, position.Y, items.Distinct().ToArray());

  private static string Severity(DrcSeverity severity) => severity switch
  {
    DrcSeverity.Error => "Error",
    DrcSeverity.Warning => "Warning",
    _ => "Info"
  };

  /// <summary>Errors first, then warnings, each by source, rule and position, so runs compare stably.</summary>
  private static IReadOnlyList<EngineeringFinding> Order(IEnumerable<EngineeringFinding> findings) => findings
    .OrderBy(finding => finding.Severity switch { "Error" => 0, "Warning" => 1, _ => 2 })
    .ThenBy(finding => finding.Source, StringComparer.Ordinal).ThenBy(finding => finding.RuleId, StringComparer.Ordinal)
    .ThenBy(finding => finding.XMillimeters).ThenBy(finding => finding.YMillimeters).ToArray();

  /// <summary>The position (mm) of the first involved board item that has one.</summary>
  private static (double X, double Y) Locate(IEnumerable<BoardItem> items)
  {
    foreach (var item in items)
    {
      Vector2L? at = item switch
      {
        Footprint footprint => footprint.Position,
        Via via => via.Position,
        Pad pad => pad.AbsolutePosition,
        Track track => new Vector2L((track.Start.X + track.End.X) / 2, (track.Start.Y + track.End.Y) / 2),
        TrackArc arc => arc.Mid,
        Shape shape => shape.AbsoluteStart,
        PcbText text => text.AbsolutePosition,
        _ => null
      };
      if (at is { } point) return (point.X / KicadPcbParser.IuPerMm, point.Y / KicadPcbParser.IuPerMm);
    }
    // With no item that has a position the finding sits at (0,0), where it sorts among real
    // findings at the origin.
    return (0, 0);
  }

  /// <summary>The position (mm) of the first involved schematic item that has one.</summary>
  private static (double X, double Y) Locate(IEnumerable<SchematicItem> items)
  {
    foreach (var item in items)
    {
      // Only symbols, wires at their start point and sheets give a position. Any other item is
      // skipped and the next one is tried.
      Vector2L? at = item switch
      {
        SchSymbol symbol => symbol.Position,
        SchWire wire => wire.Start,
        SchSheet sheet => sheet.Position,
        _ => null
      };
      if (at is { } point) return (point.X / KicadSchParser.IuPerMm, point.Y / KicadSchParser.IuPerMm);
    }
    return (0, 0);
  }
}
