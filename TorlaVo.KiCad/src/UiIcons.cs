/*
 * Builds icon-and-label buttons and connection status rows for an Avalonia UI, and registers the
 * styles that give them their look. Each icon is a stroked Path drawn from a path string chosen by
 * icon value. CreateButton and QuietButton tag buttons with style classes such as
 * companion-action, companion-primary and companion-quiet. Those classes only change appearance
 * after Install has added the matching styles to a Styles collection. When no icon is given,
 * ForLabel picks one from the label's leading words. A button's icon stroke and text are bound to
 * its Foreground, so hover, pressed and primary styles recolor both together.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace TorlaVo.KiCad;

/// <summary>
/// Each value is drawn by GeometryFor; ChevronRight has no arm of its own there and gets the
/// switch's default right-pointing chevron.
/// </summary>
public enum UiIcon
{
    Plus, Refresh, Folder, Board, Schematic, Search, Send, Stop, Resume, Analyze,
    Simulate, Fit, Float, Flip, Edit, Compare, Check, Clear, Copy, Link, Unlink, Globe,
    Settings, Server, Key, Download, Upload, ChevronRight, Task, Layers, Info,
    Cancel, DockLeft, DockRight, RestoreWindow, ChevronLeft
}

public static class UiIcons
{
    /// <summary>
    /// Ink is the default stroke and foreground, Accent fills primary buttons and outlines focused
    /// quiet ones, and Connected and Muted color ConnectionStatus.
    /// </summary>
    private static readonly IBrush Ink = Brush.Parse("#354044");
    private static readonly IBrush Accent = Brush.Parse("#14786D");
    private static readonly IBrush Connected = Brush.Parse("#16734D");
    private static readonly IBrush Muted = Brush.Parse("#66716F");

    /// <summary>
    /// Standard action button with an 18-unit icon; primary styling is also switched on by
    /// CreateButton for any label starting with "Send".
    /// </summary>
    public static Button Button(string label, UiIcon? icon = null, bool iconOnly = false, bool primary = false) =>
        CreateButton(label, icon, iconOnly, primary, iconSize: 18);

    /// <summary>
    /// Quiet buttons use a 14-unit icon and add companion-quiet on top of companion-action, so
    /// action styles still apply unless a quiet style overrides them.
    /// </summary>
    public static Button QuietButton(string label, UiIcon icon, bool iconOnly = true)
    {
        var button = CreateButton(label, icon, iconOnly, false, iconSize: 14);
        button.Classes.Add("companion-quiet");
        if (iconOnly)
        {
            // Setting minimum, maximum and exact size to 28 pins the square, overriding the
            // 34-unit minimums that CreateButton sets.
            button.MinWidth = button.MaxWidth = button.Width = 28;
            button.MinHeight = button.MaxHeight = button.Height = 28;
        }
        else
        {
            button.Padding = new Thickness(9, 6);
        }
        return button;
    }

    private static Button CreateButton(string label, UiIcon? icon, bool iconOnly, bool primary, double iconSize)
    {
        var button = new Button { MinWidth = 34, MinHeight = 34,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        button.Classes.Add("companion-action");
        // The label test ignores case, so "send message" becomes primary even when primary is
        // false.
        if (primary || label.StartsWith("Send", StringComparison.OrdinalIgnoreCase)) button.Classes.Add("companion-primary");
        if (iconOnly) button.Classes.Add("companion-icon-only");
        // Strips leading full-width plus, ASCII plus and space characters, so "＋ New task" becomes
        // "New task" for the accessible name, tooltip, visible text and icon lookup.
        var text = label.TrimStart('＋', '+', ' ');
        AutomationProperties.SetName(button, text);
        ToolTip.SetTip(button, text);
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        panel.VerticalAlignment = VerticalAlignment.Center;
        // The cast holds because Icon always builds a Path; with no icon given, the icon is chosen
        // from the stripped text.
        var path = (Avalonia.Controls.Shapes.Path)Icon(icon ?? ForLabel(text), size: iconSize);
        // Binding the stroke to the button's Foreground makes the icon follow style changes such
        // as white text on primary buttons; otherwise it keeps Icon's default Ink.
        path[!Shape.StrokeProperty] = new Binding("Foreground") { Source = button, Mode = BindingMode.OneWay };
        panel.Children.Add(path);
        if (!iconOnly)
        {
            var textBlock = new TextBlock { Text = text };
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            // The text gets the same one-way Foreground binding as the icon, so both change color
            // together.
            textBlock[!TextBlock.ForegroundProperty] = new Binding("Foreground") { Source = button, Mode = BindingMode.OneWay };
            panel.Children.Add(textBlock);
        }
        button.Content = panel;
        return button;
    }

    /// <summary>
    /// Parses the path string on each call; Uniform stretch scales the shape to fit a size by size
    /// box, Fill is null so only the outline shows, and hit testing is off so clicks land on the
    /// containing control.
    /// </summary>
    public static Control Icon(UiIcon icon, IBrush? brush = null, double size = 18) => new Avalonia.Controls.Shapes.Path
    {
        Data = Geometry.Parse(GeometryFor(icon)), Stroke = brush ?? Ink, StrokeThickness = 1.65,
        StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round, Fill = null,
        Stretch = Avalonia.Media.Stretch.Uniform, Width = size, Height = size,
        VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false
    };

    /// <summary>
    /// Connected shows a check in the Connected color; otherwise an unlink icon in Muted. The text
    /// wraps, and the panel takes the label as its automation name.
    /// </summary>
    public static Control ConnectionStatus(bool connected, string label)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        panel.Children.Add(Icon(connected ? UiIcon.Check : UiIcon.Unlink, connected ? Connected : Muted));
        panel.Children.Add(new TextBlock { Text = label, Foreground = connected ? Connected : Muted,
            FontWeight = FontWeight.Medium, VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap });
        AutomationProperties.SetName(panel, label);
        return panel;
    }

    /// <summary>
    /// Styles are added in order, and in Avalonia a later matching style wins on the same property,
    /// so primary overrides action and the state styles come after the base styles they change.
    /// </summary>
    public static void Install(Styles styles)
    {
        styles.Add(new Style(x => x.OfType<Button>().Class("companion-action"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, Ink),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(9, 6)),
                new Setter(TemplatedControl.FontSizeProperty, 12d)
            }
        });
        styles.Add(new Style(x => x.OfType<Button>().Class("companion-primary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Accent),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White)
            }
        });
        // A primary button also carries companion-action, so its hover and pressed styles are
        // added after the action ones and keep white text over the darker accent shades.
        AddState(styles, "companion-action", ":pointerover", "#E9EEEB", Ink);
        AddState(styles, "companion-action", ":pressed", "#DDE6E0", Ink);
        AddState(styles, "companion-primary", ":pointerover", "#116A61", Brushes.White);
        AddState(styles, "companion-primary", ":pressed", "#0D5B53", Brushes.White);
        styles.Add(new Style(x => x.OfType<Button>().Class("companion-quiet"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, Muted),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6))
            }
        });
        // A quiet button that also has the "current" class gets a tinted background and Ink text
        // instead of the Muted foreground.
        styles.Add(new Style(x => x.OfType<Button>().Class("companion-quiet").Class("current"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#E4EBE7")),
                new Setter(TemplatedControl.ForegroundProperty, Ink)
            }
        });
        // Pressed is added after pointer-over, so a pressed quiet button shows the pressed shade
        // while the pointer is still over it.
        AddState(styles, "companion-quiet", ":focus-visible", "#EDF1F0", Ink);
        AddState(styles, "companion-quiet", ":pointerover", "#EDF1F0", Ink);
        AddState(styles, "companion-quiet", ":pressed", "#DFE7E3", Ink);
        // The focus-visible state style above sets the presenter border to transparent; this style
        // comes later, so focused quiet buttons get an Accent outline instead.
        styles.Add(new Style(x => x.OfType<Button>().Class("companion-quiet").Class(":focus-visible")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BorderBrushProperty, Accent)
            }
        });
        // Quiet buttons also carry companion-action, so disabled quiet buttons are dimmed to 0.45
        // opacity too.
        styles.Add(new Style(x => x.OfType<Button>().Class("companion-action").Class(":disabled"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.45) }
        });
    }

    /// <summary>
    /// Adds two styles for one class and state: the foreground on the Button, and the background on
    /// the template's PART_ContentPresenter, which is where the template draws the fill. Clearing
    /// the presenter border keeps the state from adding an outline.
    /// </summary>
    private static void AddState(Styles styles, string className, string state, string background, IBrush foreground)
    {
        styles.Add(new Style(x => x.OfType<Button>().Class(className).Class(state))
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, foreground) }
        });
        styles.Add(new Style(x => x.OfType<Button>().Class(className).Class(state).Template()
            .OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brush.Parse(background)),
                new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent)
            }
        });
    }

    /// <summary>
    /// Rules are checked in order and the first match wins. For example, "Add web source" starts
    /// with "add" and returns Plus before the web check is reached, and "Connect MCP server"
    /// returns Link before the mcp check. Labels that match no rule get ChevronRight.
    /// </summary>
    public static UiIcon ForLabel(string label)
    {
        // Strips the same leading characters as CreateButton and lowercases with invariant
        // culture, so matching does not depend on case or locale.
        var value = label.TrimStart('＋', '+', ' ').ToLowerInvariant();
        if (value.StartsWith("send")) return UiIcon.Send;
        if (value.StartsWith("stop")) return UiIcon.Stop;
        if (value.Contains("resume")) return UiIcon.Resume;
        if (value.StartsWith("refresh")) return UiIcon.Refresh;
        if (value.StartsWith("new") || value.StartsWith("create") || value.StartsWith("add")) return UiIcon.Plus;
        if (value.StartsWith("disconnect") || value.StartsWith("sign out") || value.Contains("revoke")) return UiIcon.Unlink;
        if (value.StartsWith("sign in") || value.StartsWith("connect")) return UiIcon.Link;
        if (value.StartsWith("fit")) return UiIcon.Fit;
        if (value.StartsWith("float")) return UiIcon.Float;
        if (value.StartsWith("flip")) return UiIcon.Flip;
        if (value.StartsWith("prepare")) return UiIcon.Edit;
        if (value.StartsWith("compare")) return UiIcon.Compare;
        if (value.StartsWith("apply") || value.StartsWith("save")) return UiIcon.Check;
        if (value.StartsWith("clear") || value.StartsWith("remove")) return UiIcon.Clear;
        if (value.StartsWith("copy")) return UiIcon.Copy;
        if (value.StartsWith("search")) return UiIcon.Search;
        if (value.StartsWith("dqa") || value.StartsWith("analy")) return UiIcon.Analyze;
        if (value.StartsWith("simulat")) return UiIcon.Simulate;
        if (value.Contains("web") || value.Contains("browser")) return UiIcon.Globe;
        if (value.Contains("mcp")) return UiIcon.Server;
        if (value.Contains("kicad")) return UiIcon.Board;
        if (value.StartsWith("load") || value.StartsWith("choose") || value.StartsWith("browse")) return UiIcon.Folder;
        if (value.StartsWith("publish")) return UiIcon.Upload;
        if (value.StartsWith("cancel")) return UiIcon.Cancel;
        if (value.Contains("setting")) return UiIcon.Settings;
        return UiIcon.ChevronRight;
    }

    /// <summary>
    /// Path strings are parsed by Geometry.Parse, using M for move, H and V for lines, L for
    /// line-to, A for arcs, C for curves and Z to close. Values without an arm of their own fall to
    /// the default chevron.
    /// </summary>
    private static string GeometryFor(UiIcon icon) => icon switch
    {
        UiIcon.Plus => "M12 5 V19 M5 12 H19",
        UiIcon.Refresh => "M20 8 A8 8 0 1 0 20 16 M20 3 V8 H15",
        UiIcon.Folder => "M3 19 V5 H9 L11 8 H21 V19 Z",
        UiIcon.Board => "M5 4 H19 V20 H5 Z M8 8 H12 V12 H16 M8 16 H12 M2 8 H5 M2 16 H5 M19 8 H22 M19 16 H22",
        UiIcon.Schematic => "M2 12 H7 M7 8 H17 V16 H7 Z M17 12 H22 M12 2 V8 M12 16 V22",
        UiIcon.Search => "M10.5 3 A7.5 7.5 0 1 0 10.5 18 A7.5 7.5 0 1 0 10.5 3 M16 16 L21 21",
        UiIcon.Send => "M12 20 V4 M5 11 L12 4 L19 11",
        UiIcon.Stop => "M6 6 H18 V18 H6 Z",
        UiIcon.Resume => "M8 4 L20 12 L8 20 Z M3 4 V20",
        UiIcon.Analyze => "M5 20 V14 M12 20 V8 M19 20 V4 M3 4 H8 M3 8 H6",
        UiIcon.Simulate => "M2 12 H6 L9 4 L14 20 L17 12 H22",
        UiIcon.Fit => "M9 3 H3 V9 M15 3 H21 V9 M3 15 V21 H9 M15 21 H21 V15",
        UiIcon.Float => "M9 3 H21 V15 H9 Z M5 7 H3 V21 H17 V19 M13 11 L18 6 M14 6 H18 V10",
        UiIcon.Flip => "M12 2 V22 M8 5 L3 19 H8 Z M16 5 L21 19 H16 Z",
        UiIcon.Edit => "M4 16 L16 4 L20 8 L8 20 H4 Z M13 7 L17 11",
        UiIcon.Compare => "M4 4 H10 V20 H4 Z M14 4 H20 V20 H14 Z M7 8 V16 M17 8 V16",
        UiIcon.Check => "M21 11 A9 9 0 1 1 17 4 M8 11 L11 14 L21 4",
        UiIcon.Clear => "M4 7 H20 M9 7 V4 H15 V7 M6 7 L7 21 H17 L18 7 M10 11 V17 M14 11 V17",
        UiIcon.Copy => "M8 8 H21 V21 H8 Z M16 4 V3 H3 V16 H4",
        UiIcon.Link => "M10 7 L13 4 A5 5 0 0 1 20 11 L17 14 M14 17 L11 20 A5 5 0 0 1 4 13 L7 10 M8 16 L16 8",
        UiIcon.Unlink => "M10 7 L13 4 A5 5 0 0 1 20 11 L17 14 M14 17 L11 20 A5 5 0 0 1 4 13 L7 10 M3 3 L21 21",
        UiIcon.Globe => "M12 3 A9 9 0 1 0 12 21 A9 9 0 1 0 12 3 M3 12 H21 M12 3 C6 8 6 16 12 21 C18 16 18 8 12 3",
        UiIcon.Settings => "M4 6 H20 M4 12 H20 M4 18 H20 M8 3 V9 M16 9 V15 M10 15 V21",
        UiIcon.Server => "M4 3 H20 V9 H4 Z M4 15 H20 V21 H4 Z M8 6 H9 M8 18 H9 M12 9 V15",
        UiIcon.Key => "M8 3 A5 5 0 1 0 8 13 A5 5 0 1 0 8 3 M12 12 L21 21 M17 17 L20 14 M14 14 L17 11",
        UiIcon.Download => "M12 3 V16 M7 11 L12 16 L17 11 M3 16 V21 H21 V16",
        UiIcon.Upload => "M12 16 V3 M7 8 L12 3 L17 8 M3 16 V21 H21 V16",
        UiIcon.Task => "M8 4 H20 V20 H4 V8 M3 4 L5 6 L9 2 M8 11 H16 M8 16 H16",
        UiIcon.Layers => "M3 8 L12 3 L21 8 L12 13 Z M3 12 L12 17 L21 12 M3 16 L12 21 L21 16",
        UiIcon.Info => "M12 3 A9 9 0 1 0 12 21 A9 9 0 1 0 12 3 M12 11 V17 M12 7 V7.5",
        UiIcon.Cancel => "M5 5 L19 19 M19 5 L5 19",
        UiIcon.DockLeft => "M3 4 H21 V20 H3 Z M9 4 V20 M6 9 V15",
        UiIcon.DockRight => "M3 4 H21 V20 H3 Z M15 4 V20 M18 9 V15",
        UiIcon.RestoreWindow => "M8 3 H21 V16 H17 M3 8 H16 V21 H3 Z",
        UiIcon.ChevronLeft => "M15 5 L8 12 L15 19",
        _ => "M9 5 L16 12 L9 19"
    };
}
