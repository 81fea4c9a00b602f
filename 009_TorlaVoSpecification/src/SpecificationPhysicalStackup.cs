/*
 * Edits a physical board stackup as bindable text and choice values, then turns them back into
 * validated stackup records. Each layer row editor keeps its values as strings, parses them only
 * in Build, and on every edit raises its derived display properties and calls the stackup editor's
 * Touch, which notifies the owner. Layer rows and stack-wide citations all draw on one evidence
 * list, read once in the stackup constructor. Load sets a flag that silences Touch while it
 * replaces every value, then fires a single Touch. Refresh builds the record and turns build or
 * validation failures into review messages.
 */
using TorlaVo.Core.Design.Artifacts;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;

namespace TorlaVo.Specification;

/// <summary>
/// One stackup row; numeric values stay as text so blank or half-typed input survives until Build
/// parses it.
/// </summary>
public sealed class SpecificationPhysicalLayerEditor : SpecificationViewForm
{
    private readonly Action _changed;
    private string _kind;
    private string _boardLayer;
    private string _role;
    private string _net;
    private string _thickness;
    private string _material;
    private string _epsilon;
    private string _loss;
    private string _color;
    private bool _locked;
    private bool _isSelected;

    internal SpecificationPhysicalLayerEditor(
        SpecificationPhysicalLayer row, IReadOnlyList<SpecificationStackupSource> sources, Action changed)
    {
        // Nulls become "" and decimals become invariant text, so bound fields never hold null;
        // Optional and Number reverse this in Build.
        Id = row.Id;
        _kind = row.Kind;
        _boardLayer = row.BoardLayer ?? "";
        _role = row.CopperRole ?? "";
        _net = row.PlaneNetName ?? "";
        _thickness = Format(row.ThicknessMm);
        _material = row.Material ?? "";
        _epsilon = Format(row.EpsilonR);
        _loss = Format(row.LossTangent);
        _color = row.Color ?? "";
        _locked = row.ThicknessLocked;
        _changed = changed;
        // A citation starts selected when the saved row already cites the same source by
        // SameSource; its callback is Touch, so ticking it refreshes Summary and notifies the
        // owner.
        Sources = sources
            .Select(source => new SpecificationStackupCitationEditor(source,
                row.Sources.Any(value => SpecificationMeasurement.SameSource(value, source.Source)), Touch))
            .ToArray();
    }

    public string Id { get; }

    public bool IsSelected
    {
        get => _isSelected;
        internal set => Set(ref _isSelected, value);
    }

    public IReadOnlyList<SpecificationStackupCitationEditor> Sources { get; }

    public string Kind { get => _kind; set => Update(ref _kind, value); }
    public string BoardLayer { get => _boardLayer; set => Update(ref _boardLayer, value); }
    public string CopperRole { get => _role; set => Update(ref _role, value); }
    public string PlaneNetName { get => _net; set => Update(ref _net, value); }
    public string Thickness { get => _thickness; set => Update(ref _thickness, value); }
    public string Material { get => _material; set => Update(ref _material, value); }
    public string EpsilonR { get => _epsilon; set => Update(ref _epsilon, value); }
    public string LossTangent { get => _loss; set => Update(ref _loss, value); }
    public string Color { get => _color; set => Update(ref _color, value); }

    public bool ThicknessLocked
    {
        get => _locked;
        set
        {
            // A bool cannot go through the string Update, so the same unchanged-value guard is
            // repeated here.
            if (_locked == value)
                return;
            Set(ref _locked, value);
            Touch();
        }
    }

    /// <summary>
    /// BoardLayer "L1" with Kind "Copper" gives "L1 · Copper"; a blank layer gives just the kind.
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(BoardLayer) ? Kind : $"{BoardLayer} · {Kind}";

    /// <summary>
    /// Thickness "0.035" with two selected sources gives "0.035 mm · 2 sources"; blank thickness
    /// gives "Thickness undecided · 2 sources". The text is shown as typed, not parsed.
    /// </summary>
    public string Summary =>
        $"""{(string.IsNullOrWhiteSpace(Thickness) ? "Thickness undecided" : Thickness + " mm")} · {Sources.Count(source => source.Selected).ToString(CultureInfo.InvariantCulture)} sources""";

