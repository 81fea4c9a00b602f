/*
 * Shows design parameters as a read-only, grouped property sheet. ShowParameters throws away the
 * previous rows and builds one expander per parameter group, each holding two-column label/value
 * rows. Groups are sorted by a fixed list of known names, with any other group placed after them.
 * The open or closed state of each group name is kept in _expanded between calls, so showing new
 * parameters keeps the sections the user opened or closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad;

public sealed class ComponentPropertiesTable : UserControl
{
    private readonly StackPanel _groups = new();
    /// <summary>
    /// Keyed by group name; a group that has no entry yet opens expanded.
    /// </summary>
    private readonly Dictionary<string, bool> _expanded = new();
    private IReadOnlyList<DesignParameter> _parameters = Array.Empty<DesignParameter>();

    public ComponentPropertiesTable()
    {
        Name = "ComponentParameters";
        VerticalContentAlignment = VerticalAlignment.Stretch;
        // Makes the toggle button inside each Expander template compact and square-cornered, so
        // group headers stay close to the 26-pixel rows.
        Styles.Add(new Avalonia.Styling.Style(selector => selector.OfType<Expander>().Template().OfType<ToggleButton>())
        {
            Setters =
            {
                new Avalonia.Styling.Setter(MinHeightProperty, 28d),
                new Avalonia.Styling.Setter(PaddingProperty, new Thickness(6, 2)),
                new Avalonia.Styling.Setter(CornerRadiusProperty, new CornerRadius(0))
            }
        });
        // With horizontal scrolling disabled, the wrapping text blocks wrap to the available
        // width; past 420 the list scrolls vertically.
        Content = new ScrollViewer { Content = _groups, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, MaxHeight = 420, VerticalAlignment = VerticalAlignment.Top };
    }

    public IReadOnlyList<DesignParameter> Parameters => _parameters;

    public void ShowParameters(IReadOnlyList<DesignParameter>? parameters)
    {
        // A null argument becomes an empty list, so the control clears and Parameters never
        // returns null.
        _parameters = parameters ?? Array.Empty<DesignParameter>();
        _groups.Children.Clear();
        var order = new[] { "Basic Properties", "Fields", "Identity", "Pins", "Pads" };
        // A known group sorts by its index in order, and an unknown group sorts by order.Length,
        // which places it after all known ones. For example, "Pads" gets 4 and a group named
        // "Custom" gets 5. OrderBy is stable, so unknown groups keep the order in which they first
        // appear.
        foreach (var group in _parameters.GroupBy(parameter => parameter.Group).OrderBy(group => Array.IndexOf(order, group.Key) >= 0 ? Array.IndexOf(order, group.Key) : order.Length))
        {
            var rows = new StackPanel();
            foreach (var row in group)
            {
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), MinHeight = 26 };
                // The Library parameter is shown under the label "Library Link"; all other names
                // are shown unchanged.
                var label = row.Name == "Library" ? "Library Link" : row.Name;
                grid.Children.Add(new Border { BorderBrush = new SolidColorBrush(Color.FromArgb(65, 128, 128, 128), 1), BorderThickness = new Thickness(0, 0, 1, 0), Child = new SelectableTextBlock { Text = label, FontSize = 12, Margin = new Thickness(6, 4), TextWrapping = Avalonia.Media.TextWrapping.Wrap } });
                // Only Basic Properties values that bool.TryParse accepts, such as "True" or
                // "false", become disabled check boxes. Every other value stays selectable text.
                if (row.Group == "Basic Properties" && bool.TryParse(row.Value, out var isChecked))
                {
                    var checkBox = new CheckBox { IsChecked = isChecked, IsEnabled = false, MinHeight = 24, Height = 24, Padding = new Thickness(0), Margin = new Thickness(6, 0) };
                    // The automation name joins the label and the raw value, so a screen reader
                    // announces both, even for a check box.
                    Avalonia.Automation.AutomationProperties.SetName(checkBox, $"{label}: {row.Value}");
                    checkBox.SetValue(ToolTip.TipProperty, row.Value);
                    Grid.SetColumn(checkBox, 1);
                    grid.Children.Add(checkBox);
                }
                else
                {
                    var value = new SelectableTextBlock { Text = row.Value, FontSize = 12, Margin = new Thickness(6, 4), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
                    Avalonia.Automation.AutomationProperties.SetName(value, $"{label}: {row.Value}");
                    value.SetValue(ToolTip.TipProperty, row.Value);
                    Grid.SetColumn(value, 1);
                    grid.Children.Add(value);
                }
                rows.Children.Add(new Border { BorderBrush = new SolidColorBrush(Color.FromArgb(65, 128, 128, 128), 1), BorderThickness = new Thickness(0, 0, 0, 1), Child = grid });
            }
            var expander = new Expander
            {
                Header = group.Key,
                Content = rows,
                IsExpanded = _expanded.GetValueOrDefault(group.Key, true),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(Color.FromArgb(24, 128, 128, 128), 1),
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                FontSize = 12
            };
            // Each lambda captures its own group and expander. It writes the user's toggle back
            // under the group name, so the next ShowParameters reopens the section in the same
            // state.
            expander.PropertyChanged += (_, change) => { if (change.Property == Expander.IsExpandedProperty) _expanded[group.Key] = expander.IsExpanded; };
            _groups.Children.Add(expander);
        }
    }
}
