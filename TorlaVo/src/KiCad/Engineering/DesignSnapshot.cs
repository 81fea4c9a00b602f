using System.Security.Cryptography;
using System.Text;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;

namespace TorlaVo.KiCad.Engineering;

/// <summary>
/// One saved design document as captured for review: its path, the exact bytes read (hashed, so
/// a later write can be checked against what was reviewed) and the parsed board or schematic.
/// </summary>
public sealed class DesignSnapshot
{
  private readonly byte[] _content;

  public DesignSnapshot(string path, DesignKind kind, byte[] content, Board? board = null,
    TorlaVo.Core.Model.Schematic.Schematic? schematic = null)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(path);
    ArgumentNullException.ThrowIfNull(content);
    if ((kind == DesignKind.Board) != (board is not null) || (kind == DesignKind.Schematic) != (schematic is not null))
      throw new ArgumentException("A snapshot carries the parsed model of its own kind only.", nameof(kind));
    Path = path;
    Kind = kind;
    _content = content.ToArray();
    ContentHash = Convert.ToHexStringLower(SHA256.HashData(_content));
    Board = board;
    Schematic = schematic;
  }

  public string Path { get; }
  public DesignKind Kind { get; }
  public Board? Board { get; }
  public TorlaVo.Core.Model.Schematic.Schematic? Schematic { get; }

  /// <summary>SHA-256 (lowercase hex) of the captured bytes.</summary>
  public string ContentHash { get; }

  public long ContentByteCount => _content.LongLength;

  /// <summary>One line naming the file and counting its principal items.</summary>
  public string Summary => Board is { } board
    ? $"{System.IO.Path.GetFileName(Path)}: {board.Footprints.Count} footprints · {board.Tracks.Count + board.Arcs.Count} tracks · {board.Vias.Count} vias · {board.Zones.Count} zones"
    : $"{System.IO.Path.GetFileName(Path)}: {Schematic!.Symbols.Count} symbols · {Schematic.Wires.Count} wires · "
      + $"{Schematic.Labels.Count + Schematic.GlobalLabels.Count + Schematic.HierarchicalLabels.Count} labels · {Schematic.Sheets.Count} sheets";

  /// <summary>
  /// The schematic as one sheet instance shows it: a fresh copy read from the captured bytes, with
  /// each symbol's reference and unit taken from its instance at <paramref name="sheetKey"/>. Null
  /// for a board.
  /// </summary>
  public TorlaVo.Core.Model.Schematic.Schematic? GetDisplaySchematic(string sheetKey)
  {
    if (Schematic is null) return null;
    var copy = KicadSchParser.Parse(Encoding.UTF8.GetString(_content));
    foreach (var symbol in copy.Symbols)
      if (symbol.Instances.FirstOrDefault(instance => string.Equals(instance.Path, sheetKey, StringComparison.OrdinalIgnoreCase)) is { } instance)
      {
        symbol.Reference = instance.Reference;
        symbol.Unit = instance.Unit;
      }
    return copy;
  }

  /// <summary>A copy of the bytes exactly as captured.</summary>
  public byte[] GetCapturedBytes() => _content.ToArray();
}
