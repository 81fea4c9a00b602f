/*
 * Reads a line-oriented board text made of *NAME* sections into a Board. ImportBoard moves a
 * shared line cursor and hands it to the parser for each recognised section. Each parser returns
 * when it reaches a line starting with '*', leaving the cursor there for dispatch. Parts must be
 * read before nets, because pin assignments only reach footprints already indexed by reference.
 * Net codes start at 1, with 0 meaning no net. The header's UNITS value, mils by default, sets the
 * nanometre scale used for every later coordinate and width.
 */
using System.Globalization;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.IO.Import;

/// <summary>
/// PADS Layout ASCII importer. Parses PADS .pcb format.
/// </summary>
public sealed class PadsImporter
{
    /// <summary>
    /// _lineIndex is shared by all parsers; each one leaves it on the first line it does not
    /// consume.
    /// </summary>
    private readonly string[] _lines;
    private int _lineIndex;
    private readonly List<ImportWarning> _warnings = [];
    private readonly Board _board = new();
    private readonly Dictionary<string, int> _netNameToCode = new(StringComparer.OrdinalIgnoreCase);
    private int _nextNetCode = 1;
    private readonly Dictionary<string, Footprint> _footprintsByRef = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Nanometres per file unit; 25400 because one mil is 0.0254 mm.
    /// </summary>
    private double _unitScale = 25400.0; // default MILS to nm

    private PadsImporter(string[] lines)
    {
        _lines = lines;
    }

    /// <summary>Import PADS ASCII board from text.</summary>
    public static ImportResult Import(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Any '\r' left by splitting on '\n' is removed where the parsers trim lines.
        var importer = new PadsImporter(text.Split('\n'));
        return importer.ImportBoard();
    }

    /// <summary>Import PADS ASCII board from file.</summary>
    public static ImportResult ImportFile(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var lines = File.ReadAllLines(path);
        var importer = new PadsImporter(lines);
        return importer.ImportBoard();
    }

    /// <summary>
    /// Seeds net code 0 and the fixed layer list, then dispatches on section markers. Other lines
    /// are skipped one at a time, and *END* stops the scan.
    /// </summary>
    private ImportResult ImportBoard()
    {
        _board.Generator = "pads";
        _board.Nets.Add(new NetInfo(0, ""));
        SetupDefaultLayers();

        while (_lineIndex < _lines.Length)
        {
            var line = _lines[_lineIndex].Trim();

            if (line.StartsWith("*HEADER*", StringComparison.OrdinalIgnoreCase) || line.Equals("*HEADER*", StringComparison.OrdinalIgnoreCase))
            {
                _lineIndex++;
                ParseHeader();
            }
            else if (line.StartsWith("*PART*", StringComparison.OrdinalIgnoreCase))
            {
                _lineIndex++;
                ParseParts();
            }
            else if (line.StartsWith("*NET*", StringComparison.OrdinalIgnoreCase) ||
                     line.StartsWith("*SIGNAL*", StringComparison.OrdinalIgnoreCase))
            {
                _lineIndex++;
                ParseNets();
            }
            else if (line.StartsWith("*ROUTE*", StringComparison.OrdinalIgnoreCase))
            {
                _lineIndex++;
                ParseRoutes();
            }
            else if (line.StartsWith("*END*", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
            else
            {
                _lineIndex++;
            }
        }

        return new ImportResult(_board, _warnings);
    }

    /// <summary>
    /// Always the same two copper layers plus silk, mask and edge layers, whatever the file holds.
    /// </summary>
    private void SetupDefaultLayers()
    {
        AddLayer(LayerId.FCu, "F.Cu", "signal");
        AddLayer(LayerId.BCu, "B.Cu", "signal");
        AddLayer(LayerId.FSilkS, "F.SilkS", "user");
        AddLayer(LayerId.BSilkS, "B.SilkS", "user");
        AddLayer(LayerId.FMask, "F.Mask", "user");
        AddLayer(LayerId.BMask, "B.Mask", "user");
        AddLayer(LayerId.EdgeCuts, "Edge.Cuts", "user");
    }

    private void AddLayer(LayerId id, string name, string layerType)
    {
        int ordinal = LayerNameMap.GetKiCadOrdinal(id);
        _board.LayerDescriptors[id] = new LayerDescriptor(id, name) { Ordinal = ordinal, LayerType = layerType };
        _board.LayerOrder.Add(id);
    }

    /// <summary>
    /// Gives each distinct name, ignoring case, one code from 1 upward and adds its NetInfo; null
    /// or empty names map to 0.
    /// </summary>
    private int GetOrCreateNet(string netName)
    {
        if (string.IsNullOrEmpty(netName)) return 0;
        if (_netNameToCode.TryGetValue(netName, out var code)) return code;

        code = _nextNetCode++;
        _netNameToCode[netName] = code;
        _board.Nets.Add(new NetInfo(code, netName));
        return code;
    }

    /// <summary>
    /// Only a line starting with '*' ends the header; blank lines are stepped over.
    /// </summary>
    private void ParseHeader()
    {
        // PADS header section
        while (_lineIndex < _lines.Length)
        {
            var line = _lines[_lineIndex].Trim();
            if (line.StartsWith('*')) return;

            // PADS header may define units and other metadata
            if (line.StartsWith("UNITS", StringComparison.OrdinalIgnoreCase))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 1)
                {
                    // Only the second token counts, and it must match exactly after upper-casing.
                    // An unknown unit such as "METRIC" falls back to mils, while a UNITS line with
                    // no second token keeps the current scale.
                    _unitScale = parts[1].ToUpperInvariant() switch
                    {
                        "MM" => 1_000_000,
                        "MILS" or "MIL" => 25400,
                        "INCHES" or "INCH" or "IN" => 25400000,
                        _ => 25400,
                    };
                }
            }

            _lineIndex++;
        }
    }

