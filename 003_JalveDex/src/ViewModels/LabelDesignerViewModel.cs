/*
 * Holds label-canvas state: setting a label copies its pixel size into the canvas dimensions, and
 * the two update methods snap requested values to the grid when enabled, then clamp them to that
 * canvas before writing them to the object. Position clamping uses the object's current size, and
 * size clamping uses its current position.
 */
using JalveDex.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalveDex.ViewModels;

public partial class LabelDesignerViewModel : ObservableObject
{
    [ObservableProperty]
    private LabelDocument? currentLabel;

    [ObservableProperty]
    private LabelObject? selectedObject;

    [ObservableProperty]
    private double canvasWidth;

    [ObservableProperty]
    private double canvasHeight;

    [ObservableProperty]
    private double zoomLevel = 1.0;

    [ObservableProperty]
    private bool showGrid;

    [ObservableProperty]
    private bool snapToGrid = true;

    [ObservableProperty]
    private int gridSize = 10;

    partial void OnCurrentLabelChanged(LabelDocument? value)
    {
        // A null label leaves the previous canvas dimensions in place.
        if (value != null)
        {
            CanvasWidth = value.Size.WidthPixels;
            CanvasHeight = value.Size.HeightPixels;
        }
    }

    // Método para posicionar objeto dentro dos limites da etiqueta
    public void UpdateObjectPosition(LabelObject obj, double x, double y)
    {
        // Snapping rounds to the nearest multiple, e.g. x = 27 with GridSize 10 gives 30.
        if (SnapToGrid)
        {
            // Alinhar com a grade
            x = Math.Round(x / GridSize) * GridSize;
            y = Math.Round(y / GridSize) * GridSize;
        }

        // Garantir que o objeto não saia dos limites da etiqueta
        x = Math.Max(0, Math.Min(x, CanvasWidth - obj.Width));
        // Max runs last, so an object taller than the canvas is pinned at 0.
        y = Math.Max(0, Math.Min(y, CanvasHeight - obj.Height));

        obj.X = x;
        obj.Y = y;
    }

    // Método para redimensionar objeto
    public void UpdateObjectSize(LabelObject obj, double width, double height)
    {
        // Small sizes can snap to 0 (4 becomes 0), which the 20 minimum then raises.
        if (SnapToGrid)
        {
            width = Math.Round(width / GridSize) * GridSize;
            height = Math.Round(height / GridSize) * GridSize;
        }

        // Garantir tamanho mínimo
        width = Math.Max(20, width);
        height = Math.Max(20, height);

        // Garantir que não saia dos limites
        width = Math.Min(width, CanvasWidth - obj.X);
        // The canvas bound runs after the minimum, so near an edge a side can drop below 20:
        // CanvasHeight 100 with Y 90 gives 10.
        height = Math.Min(height, CanvasHeight - obj.Y);

        obj.Width = width;
        obj.Height = height;
    }
}
