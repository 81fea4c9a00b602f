/*
 * Reads a line-oriented board text into a Board. ImportBoard walks the lines and, at each section
 * marker, hands a shared line cursor to the matching section parser. That parser consumes lines
 * until it meets a blank line or another marker, then returns with the cursor still on that line.
 * Footprints from the part section are indexed by reference so later net lines can attach pads to
 * them, so parts must come before nets for pin assignments to take effect. Net codes start at 1,
 * with 0 kept for no net. The header's unit setting scales every later coordinate and width into
 * nanometres.
 */
using System.Globalization;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.IO.Import;

/// <summary>
/// Mentor Graphics .pcb importer. Parses Mentor layout exchange format.
/// </summary>
public sealed class MentorImporter
{
    /// <summary>
    /// Input lines and the shared cursor: each section parser advances _lineIndex and leaves it on
    /// the first line it does not consume, so ImportBoard can dispatch that line next.
    /// </summary>
    private readonly string[] _lines;
    private int _lineIndex;
    /// <summary>
    /// Handed to ImportResult as is; no code in this class adds to it.
    /// </summary>
    private readonly List<ImportWarning> _warnings = [];
    private readonly Board _board = new();
    /// <summary>
    /// Case-insensitive map from net name to code, so "GND" and "gnd" share one code; _nextNetCode
    /// is the code the next unseen name will get.
    /// </summary>
    private readonly Dictionary<string, int> _netNameToCode = new(StringComparer.OrdinalIgnoreCase);
    private int _nextNetCode = 1;
    /// <summary>
    /// Filled by ParseParts and read by AssignPinToNet; a repeated reference keeps only the last
    /// footprint in the map, while both stay on the board.
    /// </summary>
    private readonly Dictionary<string, Footprint> _footprintsByRef = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Nanometres per file unit, multiplied into every coordinate and width; ParseHeader may change
    /// it, so sections read before the header use millimetres.
    /// </summary>
    private double _unitScale = 1_000_000.0; // default mm to nm

    private MentorImporter(string[] lines)
    {
        _lines = lines;
    }

    /// <summary>Import a Mentor .pcb file from a string.</summary>
    public static ImportResult Import(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Splitting on '\n' alone leaves any '\r' at line ends; every parser trims lines, which
        // removes it.
        var importer = new MentorImporter(text.Split('\n'));
        return importer.ImportBoard();
    }

    /// <summary>Import a Mentor .pcb file from a file path.</summary>
    public static ImportResult ImportFile(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var lines = File.ReadAllLines(path);
        var importer = new MentorImporter(lines);
        return importer.ImportBoard();
    }