    /// <summary>
    /// Purpose and Fill match exact Kind strings; any other kind, including the "Undecided" given
    /// by AddLayer, takes the default arm.
    /// </summary>
    public string Purpose => Kind switch
    {
        "Copper" => "Carries signals and power. Its role and thickness shape routing, current capacity and heat flow.",
        "DielectricCore" => "A rigid insulating laminate between copper layers. Its thickness and material affect spacing and impedance.",
        "DielectricPrepreg" => "An insulating bond layer pressed between the other layers. Use the finished thickness from the stack source.",
        "SolderMask" => "Protects the copper surface while leaving pads exposed for assembly.",
        "SolderPaste" => "Describes the paste process for assembly. Its stackup row has zero finished thickness.",
        "SilkScreen" => "Carries printed references and markings. Its stackup row has zero finished thickness.",
        _ => "Choose what this layer does. You can keep material and thickness open while exploring the design."
    };

    public string Fill => Kind switch
    {
        "Copper" => "#D99853",
        "DielectricCore" => "#274E67",
        "DielectricPrepreg" => "#416E89",
        "SolderMask" => "#258A75",
        "SolderPaste" => "#A8BDCD",
        "SilkScreen" => "#E9E3CD",
        _ => "#607286"
    };

    /// <summary>
    /// Built from the raw text, so "1.0" and "1" give different keys even though they parse to the
    /// same number.
    /// </summary>
    public string DraftKey => JsonSerializer.Serialize(new
    {
        Id, Kind, BoardLayer, CopperRole, PlaneNetName, Thickness,
        ThicknessLocked, Material, EpsilonR, LossTangent, Color,
        Sources = Sources.Where(source => source.Selected).Select(source => source.Source)
    });

    /// <summary>
    /// Blank text becomes null; unparsable numbers throw ArgumentException from Number, which
    /// Refresh reports.
    /// </summary>
    internal SpecificationPhysicalLayer Build() => new(
        Id, Kind, Optional(BoardLayer), Optional(CopperRole), Optional(PlaneNetName),
        Number(Thickness), ThicknessLocked, Optional(Material), Number(EpsilonR),
        Number(LossTangent), Optional(Color),
        Sources.Where(source => source.Selected).Select(source => source.Source).ToArray());

