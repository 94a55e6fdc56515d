// Stand-in for the macOS print dialog and the printer behind it (UIPrintInteractionController with
// JalveDex's CustomPrintPageRenderer / CustomBatchPrintPageRenderer), which exist only on MacCatalyst.
// It acts as a user who presses Print: each page the app rendered comes out as a PNG file, named after
// the job and the page number, in the folder set by JALVEDEX_PRINT_DIR (default: <temp>/JalveDex-print),
// and each page is reported on the console.
using SkiaSharp;

namespace JalveDex.Stubs;

public static class PrintDialog
{
    public static Task PrintAsync(IReadOnlyList<SKBitmap> pages)
    {
        var folder = Environment.GetEnvironmentVariable("JALVEDEX_PRINT_DIR") ?? Path.Combine(Path.GetTempPath(), "JalveDex-print");
        Directory.CreateDirectory(folder);
        var job = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        for (int i = 0; i < pages.Count; i++)
        {
            var path = Path.Combine(folder, $"{job}-page{i + 1}.png");
            using (var file = File.Create(path))
                pages[i].Encode(file, SKEncodedImageFormat.Png, 100);
            Console.WriteLine($"Printed page {i + 1} of {pages.Count} ({pages[i].Width}x{pages[i].Height} px): {path}");
        }
        return Task.CompletedTask;
    }
}
