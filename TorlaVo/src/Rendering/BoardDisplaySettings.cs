using System;

namespace TorlaVo.Rendering;

/// <summary>
/// Global toggles for the board render. Mutating a setting raises
/// <see cref="DisplayChanged"/>.
/// </summary>
internal static class BoardDisplaySettings
{
    private static BoardDrawingMode _drawingMode;
    private static bool _isBoardFlipped;

    /// <summary>Raised after any display setting changes.</summary>
    public static event Action? DisplayChanged;

    /// <summary>How the board is drawn.</summary>
    public static BoardDrawingMode DrawingMode
    {
        get => _drawingMode;
        set
        {
            // Assigning the current value returns early, so listeners hear only real changes and
            // no needless redraw happens.
            if (_drawingMode == value) return;
            // Stored before raising the event so handlers reading the property see the new value.
            _drawingMode = value;
            DisplayChanged?.Invoke();
        }
    }

    /// <summary>
    /// When true, the board is shown flipped to its back side.
    /// </summary>
    public static bool IsBoardFlipped
    {
        get => _isBoardFlipped;
        set
        {
            if (_isBoardFlipped == value) return;
            _isBoardFlipped = value;
            DisplayChanged?.Invoke();
        }
    }
}
