/*
 * Backs an edit form for a board's mechanical definition: its outline (rectangle, circle, polygon
 * or contour edges), mounting holes and copper stackup, all held as text fields. Each text setter
 * goes through Update, which clears Reviewed and calls Refresh. Refresh re-parses every field
 * through BuildDefinition to produce a preview sketch or a validation message, then raises change
 * notifications. The form is serialized once at construction, and HasChanges compares the current
 * serialization against that baseline. Choosing an imported .kicad_pcb board reads its outline and
 * stack from the snapshot's export files and compares them with the saved setup. UseCadOutline and
 * UseCadStack copy them in only while there are no unsaved edits, and Build refuses to return
 * until Reviewed is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

public sealed class SpecificationBoardSetupEditor : SpecificationViewForm
{
    /// <summary>
    /// Either null or one of CadBoards; the SelectedCadBoard setter enforces this.
    /// </summary>
    private SpecificationCadSource? _selectedCadBoard;
    /// <summary>
    /// The stack read from the selected board's file; it is null when no board is chosen or the
    /// read failed before it was assigned.
    /// </summary>
    private SpecificationCadStackup? _cadStack;
    /// <summary>
    /// JSON of the form captured at construction; it is the baseline for HasChanges.
    /// </summary>
    private readonly string _original;
    private string _shape;
    private string _width;
    private string _height;
    /// <summary>
    /// Newline-separated "x, y" rows; _holes uses "x, y, diameter" rows instead.
    /// </summary>
    private string _vertices;
    private string _holes;
    private string _outlineNotes;
    private string _layers;
    private string _thickness;
    private string _material;
    private string _stackupNotes;
    private bool _reviewed;
    /// <summary>
    /// One edge per line: a kind, a space, then "x, y" points separated by semicolons (see
    /// FormatEdges).
    /// </summary>
    private string _edges;
    /// <summary>
    /// The artifact the contour edges were copied from. The Edges setter clears it on a hand edit,
    /// and it is part of Form, so copying an outline counts as a change.
    /// </summary>
    private ArtifactRef? _outlineSource;
    private SpecificationCadOutline? _cadOutline;
    private SpecificationCadOutlineEdge? _selectedOutlineEdge;

    public IReadOnlyList<SpecificationCadSource> CadBoards { get; }
    public bool HasCadBoards => CadBoards.Count > 0;
    public bool HasCadStack => _cadStack is not null;
    /// <summary>
    /// Requires no unsaved edits, because copying overwrites the copper-layer, thickness and
    /// physical fields.
    /// </summary>
    public bool CanUseCadStack => !HasChanges && (_cadStack?.CanUse ?? false);
    public string CadStackSummary { get; private set; } = "Choose an imported board to inspect its written physical stack.";
    public IReadOnlyList<SpecificationCadStackLayer> CadStackRows => _cadStack?.Layers ?? [];
    public IReadOnlyList<string> CadStackNotes { get; private set; } = [];
    public IReadOnlyList<SpecificationArtifactCheck> CadStackChecks { get; private set; } = [];
    public SpecificationCadSource? SelectedCadBoard
    {
        get => _selectedCadBoard;
        // Rejects boards outside CadBoards, reloads the outline, resets all stack state, then
        // tries to read and compare the stack. On a listed read error, the summary shows the error
        // message.
        set
        {
            if (value is not null && !CadBoards.Contains(value))
            {
                throw new ArgumentException("Choose a board retained in this specification.");
            }
            Set(ref _selectedCadBoard, value);
            LoadCadOutline(value);
            _cadStack = null;
            CadStackChecks = [];
            CadStackNotes = [];
            CadStackSummary = "Choose an imported board to inspect its written physical stack.";
            if (value is not null)
            {
                try
                {
                    // The board file is looked up in the exported files by the artifact's relative
                    // path.
                    _cadStack = SpecificationCadStackup.Read(Snapshot.ExportFiles()[value.Artifact.RelativePath]);
                    CadStackNotes = _cadStack.Issues.Concat(_cadStack.Notes).ToArray();
                    // The saved stackup may be null when nothing has been saved yet; Compare
                    // receives it together with the board setup id.
                    CadStackChecks = SpecificationStackupComparison.Compare(SpecificationBoardSetup.Read(Snapshot)?.Stackup,
                        _cadStack,
                        Snapshot.Root.PhysicalDesignPlan.BoardSetup.Id.Value,
                        true);
                    // For example, 6 layers with 2 checks marked "Differs" give "6 source rows · 2
                    // differences from saved intent · <content hash>".
                    CadStackSummary = $"{_cadStack.Layers.Count} source rows · {CadStackChecks.Count(check => check.Status == "Differs")} differences from saved intent · {value.Artifact.ContentHash}";
                }
                catch (Exception error) when (error is ArgumentException or InvalidDataException or TorlaVo.Core.IO.ParseException)
                {
                    CadStackSummary = error.Message;
                }
            }
            // Notifications are raised only after every stack property has been updated, so
            // listeners never see a half-reset state.
            foreach (var property in new[] { nameof(HasCadStack), nameof(CanUseCadStack), nameof(CadStackRows), nameof(CadStackNotes), nameof(CadStackChecks), nameof(CadStackSummary) })
            {
                Changed(property);
            }
        }
    }

    /// <summary>
    /// Merges the board stack with the saved physical stackup, if any. CopperLayers and Thickness
    /// go through their setters, so each one runs Update and Refresh. A null CopperCount leaves the
    /// layer count blank, meaning undecided.
    /// </summary>
    public void UseCadStack()
    {
        if (!CanUseCadStack || _selectedCadBoard is null || _cadStack is null)
        {
            throw new InvalidOperationException("Inspect a usable retained stack and finish existing mechanical edits before using it.");
        }
        var physical = _cadStack.ToIntent(_selectedCadBoard.Artifact, SpecificationBoardSetup.Read(Snapshot)?.Stackup.Physical);
        CopperLayers = _cadStack.CopperCount?.ToString(CultureInfo.InvariantCulture) ?? "";
        Thickness = SpecificationPhysicalLayerEditor.Format(_cadStack.ThicknessMm);
        Physical.Load(physical);
        Reviewed = false;
    }

    /// <summary>
    /// Fields are assigned directly, not through the setters, so no Update or Refresh runs before
    /// Physical exists. The physical editor's callback clears Reviewed and refreshes, just as a
    /// text edit does.
    /// </summary>
    public SpecificationBoardSetupEditor(SpecificationSnapshot snapshot)
    {
        Snapshot = snapshot;
        var edit = SpecificationBoardSetup.Read(snapshot);
        IsSaved = edit is not null;
        _shape = edit?.Outline.Shape ?? "rectangle";
        _width = Format(edit?.Outline.Width);
        _height = Format(edit?.Outline.Height);
        _vertices = string.Join("\n", (edit?.Outline.Points ?? []).Select(point => Format(point.X) + ", " + Format(point.Y)));
        _holes = string.Join("\n", (edit?.Outline.Holes ?? []).Select(hole => $"{Format(hole.X)}, {Format(hole.Y)}, {Format(hole.Diameter)}"));
        _outlineNotes = edit?.Outline.Notes ?? "";
        _layers = edit?.Stackup.CopperLayerCount?.ToString(CultureInfo.InvariantCulture) ?? "";
        _thickness = Format(edit?.Stackup.ThicknessMm);
        _material = edit?.Stackup.Material ?? "";
        _stackupNotes = edit?.Stackup.Notes ?? "";
        Physical = new SpecificationPhysicalStackupEditor(snapshot,
            edit?.Stackup.Physical,
            () =>
            {
                Reviewed = false;
                Refresh();
            });
        _edges = FormatEdges(edit?.Outline.Primitives ?? []);
        _outlineSource = edit?.Outline.GeometrySource;
        // Only sources whose names end in ".kicad_pcb" (case-insensitive) are offered as CAD
        // boards.
        CadBoards = (SpecificationCadDocument.Read(snapshot)?.Sources ?? [])
            .Where(source => source.Name.EndsWith(".kicad_pcb", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Taken after Physical, _edges and _outlineSource are set, because Form reads all of them.
        _original = Form();
        Refresh();
    }

    public SpecificationSnapshot Snapshot { get; }
    public SpecificationPhysicalStackupEditor Physical { get; }
    public bool IsSaved { get; }
    public string OriginalSource => Snapshot.Root.PhysicalDesignPlan.BoardSetup.Outline.RelativePath;
    /// <summary>
    /// Reviewed is not part of Form, so ticking it alone never makes HasChanges true.
    /// </summary>
    public bool HasChanges => Form() != _original;
    public static IReadOnlyList<string> Shapes { get; } = Array.AsReadOnly(new[] { "rectangle", "circle", "polygon", "contours" });
    public bool IsPolygon => Shape == "polygon";
    public bool IsRectangle => Shape == "rectangle";
    public bool IsCircle => Shape == "circle";
    public IReadOnlyList<string> LayerLabels { get; private set; } = [];
    public string WidthLabel => Shape == "circle" ? "Diameter (mm)" : "Width (mm)";
    public SpecificationBoardSketch? Sketch { get; private set; }
    public string Validation { get; private set; } = "";
    public bool HasSketch => Sketch is not null;

    public string Shape { get => _shape; set => Update(ref _shape, value); }
    public string Width { get => _width; set => Update(ref _width, value); }
    public string Height { get => _height; set => Update(ref _height, value); }
    public string Vertices { get => _vertices; set => Update(ref _vertices, value); }
    public string Holes { get => _holes; set => Update(ref _holes, value); }
    public string OutlineNotes { get => _outlineNotes; set => Update(ref _outlineNotes, value); }
    public string CopperLayers { get => _layers; set => Update(ref _layers, value); }
    public string Thickness { get => _thickness; set => Update(ref _thickness, value); }
    public string Material { get => _material; set => Update(ref _material, value); }
    public string StackupNotes { get => _stackupNotes; set => Update(ref _stackupNotes, value); }
    public bool Reviewed
    {
        get => _reviewed;
        // Reviewed is stored outside Form. It still notifies HasChanges so bound views
        // re-evaluate.
        set
        {
            Set(ref _reviewed, value);
            Changed(nameof(HasChanges));
        }
    }

    /// <summary>
    /// Saving is blocked until Reviewed is set, and every edit clears it. Parsing and Validate
    /// errors from BuildDefinition propagate to the caller.
    /// </summary>
    public SpecificationBoardSetup Build()
    {
        if (!Reviewed)
        {
            throw new InvalidOperationException("Review the outline, holes and stackup values before saving the mechanical definition.");
        }
        return BuildDefinition();
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, so "-4" or "+4" fail; a blank count means undecided
    /// (null). Vertex rows are parsed only for polygons (at most 128), and hole rows for every
    /// shape (at most 64). Width is dropped for polygon and contours, and Height is kept only for
    /// rectangles. Contours use the v2 outline schema, and the stackup uses v2 only when a physical
    /// stackup exists.
    /// </summary>
    private SpecificationBoardSetup BuildDefinition()
    {
        int? layers = null;
        if (!string.IsNullOrWhiteSpace(CopperLayers))
        {
            if (!int.TryParse(CopperLayers, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedLayers))
            {
                throw new ArgumentException("Enter an integer copper-layer count or leave it undecided.");
            }
            layers = parsedLayers;
        }
        var points = IsPolygon ? Rows(Vertices, 2, 128).Select(row => new SpecificationBoardPoint(row[0], row[1])).ToArray() : [];
        var holes = Rows(Holes, 3, 64).Select(row => new SpecificationMountingHole(row[0], row[1], row[2])).ToArray();
        var physical = Physical.Build();
        var cad = new SpecificationBoardSetup(
            new SpecificationBoardOutline(
                IsContours ? "torlavo.specification.board-outline.v2" : "torlavo.specification.board-outline.v1",
                Shape,
                IsPolygon || IsContours ? null : Parse(Width),
                IsRectangle ? Parse(Height) : null,
                points,
                holes,
                OutlineNotes)
            {
                Primitives = IsContours ? ParseEdges(Edges) : null,
                GeometrySource = IsContours ? _outlineSource : null
            },
            new SpecificationBoardStackup(physical is null
                    ? "torlavo.specification.board-stackup.v1"
                    : "torlavo.specification.board-stackup.v2",
                layers,
                Parse(Thickness),
                Material,
                StackupNotes)
            {
                Physical = physical
            });
        cad.Validate();
        return cad;
    }

    /// <summary>
    /// An unchanged value returns early, so Reviewed survives and no Refresh runs. CallerMemberName
    /// supplies the property name for the notification.
    /// </summary>
    private void Update(ref string field, string value, [CallerMemberName] string? name = null)
    {
        if (field == value)
        {
            return;
        }
        Set(ref field, value, name);
        Reviewed = false;
        Refresh();
    }

    private void Refresh()
    {
        // Labels exist only for a count of 1 or an even count from 2 to 32; for example, 4 yields
        // LayerKeys(4), while 3 or 34 yield none.
        LayerLabels = int.TryParse(CopperLayers, out var count) && count is >= 1 and <= 32 && (count == 1 || count % 2 == 0)
            ? SpecificationBoardSetup.LayerKeys(count).ToArray()
            : [];
        // The physical editor gets null for an unsupported count or an unparsable thickness; the
        // thickness parse allows no sign.
        Physical.Refresh(LayerLabels.Count == 0 ? null : LayerLabels.Count,
            decimal.TryParse(Thickness, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var total)
                ? total
                : null);
        // Parse or validation failures become the Validation text and clear the sketch; exceptions
        // of other types propagate.
        try
        {
            var cad = BuildDefinition();
            Sketch = SpecificationBoardSketch.Create(cad.Outline);
            Validation = cad.Stackup.CopperLayerCount is null
                ? "Outline preview · copper-layer count remains undecided."
                : "Outline preview · review the dimensions and manufacturing assumptions before saving.";
        }
        catch (Exception error) when (error is ArgumentException or InvalidDataException)
        {
            Sketch = null;
            Validation = error.Message;
        }
        // Every derived property is announced, because any single field can change the shape
        // flags, the preview and the CAD-copy availability.
        Changed(nameof(Sketch));
        Changed(nameof(HasSketch));
        Changed(nameof(Validation));
        Changed(nameof(IsPolygon));
        Changed(nameof(IsRectangle));
        Changed(nameof(IsCircle));
        Changed(nameof(WidthLabel));
        Changed(nameof(LayerLabels));
        Changed(nameof(HasChanges));
        Changed(nameof(CanUseCadStack));
        Changed(nameof(IsContours));
        Changed(nameof(HasWidth));
        Changed(nameof(CanUseCadOutline));
        Changed(nameof(OutlineSourceLabel));
    }

    /// <summary>
    /// Physical.DraftKey stands in for the physical editor's state. Reviewed is excluded, so only
    /// content edits affect HasChanges.
    /// </summary>
    private string Form()
    {
        return JsonSerializer.Serialize(new
        {
            Shape, Width, Height, Vertices, Holes, OutlineNotes, CopperLayers, Thickness, Material,
            StackupNotes, Physical.DraftKey, Edges, _outlineSource
        });
    }

    /// <summary>
    /// Invariant "G29" drops trailing zeros, so 1.500 becomes "1.5"; null becomes an empty string.
    /// </summary>
    private static string Format(decimal? value) => value?.ToString("G29", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Blank means not given (null). Only a leading sign and a decimal point are allowed, so "1,5"
    /// or "1e3" throw instead of being read in the local culture.
    /// </summary>
    private static decimal? Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        return decimal.TryParse(value.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var result)
            ? result
            : throw new ArgumentException("Use decimal points and no thousands separators for millimetres.");
    }

    private static List<decimal[]> Rows(string text, int columns, int maximum)
    {
        // Blank lines are removed before counting, and trimming also strips a trailing carriage
        // return.
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length > maximum)
        {
            throw new ArgumentException($"At most {maximum} rows are supported.");
        }
        var rows = new List<decimal[]>();
        foreach (var line in lines)
        {
            // For example, "0, 0\n10, 5" with two columns gives [[0, 0], [10, 5]], while "0, 0, 1"
            // throws because it has three cells.
            var cells = line.Split(',', StringSplitOptions.TrimEntries);
            if (cells.Length != columns)
            {
                throw new ArgumentException($"Each row must have exactly {columns} comma-separated millimetre values.");
            }
            rows.Add(cells.Select(cell => Parse(cell) ?? throw new ArgumentException("Each coordinate and diameter needs a value.")).ToArray());
        }
        return rows;
    }

    public bool IsContours => Shape == "contours";
    /// <summary>
    /// Only rectangles and circles use the width field; for circles it holds the diameter.
    /// </summary>
    public bool HasWidth => IsRectangle || IsCircle;

    public bool HasCadOutline => _cadOutline is not null;
    public bool CanUseCadOutline => !HasChanges && (_cadOutline?.CanUse ?? false);
    public string CadOutlineSummary { get; private set; } = "Choose an imported board to inspect its written outline.";
    public IReadOnlyList<string> CadOutlineIssues => _cadOutline?.Issues ?? [];
    public IReadOnlyList<SpecificationCadOutlineEdge> CadOutlineEdges { get; private set; } = [];
    public SpecificationBoardSketch? CadOutlineSketch { get; private set; }
    /// <summary>
    /// A hand edit detaches the outline from its CAD source before Update, so the source label
    /// stops claiming a copy. An identical value returns early and keeps the source.
    /// </summary>
    public string Edges
    {
        get => _edges;
        set
        {
            if (_edges == value)
            {
                return;
            }
            _outlineSource = null;
            Update(ref _edges, value);
        }
    }
    /// <summary>
    /// Shows the copied artifact's path and content hash while _outlineSource is set.
    /// </summary>
    public string OutlineSourceLabel => _outlineSource is null
        ? "Reviewed coordinates define this outline."
        : "Copied from " + _outlineSource.RelativePath + " · " + _outlineSource.ContentHash;
    public SpecificationCadOutlineEdge? SelectedCadOutlineEdge
    {
        get => _selectedOutlineEdge;
        set
        {
            if (value is not null && !CadOutlineEdges.Contains(value))
            {
                throw new ArgumentException("Choose an edge from this retained source.");
            }
            Set(ref _selectedOutlineEdge, value);
            Changed(nameof(CadOutlineEdgeDetails));
            Changed(nameof(CadOutlineSelectedPath));
        }
    }
    public string CadOutlineEdgeDetails => _selectedOutlineEdge?.Details ?? "Choose an edge to inspect its original coordinates.";
    /// <summary>
    /// Rebuilds the proposed outline on every read; it stays empty unless an edge is selected and
    /// the outline is usable.
    /// </summary>
    public string CadOutlineSelectedPath => _selectedOutlineEdge is not null && (_cadOutline?.CanUse ?? false) && _selectedCadBoard is not null
        ? SpecificationBoardSketch.EdgePath(_cadOutline.ToIntent(_selectedCadBoard.Artifact, [], ""), _selectedOutlineEdge.Primitive)
        : "";

    /// <summary>
    /// Resets all outline state and the edge selection first, so a failed read leaves only the
    /// error message. The selection is cleared through its field, which skips the setter's
    /// membership check.
    /// </summary>
    private void LoadCadOutline(SpecificationCadSource? source)
    {
        _cadOutline = null;
        CadOutlineEdges = [];
        CadOutlineSketch = null;
        _selectedOutlineEdge = null;
        CadOutlineSummary = "Choose an imported board to inspect its written outline.";
        if (source is not null)
        {
            try
            {
                _cadOutline = SpecificationCadOutline.Read(Snapshot.ExportFiles()[source.Artifact.RelativePath]);
                // Each edge keeps its index in the written file, so the list follows the source
                // order.
                CadOutlineEdges = _cadOutline.Primitives.Select((primitive, index) => new SpecificationCadOutlineEdge(index, primitive)).ToArray();
                CadOutlineSummary = $"{CadOutlineEdges.Count} written edges · {source.Artifact.ContentHash}";
                if (_cadOutline.CanUse)
                {
                    var proposed = _cadOutline.ToIntent(source.Artifact, [], "");
                    CadOutlineSketch = SpecificationBoardSketch.Create(proposed);
                    var proposedRegion = SpecificationOutlineGeometry.Analyze(proposed.Primitives);
                    CadOutlineSummary += $" · {proposedRegion.Cutouts.Count} cut-outs";
                    var saved = SpecificationBoardSetup.Read(Snapshot)?.Outline;
                    // The comparison runs only against saved contour outlines; the other shapes
                    // have no primitives to compare.
                    if (saved?.Shape == "contours")
                    {
                        // Canonical keys are sorted with ordinal comparison, so edge order does
                        // not matter, but duplicates do. For example, edges written as B, A match
                        // saved A, B, while A, A does not match A.
                        var same = saved.Primitives!
                            .Select(SpecificationOutlineGeometry.CanonicalKey).Order(StringComparer.Ordinal)
                            .SequenceEqual(_cadOutline.Primitives.Select(SpecificationOutlineGeometry.CanonicalKey).Order(StringComparer.Ordinal));
                        CadOutlineSummary += same ? " · agrees with the saved outline" : " · differs from the saved outline";
                    }
                }
            }
            catch (Exception error) when (error is ArgumentException or InvalidDataException or TorlaVo.Core.IO.ParseException)
            {
                CadOutlineSummary = error.Message;
            }
        }
        Changed(nameof(HasCadOutline));
        Changed(nameof(CanUseCadOutline));
        Changed(nameof(CadOutlineSummary));
        Changed(nameof(CadOutlineIssues));
        Changed(nameof(CadOutlineEdges));
        Changed(nameof(CadOutlineSketch));
        Changed(nameof(SelectedCadOutlineEdge));
        Changed(nameof(CadOutlineEdgeDetails));
        Changed(nameof(CadOutlineSelectedPath));
    }
    /// <summary>
    /// Keeps the holes and OutlineNotes and replaces the shape with contours. Fields are written
    /// directly, bypassing Update and the Edges setter that would clear _outlineSource.
    /// Notifications are then raised manually, followed by a single Refresh.
    /// </summary>
    public void UseCadOutline()
    {
        if (!CanUseCadOutline || _selectedCadBoard is null || _cadOutline is null)
        {
            throw new InvalidOperationException("Inspect a usable retained outline and finish existing mechanical edits before copying it.");
        }
        var outline = _cadOutline.ToIntent(_selectedCadBoard.Artifact, [], OutlineNotes);
        _shape = "contours";
        _width = _height = _vertices = "";
        _edges = FormatEdges(outline.Primitives);
        _outlineSource = outline.GeometrySource;
        Reviewed = false;
        foreach (var property in new[] { nameof(Shape), nameof(Width), nameof(Height), nameof(Vertices), nameof(Edges) })
        {
            Changed(property);
        }
        Refresh();
    }
    private static string FormatEdges(IReadOnlyList<SpecificationBoardPrimitive> primitives)
    {
        return string.Join("\n", primitives.Select(primitive => primitive.Kind + " " + string.Join("; ",
            primitive.Points.Select(point => Format(point.X) + ", " + Format(point.Y)))));
    }

    private static SpecificationBoardPrimitive[] ParseEdges(string text)
    {
        // Text longer than 200000 characters is rejected before any splitting.
        if (text.Length > 200000)
        {
            throw new ArgumentException("The outline edge description is too large.");
        }
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(line =>
        {
            var space = line.IndexOf(' ');
            // After trimming, a line without a space has no points, so it is rejected; the kind
            // itself is not checked here.
            if (space < 1)
            {
                throw new ArgumentException("Write each edge type followed by its points, for example: arc 0, 0; 5, 5; 10, 0.");
            }
            var kind = line[..space];
            // A trailing semicolon leaves an empty pair with one part, which throws the X and Y
            // error.
            var points = line[(space + 1)..].Split(';').Select(pair =>
            {
                var parts = pair.Split(',', StringSplitOptions.TrimEntries);
                if (parts.Length != 2)
                {
                    throw new ArgumentException("Each edge point needs X and Y in millimetres.");
                }
                return new SpecificationBoardPoint(Parse(parts[0]) ?? throw new ArgumentException("Enter edge X."),
                    Parse(parts[1]) ?? throw new ArgumentException("Enter edge Y."));
            }).ToArray();
            return new SpecificationBoardPrimitive(kind, points);
        }).ToArray();
    }
}
