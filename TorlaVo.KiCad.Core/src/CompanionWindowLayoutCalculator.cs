/*
 * Computes pixel rectangles for placing an editor window beside the Companion window within one
 * monitor's work area, and keeps no state between calls. Calculate divides the whole work area
 * between the two windows. CalculateAlongside fits the editor into the free strip on one side of a
 * Companion window that is already placed. CalculateFollow recomputes the editor after Companion
 * changes, keeping the editor's outer edge fixed. ScaleDip converts 96-DPI sizes to pixels. Input
 * that is invalid or cannot fit throws PluginException instead of returning an adjusted result.
 */
namespace TorlaVo.KiCad.Core;

/// <summary>Pure geometry for an editor placed in the largest viable share of a Companion monitor.</summary>
public static class CompanionWindowLayoutCalculator
{
    /// <summary>Targets 40 percent of the monitor for Companion, constrained by both windows' size limits.</summary>
    public static CompanionWindowLayout Calculate(
        WindowPixelRect workArea,
        WindowSizeLimits companion,
        WindowSizeLimits editor,
        CompanionWindowSide side)
    {
        if (!Enum.IsDefined(side) ||
            workArea.Width <= 0 || workArea.Height <= 0 ||
            companion.MinimumWidth <= 0 || companion.MinimumHeight <= 0 ||
            editor.MinimumWidth <= 0 || editor.MinimumHeight <= 0 ||
            companion.MaximumWidth < companion.MinimumWidth ||
            companion.MaximumHeight < companion.MinimumHeight ||
            editor.MaximumWidth < editor.MinimumWidth ||
            editor.MaximumHeight < editor.MinimumHeight)
        {
            throw new PluginException("The selected windows do not have valid sizing constraints.");
        }

        _ = workArea.Right;
        _ = workArea.Bottom;

        // lowerSplit and upperSplit bound Companion's width. It must be at least its own minimum
        // and wide enough that the editor stays within its maximum. It must be at most its own
        // maximum and still leave the editor its minimum. The math is done in long so the
        // subtractions cannot overflow. Example: width 1920, Companion 400–1000, editor 600–1800
        // gives lower max(400,120)=400 and upper min(1000,1320)=1000.
        long lowerSplit = Math.Max(companion.MinimumWidth, (long)workArea.Width - editor.MaximumWidth);
        long upperSplit = Math.Min(companion.MaximumWidth, (long)workArea.Width - editor.MinimumWidth);
        int sharedHeight = Math.Min(workArea.Height, Math.Min(
            companion.MaximumHeight,
            editor.MaximumHeight));

        // An empty split range or a shared height below either minimum means no arrangement
        // exists.
        if (lowerSplit > upperSplit ||
            sharedHeight < Math.Max(companion.MinimumHeight, editor.MinimumHeight))
        {
            throw new PluginException("This monitor's work area is too small for both windows at their minimum sizes. Choose a larger monitor or reduce display scaling.");
        }

        // The 40 percent target is clamped into the split range. In the example, 1920*0.40=768
        // lies within 400–1000, so Companion gets 768 and the editor gets 1152.
        int companionWidth = (int)Math.Clamp(
            (long)Math.Round(workArea.Width * 0.40),
            lowerSplit,
            upperSplit);
        int editorWidth = workArea.Width - companionWidth;

        // Left places Companion at the work area's left edge and the editor directly after it;
        // Right mirrors this. Both windows share the top edge and the height.
        return side == CompanionWindowSide.Left
            ? new CompanionWindowLayout(
                new WindowPixelRect(workArea.X, workArea.Y, companionWidth, sharedHeight),
                new WindowPixelRect(
                    checked(workArea.X + companionWidth), workArea.Y,
                    editorWidth, sharedHeight))
            : new CompanionWindowLayout(
                new WindowPixelRect(
                    checked(workArea.X + editorWidth), workArea.Y,
                    companionWidth, sharedHeight),
                new WindowPixelRect(workArea.X, workArea.Y, editorWidth, sharedHeight));
    }

    public static int ScaleDip(int value, int dpi)
    {
        // DPI values outside 48–768 and non-positive sizes are rejected instead of scaled.
        if (value <= 0 || dpi is < 48 or > 768)
            throw new PluginException("The monitor's display scale is unavailable.");

        // 96 DPI means 100 percent and the result is rounded up. For example, 300 at 144 DPI gives
        // 450, and 301 at 120 DPI gives 376.25, which becomes 377.
        return checked((int)Math.Ceiling(
            value * (double)dpi / 96d));
    }

