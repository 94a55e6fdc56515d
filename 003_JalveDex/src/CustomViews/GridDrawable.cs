namespace JalveDex.CustomViews;

public class GridDrawable : IDrawable
{
    public double CanvasWidth { get; set; }
    public double CanvasHeight { get; set; }
    public double GridSizePixels { get; set; }
    public double Zoom { get; set; } = 1.0;

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        if (GridSizePixels <= 0) return;

        // Light gray dots, brighter
        var gridColor = Color.FromArgb("#C0C0C0"); 
        // The dot radius scales with zoom: 1.5 at zoom 1, 3 at zoom 2.
        var dotSize = (float)(1.5 * Zoom);

        canvas.FillColor = gridColor; 

        // Draw dots only, like a graph paper
        // We just iterate the total width/height with the new scaled step

        double step = GridSizePixels * Zoom; // Total screen pixels per grid step
        double totalWidth = CanvasWidth * Zoom;
        double totalHeight = CanvasHeight * Zoom;

        // Both loops use <=, so the far edges get dots too. For example, grid 10, zoom 2 and width
        // 100 give a step of 20 and 11 columns from 0 to 200.
        for (double x = 0; x <= totalWidth; x += step)
        {
            for (double y = 0; y <= totalHeight; y += step)
            {
                canvas.FillCircle((float)x, (float)y, dotSize);
            }
        }
    }
}