    /// <summary>
    /// Seeds the no-net entry and default layers, then scans for section markers in both $$ and
    /// *NAME* styles. A recognised marker's line is skipped before its parser runs. Unrecognised
    /// lines, including blank lines where a parser stopped, are stepped over one at a time. $$END
    /// or *END* stops the scan, and any later lines are ignored.
    /// </summary>
    private ImportResult ImportBoard()
    {
        _board.Generator = "mentor";

        // Default net code 0 = no net
        _board.Nets.Add(new NetInfo(0, ""));

        // Default layers
        SetupDefaultLayers();

        while (_lineIndex < _lines.Length)
        {
            var line = _lines[_lineIndex].Trim();

            if (line.StartsWith("$$HEADER", StringComparison.OrdinalIgnoreCase))
            {
                _lineIndex++;
                ParseHeader();
            }
            else if (line.StartsWith("$$OUTLINE", StringComparison.OrdinalIgnoreCase) ||
                     line.StartsWith("$$BOARD", StringComparison.OrdinalIgnoreCase))
            {
                _lineIndex++;
                ParseOutline();
            }
            else if (line.StartsWith("$$PART", StringComparison.OrdinalIgnoreCase))
            {
                _lineIndex++;
                ParseParts();
            }
            else if (line.StartsWith("$$NET", StringComparison.OrdinalIgnoreCase) ||
                     line.StartsWith("$$SIGNAL", StringComparison.OrdinalIgnoreCase))
            {
                _lineIndex++;
                ParseNets();
            }
            else if (line.StartsWith("$$ROUTE", StringComparison.OrdinalIgnoreCase) ||
                     line.StartsWith("$$TRACE", StringComparison.OrdinalIgnoreCase))
            {
                _lineIndex++;
                ParseRoutes();
            }
            else if (line.StartsWith("$$END", StringComparison.OrdinalIgnoreCase))
            {
                break;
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
    /// Registers a fixed two-copper-layer stack plus silk, mask and edge layers; nothing in the
    /// file is read to choose them.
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
        // Each layer's descriptor is keyed by id, and the id is appended to LayerOrder, giving the
        // order layers were added.
        int ordinal = LayerNameMap.GetKiCadOrdinal(id);
        _board.LayerDescriptors[id] = new LayerDescriptor(id, name) { Ordinal = ordinal, LayerType = layerType };
        _board.LayerOrder.Add(id);
    }

    /// <summary>
    /// Returns 0 for a null or empty name, the existing code for a name already seen in any casing,
    /// and otherwise the next free code, registering a NetInfo for it; e.g. the first three
    /// distinct names get 1, 2 and 3.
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
    /// Scans header lines up to the next section marker, with blank lines not ending it, looking
    /// for a UNITS line.
    /// </summary>
    private void ParseHeader()
    {
        while (_lineIndex < _lines.Length)
        {
            var line = _lines[_lineIndex].Trim();
            if (IsNewSection(line)) return;

            // Check for UNITS
            if (line.StartsWith("UNITS", StringComparison.OrdinalIgnoreCase))
            {
                // Order matters: "MIL" also occurs inside "MILLIMETERS", so the MILLIM exclusion
                // keeps that line out of the mil branch and it reaches the last branch instead. A
                // UNITS line matching none of the words leaves the scale unchanged.
                if (line.Contains("MIL", StringComparison.OrdinalIgnoreCase) &&
                    !line.Contains("MILLIM", StringComparison.OrdinalIgnoreCase))
                    _unitScale = 25400.0; // 1 mil = 0.0254 mm = 25400 nm
                else if (line.Contains("INCH", StringComparison.OrdinalIgnoreCase))
                    _unitScale = 25400000.0; // 1 inch = 25.4 mm
                else if (line.Contains("MM", StringComparison.OrdinalIgnoreCase) ||
                         line.Contains("MILLIM", StringComparison.OrdinalIgnoreCase))
                    _unitScale = 1_000_000.0;
            }

            _lineIndex++;
        }
    }

    /// <summary>
    /// Collects x y pairs until a blank line or marker and joins them into a closed loop of 0.1 mm
    /// Edge.Cuts lines. Lines with fewer than two tokens are skipped, and unparsable numbers count
    /// as 0.
    /// </summary>
    private void ParseOutline()
    {
        // Parse board outline: x y pairs
        var points = new List<Vector2L>();
        while (_lineIndex < _lines.Length)
        {
            var line = _lines[_lineIndex].Trim();
            if (string.IsNullOrEmpty(line) || IsNewSection(line)) break;

            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                double x = ParseDouble(parts[0]);
                double y = ParseDouble(parts[1]);
                points.Add(MentorPoint(x, y));
            }
            _lineIndex++;
        }

        // Create board outline shapes
        for (int i = 0; i < points.Count; i++)
        {
            // Wrapping with modulo closes the loop: with 4 points the last segment runs from point
            // 3 back to point 0. A single point yields one zero-length segment, and no points
            // yield none.
            int next = (i + 1) % points.Count;
            var shape = new Shape
            {
                ShapeType = ShapeType.Line,
                AbsoluteStart = points[i],
                AbsoluteEnd = points[next],
                Layer = LayerId.EdgeCuts,
                StrokeWidth = 100_000L,
            };
            _board.Shapes.Add(shape);
        }
    }

    /// <summary>
    /// Each record needs at least a reference and a value; missing position, rotation and side
    /// fields default to 0 and the front. The value doubles as the library id.
    /// </summary>
    private void ParseParts()
    {
        while (_lineIndex < _lines.Length)
        {
            var line = _lines[_lineIndex].Trim();
            if (string.IsNullOrEmpty(line) || IsNewSection(line)) break;

            // Part record: Ref Value X Y Rotation Side [Attributes]
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                string reference = parts[0];
                string value = parts[1];
                double x = parts.Length > 2 ? ParseDouble(parts[2]) : 0.0;
                double y = parts.Length > 3 ? ParseDouble(parts[3]) : 0.0;
                double rot = parts.Length > 4 ? ParseDouble(parts[4]) : 0.0;
                // Only a sixth field of B or BOTTOM, in any case, puts the part on the back.
                bool onBottom = parts.Length > 5 &&
                    (parts[5].Equals("B", StringComparison.OrdinalIgnoreCase) ||
                     parts[5].Equals("BOTTOM", StringComparison.OrdinalIgnoreCase));

                // Rotation goes to Angle unchanged, and the position goes through MentorPoint, so
                // it gets the current unit scale and a flipped y. No pads are created here;
                // AssignPinToNet adds them when nets name pins.
                var fp = new Footprint
                {
                    Reference = reference,
                    Value = value,
                    LibraryId = value,
                    Position = MentorPoint(x, y),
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
    /// A net record is a name followed by pin refs on the same line and on any following lines that
    /// begin with a space or tab; an unindented line starts the next net. A net with no pins still
    /// gets a code.
    /// </summary>
    private void ParseNets()
    {
        while (_lineIndex < _lines.Length)
        {
            var line = _lines[_lineIndex].Trim();
            if (string.IsNullOrEmpty(line) || IsNewSection(line)) break;

            // Net name followed by pin refs: NetName Pin1 Pin2 Pin3 ...
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 1)
            {
                string netName = parts[0];
                int netCode = GetOrCreateNet(netName);

                // Assign this net to all pins listed
                for (int i = 1; i < parts.Length; i++)
                {
                    AssignPinToNet(parts[i], netCode);
                }

                // Continue reading indented lines (pins)
                _lineIndex++;
                while (_lineIndex < _lines.Length)
                {
                    var nextLine = _lines[_lineIndex];
                    // The raw, untrimmed line is checked for leading whitespace, because trimming
                    // would hide the indentation that marks a continuation.
                    if (string.IsNullOrEmpty(nextLine.Trim()) || IsNewSection(nextLine.Trim()))
                        break;
                    if (!nextLine.StartsWith(' ') && !nextLine.StartsWith('\t'))
                        break;

                    var pinParts = nextLine.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    foreach (var pp in pinParts)
                    {
                        AssignPinToNet(pp, netCode);
                    }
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
    /// Splits at the last dot, so "U1.A.3" gives reference "U1.A" and pin "3". A ref with no dot or
    /// a leading dot is ignored, as is one whose reference matches no footprint.
    /// </summary>
    private void AssignPinToNet(string pinRef, int netCode)
    {
        // Pin refs are like "Ref.PinNum" e.g. "R1.1"
        int dotIndex = pinRef.LastIndexOf('.');
        if (dotIndex <= 0) return;

        string reference = pinRef[..dotIndex];
        string pinNum = pinRef[(dotIndex + 1)..];

        if (_footprintsByRef.TryGetValue(reference, out var fp))
        {
            // Pads match by number, ignoring case. A missing pad is made as a 0.5 mm circular SMD
            // pad at the footprint origin on the footprint's copper side.
            var pad = fp.Pads.FirstOrDefault(p => p.Number?.Equals(pinNum, StringComparison.OrdinalIgnoreCase) == true);
            if (pad == null)
            {
                // Create placeholder pad
                pad = new Pad
                {
                    Number = pinNum,
                    Attribute = Padstack.PadMountType.Smd,
                    Layer = fp.Side == BoardSide.Back ? LayerId.BCu : LayerId.FCu,
                    NetCode = netCode,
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
            // Also runs for existing pads, so a pin named by several nets ends up on the last one.
            pad.NetCode = netCode;
        }
    }

    /// <summary>
    /// A line whose first character is not a digit or '-' names the current net and may set its
    /// width and layer. Lines of four or more numbers are segments that use those values unless
    /// they give their own layer and width. Each call starts with no net, front copper and 0.25 mm.
    /// </summary>
    private void ParseRoutes()
    {
        string? currentNet = null;
        LayerId currentLayer = LayerId.FCu;
        long currentWidth = 250_000; // 0.25 mm default

        while (_lineIndex < _lines.Length)
        {
            var line = _lines[_lineIndex].Trim();
            if (string.IsNullOrEmpty(line) || IsNewSection(line)) break;

            // Check if this is a net/route header line
            // Format: NetName Width Layer (or "NetName" alone followed by segments)
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only digits and '-' mark a segment, so a line beginning with '+' or '.' is taken as
            // a net name.
            if (parts.Length >= 1 && !char.IsDigit(parts[0][0]) && parts[0][0] != '-')
            {
                // Possibly a net name line
                currentNet = parts[0];
                GetOrCreateNet(currentNet);

                if (parts.Length > 1)
                    currentWidth = (long)(ParseDouble(parts[1]) * _unitScale);
                if (parts.Length > 2)
                    currentLayer = MapMentorLayer(parts[2]);

                _lineIndex++;
                continue;
            }

            // Route segment: X1 Y1 X2 Y2 [Layer] [Width]
            if (parts.Length >= 4)
            {
                double x1 = ParseDouble(parts[0]);
                double y1 = ParseDouble(parts[1]);
                double x2 = ParseDouble(parts[2]);
                double y2 = ParseDouble(parts[3]);

                var layer = parts.Length > 4 ? MapMentorLayer(parts[4]) : currentLayer;
                long width = parts.Length > 5
                    ? (long)(ParseDouble(parts[5]) * _unitScale)
                    : currentWidth;

                // A zero or negative width, including one that failed to parse, falls back to 0.25
                // mm. Segments before any net header get code 0 through the empty-name case of
                // GetOrCreateNet.
                var track = new Track
                {
                    Start = MentorPoint(x1, y1),
                    End = MentorPoint(x2, y2),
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
    /// Accepts layer names or the numbers 1 to 6 in any case; anything unknown maps to front copper
    /// rather than failing.
    /// </summary>
    private static LayerId MapMentorLayer(string layerStr)
    {
        return layerStr.ToUpperInvariant() switch
        {
            "TOP" or "1" or "T" => LayerId.FCu,
            "BOT" or "BOTTOM" or "2" or "B" => LayerId.BCu,
            "IN1" or "INNER1" or "3" => LayerId.In1Cu,
            "IN2" or "INNER2" or "4" => LayerId.In2Cu,
            "IN3" or "INNER3" or "5" => LayerId.In3Cu,
            "IN4" or "INNER4" or "6" => LayerId.In4Cu,
            _ => LayerId.FCu,
        };
    }

    /// <summary>
    /// Any line starting with "$$" or "*" ends the current section, including markers ImportBoard
    /// does not recognise, which it then skips.
    /// </summary>
    private static bool IsNewSection(string line) =>
        line.StartsWith("$$", StringComparison.Ordinal) || line.StartsWith('*');

    /// <summary>
    /// Scales and rounds to nanometres and negates y; e.g. (1.5, 2) in millimetres becomes
    /// (1500000, -2000000).
    /// </summary>
    private Vector2L MentorPoint(double x, double y)
    {
        return new Vector2L((long)Math.Round(x * _unitScale), -(long)Math.Round(y * _unitScale));
    }

    /// <summary>
    /// Returns 0 when the text is not a number, since TryParse sets its output to 0 on failure; the
    /// invariant culture means '.' is the decimal separator.
    /// </summary>
    private static double ParseDouble(string value)
    {
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result);
        return result;
    }
}