    /// <summary>Geometry for an editor that must remain beside its current visible-frame separator.</summary>
    public static WindowPixelRect CalculateFollow(
        WindowPixelRect workArea,
        WindowPixelRect companion,
        WindowPixelRect previousEditor,
        WindowSizeLimits editor,
        CompanionWindowSide side)
    {
        if (!Enum.IsDefined(side) || companion.Width <= 0 || companion.Height <= 0 ||
            companion.X < workArea.X || companion.Y < workArea.Y ||
            companion.Right > workArea.Right || companion.Bottom > workArea.Bottom)
        {
            throw new PluginException("Linked resizing stopped because Companion left the original monitor work area.");
        }

        // The outer edge is the editor side facing away from Companion. It must still sit on the
        // work area boundary; otherwise the editor was moved independently and following stops.
        int outerEdge = side == CompanionWindowSide.Left
            ? previousEditor.Right
            : previousEditor.X;
        if (outerEdge != (side == CompanionWindowSide.Left
            ? workArea.Right
            : workArea.X))
            throw new PluginException("Linked resizing stopped because the editor's outside edge changed.");

        // The editor spans from Companion's facing edge to the fixed outer edge and copies
        // Companion's top and height. Example: work area right 1920 and Companion right 900 give
        // editor X 900, width 1020.
        WindowPixelRect updated = side == CompanionWindowSide.Left
            ? new WindowPixelRect(
                companion.Right, companion.Y, checked(outerEdge - companion.Right),
                companion.Height)
            : new WindowPixelRect(
                outerEdge, companion.Y, checked(companion.X - outerEdge), companion.Height);

        // A result outside the editor's limits throws instead of being clamped.
        if (updated.Width < editor.MinimumWidth ||
            updated.Height < editor.MinimumHeight ||
            updated.Width > editor.MaximumWidth ||
            updated.Height > editor.MaximumHeight)
        {
            throw new PluginException("Linked resizing stopped because the editor would exceed its window size limits.");
        }

        return updated;
    }

    /// <summary>
    /// Puts an editor in Companion's larger visible open monitor area, preferring the right on equal space.
    /// </summary>
    public static (CompanionWindowSide Side, WindowPixelRect EditorRect) CalculateAlongside(
        WindowPixelRect workArea,
        WindowPixelRect companion,
        WindowSizeLimits editor,
        CompanionWindowSide? preferredSide = null)
    {
        if (preferredSide is { } requestedSide && !Enum.IsDefined(requestedSide))
            throw new PluginException("Choose a valid arrangement side.");

        if (companion.Width <= 0 || companion.Height <= 0 ||
            companion.X < workArea.X || companion.Y < workArea.Y ||
            companion.Right > workArea.Right || companion.Bottom > workArea.Bottom)
        {
            throw new PluginException(
                "Move Companion inside a single monitor's work area before selecting an editor to align.");
        }

        // These are the free widths on each side of Companion; heightFits applies to both because
        // the editor copies Companion's height.
        int rightSpace = checked(workArea.Right - companion.Right);
        int leftSpace = checked(companion.X - workArea.X);
        bool heightFits = companion.Height >= editor.MinimumHeight &&
                          companion.Height <= editor.MaximumHeight;
        bool rightFits = heightFits &&
                         rightSpace >= editor.MinimumWidth &&
                         rightSpace <= editor.MaximumWidth;
        bool leftFits = heightFits &&
                        leftSpace >= editor.MinimumWidth &&
                        leftSpace <= editor.MaximumWidth;

        // With no preference, Left (Companion left, editor right) is chosen when the right strip
        // fits and either the left does not or the right is at least as wide, so ties go to the
        // right. A preferred side skips this choice but must still fit.
        CompanionWindowSide side = preferredSide ??
            (rightFits && (!leftFits || rightSpace >= leftSpace)
                ? CompanionWindowSide.Left
                : CompanionWindowSide.Right);
        bool viable = side == CompanionWindowSide.Left ? rightFits : leftFits;
        if (!viable)
        {
            throw new PluginException(
                "There is not enough room beside Companion on this side. Resize or move Companion, or use a Dock button to size both windows.");
        }

        // The editor fills the entire free strip on the chosen side, aligned with Companion's top
        // and height.
        WindowPixelRect rect = side == CompanionWindowSide.Left
            ? new WindowPixelRect(companion.Right, companion.Y, rightSpace, companion.Height)
            : new WindowPixelRect(workArea.X, companion.Y, leftSpace, companion.Height);
        return (side, rect);
    }
}
