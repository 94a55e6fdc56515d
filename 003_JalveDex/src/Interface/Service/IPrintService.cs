/*
 * Printing contract: a selected printer whose changes raise PrinterChanged, plus printer and
 * page-size lists, and previews rendered to bytes at scale 1.0 by default. It prints one label or
 * a batch, either plainly, with one copy by default for a single label, or scaled by
 * PrintSettings.
 */
using JalveDex.Models;

namespace JalveDex.Services
{
    public interface IPrintService
    {
        PrinterInfo SelectedPrinter { get; set; }
        event EventHandler<PrinterInfo> PrinterChanged;
        Task<List<PrinterInfo>> GetPrintersAsync();
        Task<List<PrintPageSize>> GetPrinterPageSizesAsync(string printerName);
        Task<bool> PrintLabelAsync(LabelDocument label, int copies = 1);
        byte[] RenderLabelPreview(LabelDocument label, double scaleFactor = 1.0);
        Task<bool> PrintLabelWithScaleAsync(LabelDocument label, PrintSettings settings);
        Task<bool> PrintBatchLabelsWithScaleAsync(List<LabelDocument> labels, PrintSettings settings);
        Task<bool> PrintPreviewAsync(LabelDocument label);
        Task<bool> PrintBatchLabelsAsync(List<LabelDocument> labels);
    }
}