    /// <summary>
    /// Blank lines are skipped rather than ending the section. Fields are reference, value, x, y,
    /// rotation and side, with missing ones defaulting to 0 and the front.
    /// </summary>
    private void ParseParts()
    {
        while (_lineIndex < _lines.Length)
        {
            var line = _lines[_lineIndex].Trim();
            if (line.StartsWith('*')) return;
            if (string.IsNullOrEmpty(line)) { _lineIndex++; continue; }

            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                string reference = parts[0];
                string value = parts[1];
                double x = parts.Length > 2 ? ParseDouble(parts[2]) : 0;
                double y = parts.Length > 3 ? ParseDouble(parts[3]) : 0;
                double rot = parts.Length > 4 ? ParseDouble(parts[4]) : 0;
                // Only a side field of exactly "B", in any case, means back; "BOTTOM" stays on the
                // front.
                bool onBottom = parts.Length > 5 && parts[5].Equals("B", StringComparison.OrdinalIgnoreCase);

                var fp = new Footprint
                {
                    Reference = reference,
                    Value = value,
                    LibraryId = value,
                    Position = PadsPoint(x, y),
                    Orientation = new Angle(rot),
                    Side = onBottom ? BoardSide.Back : BoardSide.Front,
                    IsPlaced = true,
                };

                _board.Footprints.Add(fp);
                _footprintsByRef[reference] = fp;
            }
            _lineIndex++;
        }
    }

    /// <summary>
    /// A net name is followed by pin refs on the same line and on indented lines after it; the net
    /// is registered even with no pins. A blank line ends a net's continuation lines but not the
    /// section.
    /// </summary>
    private void ParseNets()
    {
        while (_lineIndex < _lines.Length)
        {
            var line = _lines[_lineIndex].Trim();
            if (line.StartsWith('*')) return;
            if (string.IsNullOrEmpty(line)) { _lineIndex++; continue; }

            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 1)
            {
                string netName = parts[0];
                GetOrCreateNet(netName);

                for (int i = 1; i < parts.Length; i++)
                {
                    AssignPinToNet(parts[i], netName);
                }

                _lineIndex++;
                // Continue reading indented pin lines
                while (_lineIndex < _lines.Length)
                {
                    var nextLine = _lines[_lineIndex];
                    // Leading whitespace is read from the untrimmed line, since that is what marks
                    // a continuation.
                    if (string.IsNullOrEmpty(nextLine.Trim()) || nextLine.Trim().StartsWith('*'))
                        break;
                    if (!nextLine.StartsWith(' ') && !nextLine.StartsWith('\t'))
                        break;

                    var pinParts = nextLine.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    foreach (var pp in pinParts)
                        AssignPinToNet(pp, netName);
                    _lineIndex++;
                }
            }
            else
            {
                _lineIndex++;
            }
        }
    }

    /// <summary>
    /// Takes the net by name and looks up its code only once the footprint is found, so refs to
    /// unknown parts do nothing. Splitting at the last dot maps "R1.2" to part R1, pin 2.
    /// </summary>
    private void AssignPinToNet(string pinRef, string netName)
    {
        int dotIndex = pinRef.LastIndexOf('.');
        if (dotIndex <= 0) return;

        string reference = pinRef[..dotIndex];
        string pinNum = pinRef[(dotIndex + 1)..];

        if (_footprintsByRef.TryGetValue(reference, out var fp))
        {
            int code = GetOrCreateNet(netName);
            // A pin with no matching pad gets a 0.5 mm circular SMD placeholder at the footprint
            // position. Existing pads are only given the new net, so the last net naming a pin
            // wins.
            var pad = fp.Pads.FirstOrDefault(p => p.Number?.Equals(pinNum, StringComparison.OrdinalIgnoreCase) == true);
            if (pad == null)
            {
                pad = new Pad
                {
                    Number = pinNum,
                    Attribute = Padstack.PadMountType.Smd,
                    Layer = fp.Side == BoardSide.Back ? LayerId.BCu : LayerId.FCu,
                    NetCode = code,
                    AbsolutePosition = fp.Position,
                    SourceRelativePosition = Vector2L.Zero,
                };
                pad.Padstack.CopperLayers[LayerId.FCu] = new Padstack.CopperLayerProps
                {
                    Shape = new Padstack.ShapeProps { Shape = Padstack.PadShape.Circle, Size = new Vector2L(500_000L, 500_000L) },
                };
                pad.Padstack.Layers = LayerSet.Of(fp.Side == BoardSide.Back ? LayerId.BCu : LayerId.FCu);
                fp.Pads.Add(pad);
            }
            pad.NetCode = code;
        }
    }

    /// <summary>
    /// Header lines set the current net, width and layer; numeric lines of at least four values
    /// become tracks, each optionally overriding layer and width. Blank lines are skipped, and a
    /// '*' line ends the section.
    /// </summary>
    private void ParseRoutes()
    {
        string? currentNet = null;
        LayerId currentLayer = LayerId.FCu;
        long currentWidth = 250_000;

        while (_lineIndex < _lines.Length)
        {
            var line = _lines[_lineIndex].Trim();
            if (line.StartsWith('*')) return;
            if (string.IsNullOrEmpty(line)) { _lineIndex++; continue; }

            // Header lines are told apart by their first character: anything but a digit or '-'
            // starts one.
            if (!line.StartsWith(' ') && !line.StartsWith('\t') && !char.IsDigit(line[0]) && line[0] != '-')
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                currentNet = parts[0];
                GetOrCreateNet(currentNet);

                if (parts.Length > 1)
                    currentWidth = (long)(ParseDouble(parts[1]) * _unitScale);
                if (parts.Length > 2)
                    currentLayer = MapPadsLayer(parts[2]);

                _lineIndex++;
                continue;
            }

            var segParts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (segParts.Length >= 4)
            {
                double x1 = ParseDouble(segParts[0]);
                double y1 = ParseDouble(segParts[1]);
                double x2 = ParseDouble(segParts[2]);
                double y2 = ParseDouble(segParts[3]);

                var layer = segParts.Length > 4 ? MapPadsLayer(segParts[4]) : currentLayer;
                long width = segParts.Length > 5 ? (long)(ParseDouble(segParts[5]) * _unitScale) : currentWidth;

                // Non-positive widths fall back to 0.25 mm, and segments seen before any header
                // get net 0.
                var track = new Track
                {
                    Start = PadsPoint(x1, y1),
                    End = PadsPoint(x2, y2),
                    Width = width > 0 ? width : 250_000L,
                    Layer = layer,
                    NetCode = GetOrCreateNet(currentNet ?? ""),
                };

                _board.Tracks.Add(track);
            }

            _lineIndex++;
        }
    }

    /// <summary>
    /// Unknown layer names and numbers map to front copper rather than failing.
    /// </summary>
    private static LayerId MapPadsLayer(string layerStr)
    {
        return layerStr.ToUpperInvariant() switch
        {
            "TOP" or "1" or "T" => LayerId.FCu,
            "BOT" or "BOTTOM" or "2" or "B" => LayerId.BCu,
            "IN1" or "3" => LayerId.In1Cu,
            "IN2" or "4" => LayerId.In2Cu,
            "IN3" or "5" => LayerId.In3Cu,
            "IN4" or "6" => LayerId.In4Cu,
            _ => LayerId.FCu,
        };
    }

    /// <summary>
    /// Rounds after scaling and negates y: (100, 50) in mils becomes (2540000, -1270000).
    /// </summary>
    private Vector2L PadsPoint(double x, double y)
    {
        return new Vector2L((long)Math.Round(x * _unitScale), -(long)Math.Round(y * _unitScale));
    }

    /// <summary>
    /// Unparsable text reads as 0, because TryParse sets its output to 0 when it fails.
    /// </summary>
    private static double ParseDouble(string value)
    {
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result);
        return result;
    }
}
