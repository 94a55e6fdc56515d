/*
 * Draws ruler strips: HorizontalRulerDrawable along the bottom edge of its area and
 * VerticalRulerDrawable along the right edge, each in inches or centimetres at a zoom factor. Draw
 * paints the background and styling, then picks the unit routine. Each routine steps one unit at a
 * time, drawing a numbered major tick and shorter subdivision ticks, and skips any tick past the
 * zoomed length. Size, unit and zoom are fixed at construction.
 */
using JalveDex.Views;

namespace JalveDex.CustomViews;

/// <summary>
/// Enhanced ruler drawable with unit support
/// </summary>
public class HorizontalRulerDrawable : IDrawable
{
    /// <summary>
    /// Width in unzoomed pixels; the zoom factor scales both tick spacing and the drawing limit.
    /// </summary>
    private readonly double _widthInPixels;
    private readonly RulerUnit _unit;
    private readonly double _zoomLevel;
    private const double DPI = 96.0;

    public HorizontalRulerDrawable(double widthInPixels, RulerUnit unit, double zoomLevel = 1.0)
    {
        _widthInPixels = widthInPixels;
        _unit = unit;
        _zoomLevel = zoomLevel;
    }

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        // Background
        canvas.FillColor = Color.FromArgb("#F5F5F5");
        canvas.FillRectangle(dirtyRect);

        // Ruler styling
        canvas.StrokeColor = Color.FromArgb("#666666");
        canvas.StrokeSize = 1;
        canvas.FontColor = Color.FromArgb("#333333");
        canvas.FontSize = 9;

        // Any unit other than Inches is drawn in centimetres.
        if (_unit == RulerUnit.Inches)
        {
            DrawInchRuler(canvas, dirtyRect);
        }
        else
        {
            DrawCentimeterRuler(canvas, dirtyRect);
        }
    }

    private void DrawInchRuler(ICanvas canvas, RectF dirtyRect)
    {
        // 1 inch = 96 pixels at 96 DPI
        var pixelsPerInch = DPI * _zoomLevel;
        // The number of inches comes from the unzoomed width, while positions use zoomed spacing
        // and are checked against the zoomed length. Both scale by the same factor.
        var totalWidth = _widthInPixels * _zoomLevel;
        var totalInches = _widthInPixels / DPI;

        // Example: 200 px wide at zoom 1.5 gives 144 px per inch, a 300 px limit and 2.08 inches,
        // so the loop runs inch 0 to 3. Inch 2 draws a tick at 288 labelled 2, but its half and
        // quarter marks at 360, 324 and 396 fall past 300. Inch 3 at 432 draws nothing.
        for (int inch = 0; inch <= Math.Ceiling(totalInches); inch++)
        {
            var x = (float)(inch * pixelsPerInch);

            // Major tick (inch)
            if (x <= totalWidth)
            {
                // Ticks rise from the bottom edge: 12 px for whole units, 8 for halves, 5 for
                // quarters.
                canvas.DrawLine(x, dirtyRect.Height, x, dirtyRect.Height - 12);

                // Inch label
                if (inch > 0)
                {
                    // The 12 px label box starts 6 px left of the tick, so the number is centred
                    // over it. Zero gets no label.
                    canvas.DrawString(inch.ToString(), x - 6, 2, 12, 10,
                        HorizontalAlignment.Center,
                        VerticalAlignment.Top);
                }
            }

            // Half inch
            if (inch < totalInches)
            {
                // Subdivisions are added only for inches that start before the end, and each is
                // checked again against the zoomed length.
                var halfInchX = (float)(x + pixelsPerInch / 2);
                if (halfInchX <= totalWidth)
                    canvas.DrawLine(halfInchX, dirtyRect.Height, halfInchX, dirtyRect.Height - 8);

                // Quarter inches
                var quarterX1 = (float)(x + pixelsPerInch / 4);
                if (quarterX1 <= totalWidth)
                    canvas.DrawLine(quarterX1, dirtyRect.Height, quarterX1, dirtyRect.Height - 5);

                var quarterX2 = (float)(x + 3 * pixelsPerInch / 4);
                if (quarterX2 <= totalWidth)
                    canvas.DrawLine(quarterX2, dirtyRect.Height, quarterX2, dirtyRect.Height - 5);
            }
        }
    }

    private void DrawCentimeterRuler(ICanvas canvas, RectF dirtyRect)
    {
        const double pixelsPerCm = 37.79527559055118; // 96 DPI / 2.54 cm per inch
        var pixelsPerCmScaled = pixelsPerCm * _zoomLevel;
        var totalWidth = _widthInPixels * _zoomLevel;
        var totalCms = _widthInPixels / pixelsPerCm;

        // Example: 100 px at zoom 1 gives 2.65 cm, so the loop runs cm 0 to 3. Cm 2 sits at about
        // 75.6 px with its half mark at 94.5, inside the limit. Cm 3 at 113.4 px is skipped
        // entirely.
        for (int cm = 0; cm <= Math.Ceiling(totalCms); cm++)
        {
            var x = (float)(cm * pixelsPerCmScaled);

            // Major tick (cm)
            if (x <= totalWidth)
            {
                canvas.DrawLine(x, dirtyRect.Height, x, dirtyRect.Height - 12);

                // Cm label
                if (cm > 0)
                {
                    canvas.DrawString(cm.ToString(), x - 6, 2, 12, 10,
                        HorizontalAlignment.Center,
                        VerticalAlignment.Top);
                }
            }

            // Half cm
            if (cm < totalCms)
            {
                // Centimetres get only a 6 px half mark, with no quarter ticks.
                var halfCmX = (float)(x + pixelsPerCmScaled / 2);
                if (halfCmX <= totalWidth)
                    canvas.DrawLine(halfCmX, dirtyRect.Height, halfCmX, dirtyRect.Height - 6);
            }
        }
    }
}

