/*
 * Draws one view of a verified library presentation inside a fixed-height Avalonia control. Show
 * checks that the view belongs to the document, stores both and requests a redraw. Render fills
 * the background and builds a Projection that fits the view's bounds into the control. It then
 * draws the view's primitives and, depending on the view's unit, either the document's pads or the
 * pins visible in that unit. Nothing is drawn beyond the frame until Show has supplied both a
 * document and a view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

public sealed class LibraryCadPreview : Control
{
    private LibraryCadPresentationDocument? _document;
    private LibraryCadView? _view;

    public LibraryCadView? View => _view;
    /// <summary>
    /// Keeps pins whose unit and body style are 0 (shared) or equal the view's. The list is empty
    /// when no view is shown or the view's Unit is 0.
    /// </summary>
    public IReadOnlyList<LibraryCadPin> VisiblePins => _document != null && _view != null && _view.Unit != 0
        ? [.. _document.Pins.Where(pin => (pin.Unit == 0 || pin.Unit == _view.Unit) && (pin.BodyStyle == 0 || pin.BodyStyle == _view.BodyStyle))]
        : [];

    public LibraryCadPreview()
    {
        Height = 270;
        MinWidth = 160;
        ClipToBounds = true;
    }

    public void Show(LibraryCadPresentationDocument document, LibraryCadView view)
    {
        // A null document skips every check, so Render then returns after the frame. A non-null
        // document must pass the contract and must offer the view among its symbol views or as its
        // footprint view.
        if (document != null && (!LibraryCadPresentationContract.IsValid(document) || view == null || (!document.SymbolViews.Contains(view) && document.FootprintView != view)))
        {
            throw new ArgumentException("Select a view from the verified presentation.");
        }
        _document = document;
        _view = view;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        context.DrawRectangle(Brushes.White, new Pen(Brushes.LightGray), new Rect(Bounds.Size));
        // Projection leaves a 16 px margin on each side, so very small bounds would give a tiny or
        // negative scale.
        if (_document == null || _view == null || Bounds.Width < 40 || Bounds.Height < 40)
        {
            return;
        }
        var projection = new Projection(_view, Bounds.Size);
        foreach (var primitive in _view.Primitives)
        {
            Draw(context, primitive, projection);
        }
        // With Unit 0 the document's pads are drawn; any other unit draws the pins filtered by
        // VisiblePins.
        if (_view.Unit == 0)
        {
            foreach (var pad in _document.Pads)
            {
                var center = projection.Map(pad.Position);
                var width = (double)pad.Width * projection.Scale;
                var height = (double)pad.Height * projection.Scale;
                var rect = new Rect(center.X - width / 2, center.Y - height / 2, width, height);
                // The rotation turns around the pad centre, and the pad number is drawn inside the
                // same scope, so the label turns with its pad until the transform is disposed at
                // the end of the iteration.
                using var transform = context.PushTransform(Rotation(center, (double)pad.Rotation));
                var pen = new Pen(Brushes.DarkGoldenrod);
                if (pad.Shape == "circle") context.DrawEllipse(Brushes.LightGoldenrodYellow, pen, rect);
                else if (pad.Shape is "oval" or "roundrect") context.DrawRectangle(Brushes.LightGoldenrodYellow, pen, rect, Math.Min(width, height) * (pad.Shape == "oval" ? .5 : .2), Math.Min(width, height) * (pad.Shape == "oval" ? .5 : .2));
                else context.DrawRectangle(Brushes.LightGoldenrodYellow, pen, rect);
                Text(context, pad.Number, center, 12, Brushes.Black);
            }
        }
        else
        {
            foreach (var pin in VisiblePins)
            {
                var anchor = projection.Map(pin.Position);
                // The pin runs from its position along its rotation in library units before
                // mapping. Rotation 90 and length 2.54 from (0,0) ends at (0,2.54), which a symbol
                // projection draws upward. The number is drawn 8 px above the midpoint and the
                // name 10 px below the end.
                var angle = (double)pin.Rotation * Math.PI / 180;
                var end = projection.Map(new LibraryCadPoint(
                    pin.Position.X + pin.Length * (decimal)Math.Cos(angle),
                    pin.Position.Y + pin.Length * (decimal)Math.Sin(angle)));
                var pen = new Pen(pin.Hidden ? Brushes.Gray : Brushes.DarkRed, 1.5);
                context.DrawLine(pen, anchor, end);
                Text(context, pin.Number, new Point((anchor.X + end.X) / 2, (anchor.Y + end.Y) / 2 - 8), 11, Brushes.DarkRed);
                Text(context, pin.Name, new Point(end.X, end.Y + 10), 11, Brushes.Black);
            }
        }
    }

    private static void Draw(DrawingContext context, LibraryCadPrimitive primitive, Projection projection)
    {
        var points = primitive.Points.Select(projection.Map).ToArray();
        // The stroke scales with the view, with a 0.5 px floor. Fill "none" gives no brush,
        // "background" gives white, and any other value gives light gray.
        var pen = new Pen(projection.Symbol ? Brushes.DarkRed : Brushes.Teal, Math.Max(.5, (double)primitive.StrokeWidth * projection.Scale));
        var brush = primitive.Fill == "none" ? null : primitive.Fill == "background" ? Brushes.White : Brushes.LightGray;
        switch (primitive.Kind)
        {
            case "line": context.DrawLine(pen, points[0], points[1]); break;
            // Min and Abs let the two corner points come in either order.
            case "rectangle": context.DrawRectangle(brush, pen, new Rect(Math.Min(points[0].X, points[1].X), Math.Min(points[0].Y, points[1].Y), Math.Abs(points[1].X - points[0].X), Math.Abs(points[1].Y - points[0].Y))); break;
            case "circle":
                // Circles rotate by the negated angle in symbol views and by the plain angle
                // otherwise; text below uses the opposite signs.
                using (context.PushTransform(Rotation(points[0], projection.Symbol ? -(double)primitive.Rotation : (double)primitive.Rotation)))
                    context.DrawEllipse(brush, pen, points[0], (double)primitive.RadiusX * projection.Scale, (double)primitive.RadiusY * projection.Scale);
                break;
            case "text":
                using (context.PushTransform(Rotation(points[0], projection.Symbol ? (double)primitive.Rotation : -(double)primitive.Rotation)))
                    Text(context, primitive.Text ?? "", points[0], Math.Clamp((double)primitive.RadiusY * projection.Scale, 1, 200), Brushes.Black);
                break;
            case "arc": DrawArc(context, points, pen); break;
            // Any other kind is a path through all points. It is filled only when a brush exists
            // and is closed only for "polygon".
            default:
                var geometry = new StreamGeometry();
                using (var geometryContext = geometry.Open())
                {
                    geometryContext.BeginFigure(points[0], brush != null);
                    foreach (var point in points.Skip(1)) geometryContext.LineTo(point);
                    geometryContext.EndFigure(primitive.Kind == "polygon");
                }
                context.DrawGeometry(brush, pen, geometry);
                break;
        }
    }

    /// <summary>
    /// Finds the circle through the three points from the circumcentre formula. A near-zero
    /// determinant means the points are collinear, so a straight line is drawn. For (1,0), (0,1),
    /// (-1,0) the determinant is 4 and the centre is (0,0).
    /// </summary>
    private static void DrawArc(DrawingContext context, Point[] points, IPen pen)
    {
        var first = points[0]; var middle = points[1]; var last = points[2];
        var determinant = 2 * (first.X * (middle.Y - last.Y) + middle.X * (last.Y - first.Y) + last.X * (first.Y - middle.Y));
        if (Math.Abs(determinant) < 1e-6) { context.DrawLine(pen, first, last); return; }
        var firstSquare = first.X * first.X + first.Y * first.Y;
        var middleSquare = middle.X * middle.X + middle.Y * middle.Y;
        var lastSquare = last.X * last.X + last.Y * last.Y;
        var center = new Point(
            (firstSquare * (middle.Y - last.Y) + middleSquare * (last.Y - first.Y) + lastSquare * (first.Y - middle.Y)) / determinant,
            (firstSquare * (last.X - middle.X) + middleSquare * (first.X - last.X) + lastSquare * (middle.X - first.X)) / determinant);
        var start = Math.Atan2(first.Y - center.Y, first.X - center.X);
        // The angles of the middle and end points are measured from the start in [0, 2π). If the
        // middle lies past the end, the sweep is made negative so the arc still passes through it.
        // For middle (0,-1) in the example above, through is 3π/2 > π, so end becomes -π.
        var through = Positive(Math.Atan2(middle.Y - center.Y, middle.X - center.X) - start);
        var end = Positive(Math.Atan2(last.Y - center.Y, last.X - center.X) - start);
        if (through > end) end -= Math.PI * 2;
        var radius = Math.Sqrt((first.X - center.X) * (first.X - center.X) + (first.Y - center.Y) * (first.Y - center.Y));
        var previous = first;
        // The arc is drawn as 64 line segments; end holds the signed sweep, not an absolute angle.
        for (var step = 1; step <= 64; step += 1)
        {
            var angle = start + end * step / 64;
            var point = new Point(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
            context.DrawLine(pen, previous, point);
            previous = point;
        }
    }

    /// <summary>
    /// Wraps differences in (-2π, 2π) into [0, 2π); -π/2 becomes 3π/2.
    /// </summary>
    private static double Positive(double angle) => (angle + Math.PI * 2) % (Math.PI * 2);

    /// <summary>
    /// Moves the centre to the origin, rotates, then moves it back. Avalonia applies the factors
    /// left to right.
    /// </summary>
    private static Matrix Rotation(Point center, double degrees) =>
        Matrix.CreateTranslation(-center.X, -center.Y) * Matrix.CreateRotation(degrees * Math.PI / 180) * Matrix.CreateTranslation(center.X, center.Y);

    private static void Text(DrawingContext context, string text, Point center, double size, IBrush brush)
    {
        var formatted = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(FontFamily.Default), size, brush);
        // Centres the measured text on the given point.
        context.DrawText(formatted, new Point(center.X - formatted.Width / 2, center.Y - formatted.Height / 2));
    }

    private sealed class Projection
    {
        private readonly LibraryCadBounds _bounds;
        private readonly double _offsetX;
        private readonly double _offsetY;
        public bool Symbol { get; }
        public double Scale { get; }

        public Projection(LibraryCadView view, Size size)
        {
            _bounds = view.Bounds;
            Symbol = view.Coordinates == "symbol-mm-y-up";
            var width = (double)(_bounds.MaxX - _bounds.MinX);
            var height = (double)(_bounds.MaxY - _bounds.MinY);
            // Uniform scale that fits the bounds minus a 32 px total margin, then centred. Bounds
            // 10×5 in a 200×270 control give scale min(16.8, 47.6) = 16.8 and offsets 16 and 93.
            Scale = Math.Min((size.Width - 32) / width, (size.Height - 32) / height);
            _offsetX = (size.Width - width * Scale) / 2;
            _offsetY = (size.Height - height * Scale) / 2;
        }

        /// <summary>
        /// Symbol coordinates have Y pointing up, so Y is measured down from MaxY. In the example,
        /// symbol point (10,5) maps to (184,93).
        /// </summary>
        public Point Map(LibraryCadPoint point) => new(_offsetX + (double)(point.X - _bounds.MinX) * Scale, _offsetY + (double)(Symbol ? _bounds.MaxY - point.Y : point.Y - _bounds.MinY) * Scale);
    }
}
