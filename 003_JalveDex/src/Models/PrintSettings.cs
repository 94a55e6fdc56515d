/*
 * Holds the choices for a print job, together with the printer and page-size descriptions it
 * refers to.
 */
namespace JalveDex.Models;

public class PrintSettings
{
    public PrinterInfo? SelectedPrinter { get; set; }
    public PrintOrientation Orientation { get; set; } = PrintOrientation.Portrait;
    public int Copies { get; set; } = 1;
    public PrintScaleMode ScaleMode { get; set; } = PrintScaleMode.ActualSize;
    public double CustomScalePercent { get; set; } = 100;
    public PrintPageSize? SelectedPageSize { get; set; }
}

public class PrinterInfo
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool IsConnected { get; set; }
    public bool IsDefault { get; set; }
}

public class PrintPageSize
{
    public string Name { get; set; } = string.Empty;
    public double WidthInches { get; set; }
    public double HeightInches { get; set; }
    public int PaperKind { get; set; }

    /// <summary>
    /// A page of 8.5 by 11 inches named Letter shows as "Letter (8.5" x 11")".
    /// </summary>
    public string DisplayName => $"{Name} ({WidthInches:0.##}\" x {HeightInches:0.##}\")";
}