/// <summary>
/// Enhanced vertical ruler with unit support
/// </summary>
public class VerticalRulerDrawable : IDrawable
{
    /// <summary>
    /// Height in unzoomed pixels; this mirrors the horizontal ruler along the other axis.
    /// </summary>
    private readonly double _heightInPixels;
    private readonly RulerUnit _unit;
    private readonly double _zoomLevel;
    private const double DPI = 96.0;

    public VerticalRulerDrawable(double heightInPixels, RulerUnit unit, double zoomLevel = 1.0)
    {
        _heightInPixels = heightInPixels;
        _unit = unit;
        _zoomLevel = zoomLevel;
    }

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        // Background
        canvas.FillColor = Color.FromArgb("#F5F5F5");
        canvas.FillRectangle(dirtyRect);

        // Ruler styling
        canvas.StrokeColor = Color.FromArgb("#666666");
        canvas.StrokeSize = 1;
        canvas.FontColor = Color.FromArgb("#333333");
        canvas.FontSize = 9;

        if (_unit == RulerUnit.Inches)
        {
            DrawInchRuler(canvas, dirtyRect);
        }
        else
        {
            DrawCentimeterRuler(canvas, dirtyRect);
        }
    }

    private void DrawInchRuler(ICanvas canvas, RectF dirtyRect)
    {
        var pixelsPerInch = DPI * _zoomLevel;
        var totalHeight = _heightInPixels * _zoomLevel;
        var totalInches = _heightInPixels / DPI;

        for (int inch = 0; inch <= Math.Ceiling(totalInches); inch++)
        {
            var y = (float)(inch * pixelsPerInch);

            // Major tick (inch)
            if (y <= totalHeight)
            {
                // Ticks extend leftward from the right edge of the strip.
                canvas.DrawLine(dirtyRect.Width, y, dirtyRect.Width - 12, y);

                // Inch label (rotated)
                if (inch > 0)
                {
                    // The number is drawn at an origin moved 10 px from the left and 4 px below
                    // the tick, then turned a quarter turn to run along the ruler. Saving and
                    // restoring state keeps the translation and rotation from affecting later
                    // ticks.
                    canvas.SaveState();
                    canvas.Translate(10, y + 4);
                    canvas.Rotate(-90);
                    canvas.DrawString(inch.ToString(), 0, 0, 12, 10,
                        HorizontalAlignment.Center,
                        VerticalAlignment.Center);
                    canvas.RestoreState();
                }
            }

            // Half inch
            if (inch < totalInches)
            {
                var halfInchY = (float)(y + pixelsPerInch / 2);
                if (halfInchY <= totalHeight)
                    canvas.DrawLine(dirtyRect.Width, halfInchY, dirtyRect.Width - 8, halfInchY);

                // Quarter inches
                var quarterY1 = (float)(y + pixelsPerInch / 4);
                if (quarterY1 <= totalHeight)
                    canvas.DrawLine(dirtyRect.Width, quarterY1, dirtyRect.Width - 5, quarterY1);

                var quarterY2 = (float)(y + 3 * pixelsPerInch / 4);
                if (quarterY2 <= totalHeight)
                    canvas.DrawLine(dirtyRect.Width, quarterY2, dirtyRect.Width - 5, quarterY2);
            }
        }
    }

    private void DrawCentimeterRuler(ICanvas canvas, RectF dirtyRect)
    {
        const double pixelsPerCm = 37.79527559055118;
        var pixelsPerCmScaled = pixelsPerCm * _zoomLevel;
        var totalHeight = _heightInPixels * _zoomLevel;
        var totalCms = _heightInPixels / pixelsPerCm;

        for (int cm = 0; cm <= Math.Ceiling(totalCms); cm++)
        {
            var y = (float)(cm * pixelsPerCmScaled);

            // Major tick (cm)
            if (y <= totalHeight)
            {
                canvas.DrawLine(dirtyRect.Width, y, dirtyRect.Width - 12, y);

                // Cm label (rotated)
                if (cm > 0)
                {
                    canvas.SaveState();
                    canvas.Translate(10, y + 4);
                    canvas.Rotate(-90);
                    canvas.DrawString(cm.ToString(), 0, 0, 12, 10,
                        HorizontalAlignment.Center,
                        VerticalAlignment.Center);
                    canvas.RestoreState();
                }
            }

            // Half cm
            if (cm < totalCms)
            {
                var halfCmY = (float)(y + pixelsPerCmScaled / 2);
                if (halfCmY <= totalHeight)
                    canvas.DrawLine(dirtyRect.Width, halfCmY, dirtyRect.Width - 6, halfCmY);
            }
        }
    }
}