    /// <summary>
    /// G29 drops trailing zeros, so 1.600 shows as "1.6"; the invariant culture keeps a decimal
    /// point that Number can read back.
    /// </summary>
    internal static string Format(decimal? value) => value?.ToString("G29", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// "  FR4 " becomes "FR4"; whitespace-only becomes null.
    /// </summary>
    internal static string? Optional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    internal static decimal? Number(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // Only a leading sign and a decimal point are allowed, so " -0.1 " parses to -0.1, while
        // "1,6", "1e3" or a thousands separator throw below.
        if (decimal.TryParse(value.Trim(), NumberStyles.AllowLeadingSign |
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
            return number;
        throw new ArgumentException("Use decimal points for physical-layer values; leave unknown values blank.");
    }

    /// <summary>
    /// CallerMemberName passes the property's name, so Set notifies that property, and Touch then
    /// refreshes the derived ones.
    /// </summary>
    private void Update(ref string field, string value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (field == value)
            return;
        Set(ref field, value, name);
        Touch();
    }

    /// <summary>
    /// Label, Summary, Fill and Purpose are computed with no setter of their own, so each edit must
    /// announce them here.
    /// </summary>
    private void Touch()
    {
        Changed(nameof(Label));
        Changed(nameof(Summary));
        Changed(nameof(Fill));
        Changed(nameof(Purpose));
        _changed();
    }
}

/// <summary>
/// Holds process facts, the ordered layer rows and stack-wide citations; rows and citations share
/// _evidence.
/// </summary>
public sealed class SpecificationPhysicalStackupEditor : SpecificationViewForm
{
    private readonly Action _changed;
    private readonly IReadOnlyList<SpecificationStackupSource> _evidence;
    private bool _enabled;
    private string _finish;
    private string _dielectric;
    private string _edge;
    private string _plating;
    private SpecificationPhysicalLayerEditor? _selected;
    /// <summary>
    /// True only inside Load, where it makes Touch return early.
    /// </summary>
    private bool _loading;

    public ObservableCollection<SpecificationPhysicalLayerEditor> Layers { get; } = new();
    public IReadOnlyList<SpecificationStackupCitationEditor> Sources { get; }
    public bool HasSources => Sources.Count > 0;
    public const int DefaultVisibleSources = 6;
    private string _filter = "";

    /// <summary>
    /// Filter changes never call Touch, so narrowing the source list does not notify the owner.
    /// </summary>
    public string SourceFilter
    {
        get => _filter;
        set
        {
            if (_filter == value)
                return;
            Set(ref _filter, value);
            Changed(nameof(SourceFilter));
        }
    }

    /// <summary>
    /// Sorts by title ignoring case, then by path. With no filter it keeps every selected source
    /// plus the first six unselected ones: two selected and ten unselected show eight. With a
    /// filter, selected sources stay and others must contain it in title or description, ignoring
    /// case.
    /// </summary>
    public IReadOnlyList<SpecificationStackupCitationEditor> Visible(
        IReadOnlyList<SpecificationStackupCitationEditor> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        var filter = _filter.Trim();
        var ordered = sources
            .OrderBy(source => source.Title, StringComparer.OrdinalIgnoreCase)
            .ThenBy(source => source.Source.RelativePath, StringComparer.Ordinal);
        if (filter.Length == 0)
        {
            var remaining = DefaultVisibleSources;
            var visible = new List<SpecificationStackupCitationEditor>();
            foreach (var source in ordered)
            {
                if (source.Selected)
                    visible.Add(source);
                else if (remaining > 0)
                {
                    visible.Add(source);
                    remaining--;
                }
            }
            return visible;
        }
        return ordered.Where(source => source.Selected ||
            source.Title.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
            source.Description.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    /// <summary>
    /// Visible runs again here; in the example above, 12 - 8 leaves 4 hidden.
    /// </summary>
    public int Hidden(IReadOnlyList<SpecificationStackupCitationEditor> sources) =>
        sources.Count - Visible(sources).Count;

    /// <summary>
    /// These strings are exactly what Choice produces and Boolean accepts.
    /// </summary>
    public static IReadOnlyList<string> BooleanChoices { get; } = ["Undecided", "Yes", "No"];

    /// <summary>
    /// Same 128-row limit that AddLayer enforces; Touch raises it after each change.
    /// </summary>
    public bool CanAdd => Layers.Count < 128;
    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value)
                return;
            Set(ref _enabled, value);
            Touch();
        }
    }

    public string CopperFinish { get => _finish; set => Update(ref _finish, value); }
    public string DielectricConstraints { get => _dielectric; set => Update(ref _dielectric, value); }
    public string EdgeConnectorConstraint { get => _edge; set => Update(ref _edge, value); }
    public string EdgePlating { get => _plating; set => Update(ref _plating, value); }

    /// <summary>
    /// Clears the old row's flag before taking the new one, so this setter leaves at most one row
    /// flagged. Selection alone does not call Touch.
    /// </summary>
    public SpecificationPhysicalLayerEditor? Selected
    {
        get => _selected;
        set
        {
            if (_selected is not null)
                _selected.IsSelected = false;
            Set(ref _selected, value);
            if (_selected is not null)
                _selected.IsSelected = true;
            Changed(nameof(HasSelection));
        }
    }

    public bool HasSelection => Selected is not null;

    public IReadOnlyList<string> ReviewItems { get; private set; } = Array.Empty<string>();
    public string Summary { get; private set; } = "Explore the layers inside your board.";

    /// <summary>
    /// Each row adds its own DraftKey as a nested JSON string.
    /// </summary>
    public string DraftKey => JsonSerializer.Serialize(new
    {
        Enabled, CopperFinish, DielectricConstraints, EdgeConnectorConstraint, EdgePlating,
        Layers = Layers.Select(row => row.DraftKey),
        Sources = Sources.Where(source => source.Selected).Select(source => source.Source)
    });

    /// <summary>
    /// Fields are set directly, so construction raises no notifications. With no saved stackup it
    /// starts disabled, with no layers, no cited sources and no selection.
    /// </summary>
    public SpecificationPhysicalStackupEditor(
        SpecificationSnapshot snapshot, SpecificationPhysicalStackup? saved, Action changed)
    {
        _changed = changed;
        _enabled = saved is not null;
        _finish = saved?.CopperFinish ?? "";
        _dielectric = Choice(saved?.DielectricConstraints);
        _edge = saved?.EdgeConnectorConstraint ?? "";
        _plating = Choice(saved?.EdgePlating);
        _evidence = SpecificationStackupSource.Read(snapshot, saved);
        Sources = _evidence.Select(source => new SpecificationStackupCitationEditor(
            source, saved?.Sources.Any(value => SpecificationMeasurement.SameSource(value, source.Source)) == true,
            Touch)).ToArray();
        foreach (var row in saved?.Layers ?? [])
            Layers.Add(Create(row));
        Selected = Layers.FirstOrDefault();
    }

    internal void Load(SpecificationPhysicalStackup value)
    {
        // Runs before any field changes, so a failing check leaves the editor as it was.
        value.Validate();
        _loading = true;
        try
        {
            // Backing fields bypass the setters, so the five names below are announced by hand;
            // setting source.Selected reaches Touch, which is silenced here.
            _enabled = true;
            _finish = value.CopperFinish ?? "";
            _dielectric = Choice(value.DielectricConstraints);
            _edge = value.EdgeConnectorConstraint ?? "";
            _plating = Choice(value.EdgePlating);
            Layers.Clear();
            foreach (var row in value.Layers)
                Layers.Add(Create(row));
            foreach (var source in Sources)
                source.Selected = value.Sources.Any(selected => SpecificationMeasurement.SameSource(selected, source.Source));
            Selected = Layers.FirstOrDefault();
            foreach (var name in new[] { nameof(Enabled), nameof(CopperFinish), nameof(DielectricConstraints),
                nameof(EdgeConnectorConstraint), nameof(EdgePlating) })
                Changed(name);
        }
        finally
        {
            // Cleared in finally, so an exception cannot leave Touch silenced.
            _loading = false;
        }
        // One notification for the whole load instead of one per field.
        Touch();
    }

    public SpecificationPhysicalStackup? Build()
    {
        // A disabled stackup builds to null and skips validation.
        if (!Enabled)
            return null;
        var value = new SpecificationPhysicalStackup(
            "torlavo.specification.physical-stackup.v1",
            Layers.Select(row => row.Build()).ToArray(),
            SpecificationPhysicalLayerEditor.Optional(CopperFinish),
            Boolean(DielectricConstraints),
            SpecificationPhysicalLayerEditor.Optional(EdgeConnectorConstraint),
            Boolean(EdgePlating),
            Sources.Where(source => source.Selected).Select(source => source.Source).ToArray());
        // Validating here lets Refresh report the problem as a review item.
        value.Validate();
        return value;
    }

    /// <summary>
    /// Three review items give "3 choices to resolve · you can save this draft."; a disabled
    /// stackup gives an empty list. Only ArgumentException and InvalidDataException are caught, and
    /// their message becomes the single review item; any other exception propagates.
    /// </summary>
    internal void Refresh(int? copperCount, decimal? thickness)
    {
        try
        {
            var value = Build();
            ReviewItems = value?.ReviewItems(copperCount, thickness) ?? Array.Empty<string>();
            Summary = value is null
                ? "Explore the layers inside your board."
                : ReviewItems.Count == 0
                    ? "Values and citations entered · generation will check the complete physical contract."
                    : ReviewItems.Count.ToString(CultureInfo.InvariantCulture) + " choices to resolve · you can save this draft.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
        {
            ReviewItems = [exception.Message];
            Summary = "Check the highlighted physical-layer values.";
        }
        Changed(nameof(ReviewItems));
        Changed(nameof(Summary));
    }

    public void AddLayer()
    {
        if (Layers.Count >= 128)
            throw new InvalidOperationException("A physical stack supports up to 128 rows.");
        // The id is the GUID as 32 hex digits without hyphens; the kind is "Undecided" and
        // everything else is blank and unlocked.
        var row = Create(new SpecificationPhysicalLayer(Guid.NewGuid().ToString("N"), "Undecided", null, null, null,
            null, false, null, null, null, null, Array.Empty<ArtifactRef>()));
        Layers.Add(row);
        Selected = row;
        Touch();
    }

    public void MoveSelected(int offset)
    {
        // Only single steps are allowed; a move past either end does nothing, so moving the first
        // row by -1 returns at the bounds check.
        if (Selected is null || offset is not (-1 or 1))
            return;
        var index = Layers.IndexOf(Selected);
        var target = index + offset;
        if (index < 0 || target < 0 || target >= Layers.Count)
            return;
        Layers.Move(index, target);
        Touch();
    }

    public void RemoveSelected()
    {
        if (Selected is null)
            return;
        var index = Layers.IndexOf(Selected);
        Layers.Remove(Selected);
        // Keeps the same position: removing B from A,B,C selects C, and removing C selects B,
        // since Min(2, 1) is 1.
        Selected = Layers.Count == 0 ? null : Layers[Math.Min(index, Layers.Count - 1)];
        Touch();
    }

    /// <summary>
    /// Rows notify through this editor's Touch, so row edits also respect the loading flag.
    /// </summary>
    private SpecificationPhysicalLayerEditor Create(SpecificationPhysicalLayer row) =>
        new(row, _evidence, Touch);

    private static string Choice(bool? value) => value switch { true => "Yes", false => "No", _ => "Undecided" };

    /// <summary>
    /// Throws on any text other than the three BooleanChoices.
    /// </summary>
    private static bool? Boolean(string value) => value switch
    {
        "Undecided" => null,
        "Yes" => true,
        "No" => false,
        _ => throw new ArgumentException("Choose Yes, No or Undecided for process facts.")
    };

    private void Touch()
    {
        if (_loading)
            return;
        Changed(nameof(CanAdd));
        _changed();
    }

    private void Update(ref string field, string value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (field == value)
            return;
        Set(ref field, value, name);
        Touch();
    }
}
