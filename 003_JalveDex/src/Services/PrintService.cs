using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalveDex.Models;
#if MACCATALYST
using UIKit;
using Foundation;
#else
using JalveDex.Stubs;
#endif
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;

namespace JalveDex.Services
{
    public class PrintService : IPrintService
    {
        private PrinterInfo _selectedPrinter;
        private List<LabelDocument> _batchLabelsForPrinting;
        private bool _isBatchPrint;
        private int _currentBatchLabelIndex;
        private PrintSettings _currentPrintSettings;
        private bool DebugBorderEnabled = false;
        private const float ScreenDPI = 96f;
        private const float PrintDPI = 300f;
        
        public PrinterInfo SelectedPrinter
        {
            get => _selectedPrinter;
            set
            {
                _selectedPrinter = value;
                PrinterChanged?.Invoke(this, _selectedPrinter);
            }
        }

        public event EventHandler<PrinterInfo> PrinterChanged;

        public async Task<List<PrinterInfo>> GetPrintersAsync()
        {
            // Basic implementation to get printers
            var printers = await GetPlatformPrintersAsync();
            
            if (_selectedPrinter == null)
            {
                _selectedPrinter = printers.FirstOrDefault(p => p.IsDefault) ?? printers.FirstOrDefault();
            }
            
            return printers;
        }
        private Task<List<PrinterInfo>> GetPlatformPrintersAsync()
        {
            return GetMacPrintersAsync();
        }

        private Task<List<PrinterInfo>> GetMacPrintersAsync()
        {
            return Task.Run(() =>
            {
                var printers = new List<PrinterInfo>();
                
                try
                {
                    var printerNames = GetPrinterNamesFromCups();
                    var defaultPrinter = GetDefaultPrinterFromCups();
                    
                    foreach (var printerName in printerNames)
                    {
                        if (!string.IsNullOrWhiteSpace(printerName))
                        {
                            var isDefault = string.Equals(printerName.Trim(), defaultPrinter?.Trim(), StringComparison.OrdinalIgnoreCase);
                            
                            printers.Add(new PrinterInfo 
                            { 
                                Name = printerName.Trim(),
                                Description = isDefault ? "Default Printer" : "Printer",
                                IsConnected = true,
                                IsDefault = isDefault,
                                Status = "Ready"
                            });
                        }
                    }
                    
                    printers = printers.OrderByDescending(p => p.IsDefault).ThenBy(p => p.Name).ToList();
                }
                catch (Exception)
                {
                }
                
                // Always provide at least one printer option
                if (printers.Count == 0)
                {
                    printers.Add(new PrinterInfo
                    {
                        Name = "No Printers Found",
                        Description = "Please install a printer",
                        IsConnected = false,
                        IsDefault = true,
                        Status = "Not Available"
                    });
                }
                
                return printers;
            });
        }
        
        private static List<string> GetPrinterNamesFromCups()
        {
            var printerNames = new List<string>();
            
            try
            {                
                using var process = new Process();
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = "/usr/bin/lpstat",
                    Arguments = "-a",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                
                process.Start();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(5000);
                
                foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = line.Split(' ', StringSplitOptions.None);
                    if (parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[0]))
                    {
                        printerNames.Add(parts[0]);
                    }
                }
            }
            catch (Exception)
            {
            }
            
            return printerNames;
        }
        
        private static string GetDefaultPrinterFromCups()
        {
            try
            {                
                using var process = new Process();
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = "/usr/bin/lpstat",
                    Arguments = "-d",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                
                process.Start();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(5000);
                
                if (output.Contains(':'))
                {
                    var parts = output.Split(':', StringSplitOptions.None);
                    if (parts.Length > 1)
                    {
                        return parts[1].Trim();
                    }
                }
            }
            catch (Exception)
            {
            }
            
            return null;
        }

        public Task<List<PrintPageSize>> GetPrinterPageSizesAsync(string printerName)
        {
            return Task.FromResult(new List<PrintPageSize>
            {
                new PrintPageSize { Name = "Letter", WidthInches = 8.5, HeightInches = 11.0, PaperKind = 1 },
                new PrintPageSize { Name = "Legal", WidthInches = 8.5, HeightInches = 14.0, PaperKind = 5 },
                new PrintPageSize { Name = "A4", WidthInches = 8.27, HeightInches = 11.69, PaperKind = 9 },
                new PrintPageSize { Name = "A5", WidthInches = 5.83, HeightInches = 8.27, PaperKind = 11 },
                new PrintPageSize { Name = "4x6", WidthInches = 4.0, HeightInches = 6.0, PaperKind = 0 },
                new PrintPageSize { Name = "3x5", WidthInches = 3.0, HeightInches = 5.0, PaperKind = 0 }
            });
        }

        private Task<List<PrinterInfo>> GetFallbackPrintersAsync()
        {
            return Task.FromResult(new List<PrinterInfo>
            {
                new PrinterInfo
                {
                    Name = "Default Printer",
                    Description = "System default printer",
                    IsConnected = true,
                    IsDefault = true,
                    Status = "Ready"
                }
            });
        }

        public async Task<bool> PrintLabelAsync(LabelDocument label, int copies = 1)
        {
            if (_selectedPrinter == null || !_selectedPrinter.IsConnected)
                return false;

            try
            {
                // Each copy is a page of its own
                return copies > 1
                    ? await PrintBatchLabelsMacAsync(Enumerable.Repeat(label, copies).ToList())
                    : await PrintLabelMacAsync(label, copies);
            }
            catch (Exception ex)
            {
                LanreviaLogHandler.LogHandler.LogError(ex);
                return false;
            }
        }

        private async Task<bool> PrintLabelMacAsync(LabelDocument label, int copies)
        {    
            try
            {
                // Render the actual label content to an image for printing
                var labelImage = RenderLabelToBitmap(label);
                
                if (labelImage == null)
                {
                    return false;
                }
                
                // Calculate aspect ratio from the rendered label image
                float aspectRatio = (float)labelImage.Width / labelImage.Height;
                
                // Calculate dimensions in centimeters for the label
                int printWidthCM = ConvertPixelsToCM(labelImage.Width, (int)PrintDPI); // Using 300 DPI for print
                int printHeightCM = ConvertPixelsToCM(labelImage.Height, (int)PrintDPI);
                
                // Use the rendered label image directly for proper print scaling
                #if MACCATALYST
                await PrintImageMac(aspectRatio, labelImage, printWidthCM, printHeightCM);
                #else
                await PrintDialog.PrintAsync([labelImage]);
                #endif
                
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        #if MACCATALYST
        public async Task PrintImageMac(float aspectRatio, SkiaSharp.SKBitmap sKBitmap, int widthInCM, int heightInCM)
        {            
            try
            {
                // Use a semaphore to keep our task pending until the print job is done
                SemaphoreSlim semaphore = new SemaphoreSlim(0, 1);
                
                // Run on the main thread
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Create a shared print interaction controller
                    var printInteractionController = UIPrintInteractionController.SharedPrintController;
                    
                    // Set up the print info
                    UIPrintInfo printInfo = UIPrintInfo.PrintInfo;
                    printInfo.OutputType = UIPrintInfoOutputType.General;
                    
                    // Choose orientation from the image shape
                    printInfo.Orientation = GetPrintOrientation(sKBitmap);
                    aspectRatio = printInfo.Orientation == UIPrintInfoOrientation.Landscape ? 1f / aspectRatio : aspectRatio; 
                    
                    // Set up custom page renderer to handle exact sizing
                    var pageRenderer = new CustomPrintPageRenderer(aspectRatio, sKBitmap, widthInCM, heightInCM);
                    printInteractionController.PrintPageRenderer = pageRenderer;
                    printInteractionController.PrintInfo = printInfo;
                    
                    // Present the native macOS print dialog
                    UIPrintInteractionCompletionHandler completionHandler = (printInteractionController, completed, error) =>
                    {
                        // Signal completion
                        semaphore.Release();
                    };
                    
                    // Show the print dialog
                    printInteractionController.Present(animated: true, completionHandler: completionHandler);
                });
                
                // Wait for printing to complete
                await semaphore.WaitAsync();
            }
            catch (Exception ex)
            {
                LanreviaLogHandler.LogHandler.LogError(ex);
            }
        }

        #endif
        private async Task<bool> PrintBatchLabelsMacAsync(List<LabelDocument> labels)
        {
            try
            {
                if (labels == null || labels.Count == 0)
                {
                    return false;
                }
                
                var bitmaps = new List<SkiaSharp.SKBitmap>();
                var aspectRatios = new List<float>();
                var sizes = new List<(int widthCM, int heightCM)>();
                
                foreach (var label in labels)
                {
                    var bitmap = RenderLabelToBitmap(label);
                    if (bitmap != null)
                    {
                        bitmaps.Add(bitmap);
                        aspectRatios.Add((float)bitmap.Width / bitmap.Height);
                        sizes.Add((
                            ConvertPixelsToCM(bitmap.Width, (int)PrintDPI),
                            ConvertPixelsToCM(bitmap.Height, (int)PrintDPI)
                        ));
                    }
                }
                
                if (bitmaps.Count == 0)
                {
                    return false;
                }
                
                #if MACCATALYST
                await PrintMultipleImageMac(bitmaps, aspectRatios, sizes);
                #else
                await PrintDialog.PrintAsync(bitmaps);
                #endif
                
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        #if MACCATALYST
        private Task PrintMultipleImageMac(List<SkiaSharp.SKBitmap> bitmaps, List<float> aspectRatios, List<(int widthCM, int heightCM)> sizes)
        {
            var tcs = new TaskCompletionSource();
            
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var printInteractionController = UIPrintInteractionController.SharedPrintController;
                var printInfo = UIPrintInfo.PrintInfo;
                printInfo.OutputType = UIPrintInfoOutputType.General;
                printInfo.Orientation = UIPrintInfoOrientation.Portrait;
                
                printInteractionController.PrintInfo = printInfo;
                
                var pageRenderer = new CustomBatchPrintPageRenderer(bitmaps, aspectRatios, sizes);
                printInteractionController.PrintPageRenderer = pageRenderer;
                
                printInteractionController.Present(true, (controller, completed, error) =>
                {
                    if (error != null)
                    {
                        tcs.TrySetException(new NSErrorException(error));
                    }
                    else
                    {
                        tcs.TrySetResult();
                    }
                });
            });
            
            return tcs.Task;
        }
        
        public static UIPrintInfoOrientation GetPrintOrientation(SkiaSharp.SKBitmap sKBitmap)
        {
            return sKBitmap.Width > sKBitmap.Height ? UIPrintInfoOrientation.Landscape : UIPrintInfoOrientation.Portrait;
        }
        #endif
        
        private int ConvertPixelsToCM(int pixels, int dpi)
        {
            return (int)((float)pixels / dpi * 2.54f);
        }
        
        private SkiaSharp.SKBitmap RenderLabelToBitmap(LabelDocument label, float dpi = PrintDPI)
        {
            try
            {
                int imageWidth = (int)(label.Size.WidthInches * dpi);
                int imageHeight = (int)(label.Size.HeightInches * dpi);
                
                // Calculate scale factor based on DPI
                float scaleFactor = dpi / ScreenDPI;
                
                var imageInfo = new SkiaSharp.SKImageInfo(imageWidth, imageHeight, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
                using var surface = SkiaSharp.SKSurface.Create(imageInfo);
                var canvas = surface.Canvas;
                
                // Clear with transparent background
                canvas.Clear(SkiaSharp.SKColors.Transparent);
                
                // Apply scaling
                canvas.Scale(scaleFactor);
                
                // Draw label background
                float width = (float)label.Size.WidthPixels;
                float height = (float)label.Size.HeightPixels;
                
                // Draw label background with corner radius
                var rect = new SkiaSharp.SKRect(0, 0, width, height);
                SkiaSharp.SKPath clipPath = null;
                
                if (label.Size.CornerRadius > 0)
                {
                    clipPath = new SkiaSharp.SKPath();
                    clipPath.AddRoundRect(rect, (float)label.Size.CornerRadius, (float)label.Size.CornerRadius);
                    canvas.ClipPath(clipPath, SkiaSharp.SKClipOperation.Intersect, true);
                }
                
                using (var backgroundPaint = new SkiaSharp.SKPaint())
                {
                    backgroundPaint.Color = SkiaSharp.SKColors.White;
                    backgroundPaint.Style = SkiaSharp.SKPaintStyle.Fill;
                    canvas.DrawRect(rect, backgroundPaint);
                }
                
                // Draw border if enabled
                if (label.ShowBorder)
                {
                    using var borderPaint = new SkiaSharp.SKPaint();
                    borderPaint.Color = SkiaSharp.SKColors.Black;
                    borderPaint.Style = SkiaSharp.SKPaintStyle.Stroke;
                    borderPaint.StrokeWidth = 1.0f;
                    borderPaint.IsAntialias = true;
                    
                    if (label.Size.CornerRadius > 0)
                    {
                        canvas.DrawRoundRect(rect, (float)label.Size.CornerRadius, (float)label.Size.CornerRadius, borderPaint);
                    }
                    else
                    {
                        canvas.DrawRect(0.0f, 0.0f, width - 1.0f, height - 1.0f, borderPaint);
                    }
                }
                
                // Draw all label objects
                foreach (var obj in label.Objects.OrderBy(o => o.ZIndex))
                {
                    DrawLabelObject(canvas, obj);
                }
                
                // Dispose clip path if created
                clipPath?.Dispose();
                
                // Create SKBitmap from the surface
                using var image = surface.Snapshot();
                var bitmap = new SkiaSharp.SKBitmap(imageInfo);
                image.ReadPixels(bitmap.Info, bitmap.GetPixels(), bitmap.RowBytes, 0, 0);
                
                return bitmap;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        // Implement render preview method
        public byte[] RenderLabelPreview(LabelDocument label, double scaleFactor = 1.0)
        {
            // Use the SKBitmap-based rendering for better consistency
            return RenderLabelToImageWithScale(label, ScreenDPI, (float)scaleFactor);
        }
        
        private byte[] RenderLabelToImageWithScale(LabelDocument label, float dpi, float userScaleFactor)
        {
            try
            {
                int imageWidth = (int)(label.Size.WidthInches * dpi * userScaleFactor);
                int imageHeight = (int)(label.Size.HeightInches * dpi * userScaleFactor);
                
                // Calculate scale factor based on DPI with user scaling
                float scaleFactor = (dpi / ScreenDPI) * userScaleFactor;
                
                using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(imageWidth, imageHeight));
                var canvas = surface.Canvas;
                
                canvas.Clear(SkiaSharp.SKColors.Transparent);
                
                // Apply scaling
                canvas.Scale(scaleFactor);
                
                // Draw label background
                float width = (float)label.Size.WidthPixels;
                float height = (float)label.Size.HeightPixels;
                
                // Draw label background with corner radius
                var rect = new SkiaSharp.SKRect(0, 0, width, height);
                SkiaSharp.SKPath clipPath = null;
                
                if (label.Size.CornerRadius > 0)
                {
                    clipPath = new SkiaSharp.SKPath();
                    clipPath.AddRoundRect(rect, (float)label.Size.CornerRadius, (float)label.Size.CornerRadius);
                    canvas.ClipPath(clipPath, SkiaSharp.SKClipOperation.Intersect, false);
                }
                
                using (var backgroundPaint = new SkiaSharp.SKPaint())
                {
                    backgroundPaint.Color = SkiaSharp.SKColors.White;
                    backgroundPaint.Style = SkiaSharp.SKPaintStyle.Fill;
                    canvas.DrawRect(rect, backgroundPaint);
                }
                
                // Draw border if enabled
                if (label.ShowBorder)
                {
                    using var borderPaint = new SkiaSharp.SKPaint();
                    borderPaint.Color = SkiaSharp.SKColors.Black;
                    borderPaint.Style = SkiaSharp.SKPaintStyle.Stroke;
                    borderPaint.StrokeWidth = 1.0f;
                    borderPaint.IsAntialias = true;
                    
                    if (label.Size.CornerRadius > 0)
                    {
                        canvas.DrawRoundRect(rect, (float)label.Size.CornerRadius, (float)label.Size.CornerRadius, borderPaint);
                    }
                    else
                    {
                        canvas.DrawRect(0.0f, 0.0f, width - 1.0f, height - 1.0f, borderPaint);
                    }
                }
                
                // Draw all label objects
                foreach (var obj in label.Objects.OrderBy(o => o.ZIndex))
                {
                    DrawLabelObject(canvas, obj);
                }
                
                // Dispose clip path if created
                clipPath?.Dispose();

                using var image = surface.Snapshot();
                using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                return data.ToArray();
            }
            catch (Exception ex)
            {
                LanreviaLogHandler.LogHandler.LogError(ex);
                return null;
            }
        }
        
        
        private byte[] RenderLabelToImage(LabelDocument label, float dpi = PrintDPI)
        {
            return RenderLabelToImageWithScale(label, dpi, 1.0f);
        }
        

        // Print with advanced settings
        public async Task<bool> PrintLabelWithScaleAsync(LabelDocument label, PrintSettings settings)
        {
            if (settings.SelectedPrinter == null || !settings.SelectedPrinter.IsConnected)
                return false;

            _selectedPrinter = settings.SelectedPrinter;
            _currentPrintSettings = settings;

            try
            {
                return await PrintLabelWithSettingsMacAsync(label, settings);
            }
            catch (Exception ex)
            {
                LanreviaLogHandler.LogHandler.LogError(ex);
                return false;
            }
        }

        public async Task<bool> PrintBatchLabelsWithScaleAsync(List<LabelDocument> labels, PrintSettings settings)
        {
            if (labels == null || labels.Count == 0)
                return false;

            try
            {
                return await PrintBatchLabelsWithSettingsMacAsync(labels, settings);
            }
            catch (Exception ex)
            {
                LanreviaLogHandler.LogHandler.LogError(ex);
                return false;
            }
        }

        private float CalculateFitToLabelScale(LabelDocument label, PrintSettings settings)
        {
            try
            {
                var (pageWidth, pageHeight) = GetOrientedPageSize(settings);
                // Subtract 0.25" margins on each side (0.5" total per dimension)
                float margin = 0.25f;
                float printableWidth = pageWidth - (2 * margin);
                float printableHeight = pageHeight - (2 * margin);
                
                // Calculate scale to fit printable area with margins
                float labelWidthInches = (float)label.Size.WidthInches;
                float labelHeightInches = (float)label.Size.HeightInches;
                
                float scaleX = printableWidth / labelWidthInches;
                float scaleY = printableHeight / labelHeightInches;
                
                return Math.Min(scaleX, scaleY);
            }
            catch (Exception ex)
            {
                LanreviaLogHandler.LogHandler.LogError(ex);
            }
            return 1.0f;
        }

        private (float width, float height) GetOrientedPageSize(PrintSettings settings)
        {
            float width = (float)(settings.SelectedPageSize?.WidthInches ?? 8.5);
            float height = (float)(settings.SelectedPageSize?.HeightInches ?? 11);
            return settings.Orientation == PrintOrientation.Landscape
                ? (height, width)
                : (width, height);
        }

        private byte[] RenderLabelToPageWithSettings(LabelDocument label, PrintSettings settings, float dpi = PrintDPI)
        {
            try
            {
                var (pageWidthIn, pageHeightIn) = GetOrientedPageSize(settings);
                float margin = 0.25f;
                
                // Calculate printable area (page size minus margins)
                float printableWidthIn = pageWidthIn - (2f * margin);
                float printableHeightIn = pageHeightIn - (2f * margin);
                
                // Calculate page size in pixels at DPI
                int pageWidthPixels = (int)(pageWidthIn * dpi);
                int pageHeightPixels = (int)(pageHeightIn * dpi);
                
                // Check whether the label exceeds the printable area
                bool labelLargerThanPrintable = label.Size.WidthInches > printableWidthIn || label.Size.HeightInches > printableHeightIn;
                
                // If user selected ActualSize but label is too large, automatically use FitToLabel
                var scaleMode = settings.ScaleMode;
                if (scaleMode == PrintScaleMode.ActualSize && labelLargerThanPrintable)
                {
                    scaleMode = PrintScaleMode.FitToLabel;
                }
                
                float userScaleFactor = 1.0f;
                if (scaleMode == PrintScaleMode.FitToLabel)
                {
                    // Always calculate scale for FitToLabel mode to ensure label fits on printable area
                    userScaleFactor = CalculateFitToLabelScale(label, settings);
                }
                else if (scaleMode == PrintScaleMode.Custom)
                {
                    userScaleFactor = (float)(settings.CustomScalePercent / 100.0);
                }
                // For ActualSize with small labels, userScaleFactor = 1.0 (true actual size)
                
                // Calculate scaled label size in pixels
                double scaledLabelWidthInches = label.Size.WidthInches * userScaleFactor;
                double scaledLabelHeightInches = label.Size.HeightInches * userScaleFactor;
                int scaledLabelWidthPixels = (int)(scaledLabelWidthInches * dpi);
                int scaledLabelHeightPixels = (int)(scaledLabelHeightInches * dpi);
                
                // Calculate position to center label on page
                float labelOffsetX = (pageWidthPixels - scaledLabelWidthPixels) / 2f;
                float labelOffsetY = (pageHeightPixels - scaledLabelHeightPixels) / 2f;
                
                // Ensure label offset is not negative
                labelOffsetX = Math.Max(0, labelOffsetX);
                labelOffsetY = Math.Max(0, labelOffsetY);
                
                var imageInfo = new SkiaSharp.SKImageInfo(pageWidthPixels, pageHeightPixels, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
                using var surface = SkiaSharp.SKSurface.Create(imageInfo);
                if (surface == null)
                {
                    return null;
                }
                
                var canvas = surface.Canvas;
                
                // Clear page background to white
                canvas.Clear(SkiaSharp.SKColors.White);

                // Save state before applying label content transforms
                canvas.Save();
                
                // Translate and clip to contain content within printable area
                canvas.Translate(labelOffsetX, labelOffsetY);
                canvas.ClipRect(new SkiaSharp.SKRect(0, 0, scaledLabelWidthPixels, scaledLabelHeightPixels), SkiaSharp.SKClipOperation.Intersect);
                
                // Scale content to fit within printable area
                // Transform: screen coordinates -> DPI scale -> user scale
                // Both the DPI conversion and user scale are needed since label objects are in screen coordinates
                float totalScaleFactor = (dpi / ScreenDPI) * userScaleFactor;
                canvas.Scale(totalScaleFactor);
                
                // Draw label content
                DrawLabelContent(canvas, label);
                
                // Restore from content transform to page coordinates
                canvas.Restore();
                
                // Draw page and label outlines if debug border is enabled
                if (DebugBorderEnabled)
                {
                    using var blueBorderPaint = new SkiaSharp.SKPaint();
                    blueBorderPaint.Color = SkiaSharp.SKColors.Blue.WithAlpha(128);
                    blueBorderPaint.Style = SkiaSharp.SKPaintStyle.Stroke;
                    blueBorderPaint.StrokeWidth = 2f;
                    blueBorderPaint.IsAntialias = true;
                    canvas.DrawRect(0, 0, pageWidthPixels, pageHeightPixels, blueBorderPaint);
                    
                    using var redBorderPaint = new SkiaSharp.SKPaint();
                    redBorderPaint.Color = SkiaSharp.SKColors.Red.WithAlpha(128);
                    redBorderPaint.Style = SkiaSharp.SKPaintStyle.Stroke;
                    redBorderPaint.StrokeWidth = 2f;
                    redBorderPaint.IsAntialias = true;
                    canvas.DrawRect(labelOffsetX, labelOffsetY, scaledLabelWidthPixels, scaledLabelHeightPixels, redBorderPaint);
                }
                
                // Encode the page as PNG
                using var image = surface.Snapshot();
                using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                
                if (data == null)
                {
                    return null;
                }
                
                var imageBytes = data.ToArray();
                
                // Save the debug image to the temp folder for testing
                if (DebugBorderEnabled)
                {
                    var debugFilePath = Path.Combine(
                        Path.GetTempPath(),
                        $"debug_render_{DateTime.Now:HHmmss}.png"
                    );
                    File.WriteAllBytes(debugFilePath, imageBytes);
                }
                
                return imageBytes;
            }
            catch (Exception ex)
            {
                LanreviaLogHandler.LogHandler.LogError(ex);
                return null;
            }
        }

        private void DrawLabelContent(SkiaSharp.SKCanvas canvas, LabelDocument label)
        {
            float width = (float)label.Size.WidthPixels;
            float height = (float)label.Size.HeightPixels;
            
            // Draw label background with corner radius
            var rect = new SkiaSharp.SKRect(0, 0, width, height);
            SkiaSharp.SKPath clipPath = null;
            
            canvas.Save();
            
            if (label.Size.CornerRadius > 0)
            {
                clipPath = new SkiaSharp.SKPath();
                clipPath.AddRoundRect(rect, (float)label.Size.CornerRadius, (float)label.Size.CornerRadius);
                canvas.ClipPath(clipPath, SkiaSharp.SKClipOperation.Intersect, true);
            }
            
            using (var backgroundPaint = new SkiaSharp.SKPaint())
            {
                backgroundPaint.Color = SkiaSharp.SKColors.White;
                backgroundPaint.Style = SkiaSharp.SKPaintStyle.Fill;
                canvas.DrawRect(rect, backgroundPaint);
            }
            
            // Draw border if enabled
            if (label.ShowBorder)
            {
                using var borderPaint = new SkiaSharp.SKPaint();
                borderPaint.Color = SkiaSharp.SKColors.Black;
                borderPaint.Style = SkiaSharp.SKPaintStyle.Stroke;
                borderPaint.StrokeWidth = 1.0f;
                borderPaint.IsAntialias = true;
                
                if (label.Size.CornerRadius > 0)
                {
                    canvas.DrawRoundRect(rect, (float)label.Size.CornerRadius, (float)label.Size.CornerRadius, borderPaint);
                }
                else
                {
                    canvas.DrawRect(rect, borderPaint);
                }
            }
            
            // Draw all label objects
            foreach (var obj in label.Objects.OrderBy(o => o.ZIndex))
            {
                canvas.Save();
                DrawLabelObject(canvas, obj);
                canvas.Restore();
            }
            
            // Clean up
            clipPath?.Dispose();
            canvas.Restore();
        }

        private async Task<bool> PrintLabelWithSettingsMacAsync(LabelDocument label, PrintSettings settings)
        {
            try
            {
                var (pageWidthIn, pageHeightIn) = GetOrientedPageSize(settings);
                
                // Render the label at the selected page size
                byte[] pageImageBytes = RenderLabelToPageWithSettings(label, settings, PrintDPI);
                
                if (pageImageBytes == null)
                {
                    return false;
                }
                
                // Convert page image bytes to SKBitmap
                using var stream = new MemoryStream(pageImageBytes);
                using var skStream = new SkiaSharp.SKManagedStream(stream);
                var labelImage = SkiaSharp.SKBitmap.Decode(skStream);
                
                if (labelImage == null)
                {
                    return false;
                }
                
                // Calculate aspect ratio for orientation
                float aspectRatio = (float)labelImage.Width / labelImage.Height;
                
                // Convert page dimensions to centimeters for print rendering
                int printWidthCM = ConvertPixelsToCM(labelImage.Width, (int)PrintDPI);
                int printHeightCM = ConvertPixelsToCM(labelImage.Height, (int)PrintDPI);
                
                // Print the rendered image - will preserve selected page size proportions
                #if MACCATALYST
                await PrintImageMac(aspectRatio, labelImage, printWidthCM, printHeightCM);
                #else
                await PrintDialog.PrintAsync([labelImage]);
                #endif
                
                return true;
            }
            catch (Exception ex)
            {
                LanreviaLogHandler.LogHandler.LogError(ex);
                return false;
            }
        }

        private async Task<bool> PrintBatchLabelsWithSettingsMacAsync(List<LabelDocument> labels, PrintSettings settings)
        {
            try
            {
                if (labels == null || labels.Count == 0)
                {
                    return false;
                }
                
                var bitmaps = new List<SkiaSharp.SKBitmap>();
                var aspectRatios = new List<float>();
                var sizes = new List<(int widthCM, int heightCM)>();
                
                foreach (var label in labels)
                {
                    // Render each label onto a page using the print settings
                    byte[] labelImageBytes = RenderLabelToPageWithSettings(label, settings, PrintDPI);
                    
                    if (labelImageBytes != null)
                    {
                        // Convert page image bytes to SKBitmap
                        using var stream = new MemoryStream(labelImageBytes);
                        using var skStream = new SkiaSharp.SKManagedStream(stream);
                        var renderedLabel = SkiaSharp.SKBitmap.Decode(skStream);
                        
                        if (renderedLabel != null)
                        {
                            bitmaps.Add(renderedLabel);
                            aspectRatios.Add((float)renderedLabel.Width / renderedLabel.Height);
                            sizes.Add((
                                ConvertPixelsToCM(renderedLabel.Width, (int)PrintDPI),
                                ConvertPixelsToCM(renderedLabel.Height, (int)PrintDPI)
                            ));
                        }
                    }
                }
                
                if (bitmaps.Count == 0)
                {
                    return false;
                }
                
                #if MACCATALYST
                await PrintMultipleImageMac(bitmaps, aspectRatios, sizes);
                #else
                await PrintDialog.PrintAsync(bitmaps);
                #endif
                
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private SkiaSharp.SKBitmap RenderLabelToBitmapWithScale(LabelDocument label, float dpi, float scaleFactor)
        {
            try
            {
                int imageWidth = (int)(label.Size.WidthInches * dpi * scaleFactor);
                int imageHeight = (int)(label.Size.HeightInches * dpi * scaleFactor);
                
                // Calculate scale factor based on DPI
                float scaleFactorDpi = (dpi / ScreenDPI) * scaleFactor;
                
                var imageInfo = new SkiaSharp.SKImageInfo(imageWidth, imageHeight, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
                using var surface = SkiaSharp.SKSurface.Create(imageInfo);
                var canvas = surface.Canvas;
                
                // Clear with transparent background
                canvas.Clear(SkiaSharp.SKColors.Transparent);
                
                // Apply scaling
                canvas.Scale(scaleFactorDpi);
                
                // Draw label background
                float width = (float)label.Size.WidthPixels;
                float height = (float)label.Size.HeightPixels;
                
                // Draw label background with corner radius
                var rect = new SkiaSharp.SKRect(0, 0, width, height);
                SkiaSharp.SKPath clipPath = null;
                
                if (label.Size.CornerRadius > 0)
                {
                    clipPath = new SkiaSharp.SKPath();
                    clipPath.AddRoundRect(rect, (float)label.Size.CornerRadius, (float)label.Size.CornerRadius);
                    canvas.ClipPath(clipPath, SkiaSharp.SKClipOperation.Intersect, true);
                }
                
                using (var backgroundPaint = new SkiaSharp.SKPaint())
                {
                    backgroundPaint.Color = SkiaSharp.SKColors.White;
                    backgroundPaint.Style = SkiaSharp.SKPaintStyle.Fill;
                    canvas.DrawRect(rect, backgroundPaint);
                }
                
                // Draw border if enabled
                if (label.ShowBorder)
                {
                    using var borderPaint = new SkiaSharp.SKPaint();
                    borderPaint.Color = SkiaSharp.SKColors.Black;
                    borderPaint.Style = SkiaSharp.SKPaintStyle.Stroke;
                    borderPaint.StrokeWidth = 1.0f;
                    borderPaint.IsAntialias = true;
                    
                    if (label.Size.CornerRadius > 0)
                    {
                        canvas.DrawRoundRect(rect, (float)label.Size.CornerRadius, (float)label.Size.CornerRadius, borderPaint);
                    }
                    else
                    {
                        canvas.DrawRect(0.0f, 0.0f, width - 1.0f, height - 1.0f, borderPaint);
                    }
                }
                
                // Draw all label objects
                foreach (var obj in label.Objects.OrderBy(o => o.ZIndex))
                {
                    DrawLabelObject(canvas, obj);
                }
                
                // Dispose clip path if created
                clipPath?.Dispose();
                
                // Create SKBitmap from the surface
                using var image = surface.Snapshot();
                var bitmap = new SkiaSharp.SKBitmap(imageInfo);
                image.ReadPixels(bitmap.Info, bitmap.GetPixels(), bitmap.RowBytes, 0, 0);
                
                return bitmap;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // New methods for drawing label objects
        private void DrawLabelObject(SkiaSharp.SKCanvas canvas, LabelObject obj)
        {
            canvas.Save();
            
            // Apply rotation if needed
            if (obj.Rotation != 0)
            {
                float centerX = (float)(obj.X + obj.Width / 2);
                float centerY = (float)(obj.Y + obj.Height / 2);
                canvas.RotateDegrees((float)obj.Rotation, centerX, centerY);
            }
            
            switch (obj)
            {
                case TextLabelObject textObj:
                    DrawTextObject(canvas, textObj);
                    break;
                case BarcodeLabelObject barcodeObj:
                    DrawBarcodeObject(canvas, barcodeObj);
                    break;
                case ImageLabelObject imageObj:
                    DrawImageObject(canvas, imageObj);
                    break;
                case ShapeLabelObject shapeObj:
                    DrawShapeObject(canvas, shapeObj);
                    break;
                case CounterLabelObject counterObj:
                    DrawCounterObject(canvas, counterObj);
                    break;
                case DateTimeLabelObject dateTimeObj:
                    DrawDateTimeObject(canvas, dateTimeObj);
                    break;
                case AddressLabelObject addressObj:
                    DrawAddressObject(canvas, addressObj);
                    break;
            }
            
            canvas.Restore();
        }
        
        private void DrawTextObject(SkiaSharp.SKCanvas canvas, TextLabelObject obj)
        {
            if (string.IsNullOrEmpty(obj.Content))
                return;

            canvas.Save();

            // Background
            if (obj.BackgroundColor.Alpha > 0)
            {
                using var bgPaint = new SkiaSharp.SKPaint();
                bgPaint.Color = ColorToSKColor(obj.BackgroundColor);
                bgPaint.Style = SkiaSharp.SKPaintStyle.Fill;
                canvas.DrawRect((float)obj.X, (float)obj.Y, (float)obj.Width, (float)obj.Height, bgPaint);
            }

            // Calculate text position
            using var paint = new SkiaSharp.SKPaint
            {
                Color = ColorToSKColor(obj.TextColor),
                TextSize = (float)obj.FontSize,
                IsAntialias = true,
                Typeface = SkiaSharp.SKTypeface.FromFamilyName(
                    obj.FontFamily,
                    obj.IsBold ? SkiaSharp.SKFontStyleWeight.Bold : SkiaSharp.SKFontStyleWeight.Normal,
                    SkiaSharp.SKFontStyleWidth.Normal,
                    obj.IsItalic ? SkiaSharp.SKFontStyleSlant.Italic : SkiaSharp.SKFontStyleSlant.Upright)
            };
            
            // Padding (consistent with preview: EdgeInsets "8")
            float textPadding = 8f;

            // Available width/height inside padding
            float availableWidth = (float)obj.Width - (textPadding * 2);
            // The box the text is laid out in: the object's own, or for vertical text the rotated one
            float boxX = (float)obj.X, boxY = (float)obj.Y, boxWidth = (float)obj.Width, boxHeight = (float)obj.Height;
            
            // Handle vertical text by rotating the text
            if (obj.IsVertical)
            {
                var centerX = (float)(obj.X + obj.Width / 2);
                var centerY = (float)(obj.Y + obj.Height / 2);
                canvas.RotateDegrees(270, centerX, centerY); // Rotate 270 degrees
                (boxX, boxY, boxWidth, boxHeight) = (centerX - boxHeight / 2, centerY - boxWidth / 2, boxHeight, boxWidth);
                availableWidth = (float)obj.Height - (textPadding * 2); // Swap dimensions for vertical text
            }
            
            paint.TextAlign = obj.TextAlignment switch
            {
                TextAlignmentOption.Center => SkiaSharp.SKTextAlign.Center,
                TextAlignmentOption.Right => SkiaSharp.SKTextAlign.Right,
                _ => SkiaSharp.SKTextAlign.Left
            };
            
            // Calculate horizontal position respecting padding
            float xPos = paint.TextAlign switch
            {
                SkiaSharp.SKTextAlign.Center => boxX + boxWidth / 2,
                SkiaSharp.SKTextAlign.Right => boxX + boxWidth - textPadding,
                _ => boxX + textPadding
            };
            
            // Handle multi-line text with wrapping using letter spacing
            var lines = obj.Content.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            var fontMetrics = paint.FontMetrics;
            var lineSpacing = (float)obj.FontSize * 1.2f;
            var totalLines = 0;
            var wrappedLines = new List<string>();
            
            foreach (var line in lines)
            {
                // Wrap the line based on available width using letter spacing if needed
                List<string> wrapped;
                if (obj.LetterSpacing > 0)
                {
                    wrapped = WrapTextWithSpacing(line, paint, (float)obj.LetterSpacing, availableWidth);
                }
                else
                {
                    wrapped = WrapText(line, paint, availableWidth);
                }
                wrappedLines.AddRange(wrapped);
                totalLines += wrapped.Count;
            }
            
            var totalHeight = totalLines * lineSpacing;
            
            float startY = obj.VerticalAlignment switch
            {
                VerticalAlignmentOption.Top => boxY + textPadding - fontMetrics.Ascent,
                VerticalAlignmentOption.Middle => boxY + (boxHeight - totalHeight) / 2 - fontMetrics.Ascent,
                VerticalAlignmentOption.Bottom => boxY + boxHeight - totalHeight - textPadding - fontMetrics.Ascent,
                _ => boxY + (boxHeight - totalHeight) / 2 - fontMetrics.Ascent
            };

            // Draw wrapped lines that fit within the text box bounds
            float currentY = startY;
            foreach (var wrappedLine in wrappedLines)
            {
                // Check if this line fits within the vertical bounds of the text box
                if (currentY - fontMetrics.Ascent >= boxY + textPadding &&
                    currentY - fontMetrics.Descent <= boxY + boxHeight - textPadding)
                {
                    if (obj.LetterSpacing > 0)
                    {
                        DrawTextWithSpacing(canvas, wrappedLine, xPos, currentY, paint, (float)obj.LetterSpacing, obj.TextAlignment);
                    }
                    else
                    {
                        canvas.DrawText(wrappedLine, xPos, currentY, paint);
                    }
                    
                    // Draw underline if enabled
                    if (obj.IsUnderline)
                    {
                        // Measure line width accounting for letter spacing
                        float lineWidth = obj.LetterSpacing > 0 
                            ? MeasureTextWithSpacing(wrappedLine, paint, (float)obj.LetterSpacing)
                            : paint.MeasureText(wrappedLine);
                        float underlineY = currentY - fontMetrics.Descent + 2f;
                        float startX = paint.TextAlign switch
                        {
                            SkiaSharp.SKTextAlign.Center => xPos - (lineWidth / 2),
                            SkiaSharp.SKTextAlign.Right => xPos - lineWidth,
                            _ => xPos
                        };
                        using var underlinePaint = new SkiaSharp.SKPaint
                        {
                            Color = paint.Color,
                            StrokeWidth = 1f,
                            IsAntialias = true
                        };
                        canvas.DrawLine(startX, underlineY, startX + lineWidth, underlineY, underlinePaint);
                    }
                    
                    currentY += lineSpacing;
                }
                else
                {
                    // If the line doesn't fit, still advance the position to maintain consistent spacing
                    currentY += lineSpacing;
                }
            }
            canvas.Restore(); // Restore the original canvas transformation state
            
            // Draw border if needed
            if (obj.ShowBorder)
            {
                using var borderPaint = new SkiaSharp.SKPaint();
                borderPaint.Color = ColorToSKColor(obj.TextColor);
                borderPaint.Style = SkiaSharp.SKPaintStyle.Stroke;
                borderPaint.StrokeWidth = 2f;
                borderPaint.IsAntialias = true;
                canvas.DrawRect((float)obj.X, (float)obj.Y, (float)obj.Width, (float)obj.Height, borderPaint);
            }
        }
        
        private SkiaSharp.SKColor ColorToSKColor(Microsoft.Maui.Graphics.Color color)
        {
            return new SkiaSharp.SKColor(
                (byte)(color.Red * 255),
                (byte)(color.Green * 255),
                (byte)(color.Blue * 255),
                (byte)(color.Alpha * 255)
            );
        }
        
        // Helper method to draw text with letter spacing
        private void DrawTextWithSpacing(SkiaSharp.SKCanvas canvas, string text, float x, float y, SkiaSharp.SKPaint paint, float spacing, TextAlignmentOption alignment)
        {
            if (string.IsNullOrEmpty(text))
                return;
            
            // Measure total text width for alignment
            var totalWidth = MeasureTextWithSpacing(text, paint, spacing);
            
            // Adjust starting position based on alignment
            var startX = alignment switch
            {
                TextAlignmentOption.Center => x - (totalWidth / 2),
                TextAlignmentOption.Right => x - totalWidth,
                _ => x
            };
            
            // Draw each character with spacing
            var currentX = startX;
            foreach (char c in text)
            {
                var charStr = c.ToString();
                canvas.DrawText(charStr, currentX, y, paint);
                currentX += paint.MeasureText(charStr) + spacing;
            }
        }
        
        // Helper method to measure text width with letter spacing
        private float MeasureTextWithSpacing(string text, SkiaSharp.SKPaint paint, float spacing)
        {
            if (string.IsNullOrEmpty(text))
                return 0f;
            
            var totalWidth = 0f;
            foreach (char c in text)
            {
                totalWidth += paint.MeasureText(c.ToString()) + spacing;
            }
            return totalWidth - spacing; // Remove spacing after last character
        }
        
        // Text wrapping with letter spacing support
        private List<string> WrapTextWithSpacing(string text, SkiaSharp.SKPaint paint, float spacing, float maxWidth)
        {
            var cleanLines = new List<string>();

            if (string.IsNullOrEmpty(text))
            {
                cleanLines.Add("");
                return cleanLines;
            }

            // Split text into words
            var words = text.Split(' ');
            var currentLine = "";

            foreach (var word in words)
            {
                var testLine = string.IsNullOrEmpty(currentLine) ? word : currentLine + " " + word;
                var testWidth = MeasureTextWithSpacing(testLine, paint, spacing);

                if (testWidth > maxWidth && !string.IsNullOrEmpty(currentLine))
                {
                    // Current line would be too long, add it and start a new line
                    cleanLines.Add(currentLine);
                    currentLine = word;
                }
                else
                {
                    currentLine = testLine;
                }
            }

            // Add the last line
            if (!string.IsNullOrEmpty(currentLine))
            {
                cleanLines.Add(currentLine);
            }

            return cleanLines;
        }

        private List<string> WrapText(string text, SkiaSharp.SKPaint paint, float maxWidth)
        {
            var cleanLines = new List<string>();

            if (string.IsNullOrEmpty(text))
            {
                cleanLines.Add("");
                return cleanLines;
            }

            // Split text into words
            var words = text.Split(' ');
            var currentLine = "";

            foreach (var word in words)
            {
                // Check if this single word is too long and needs to be broken
                if (paint.MeasureText(word) > maxWidth)
                {
                    // If we have a current line, add it first
                    if (!string.IsNullOrEmpty(currentLine))
                    {
                        cleanLines.Add(currentLine);
                        currentLine = "";
                    }

                    // Break the long word character by character
                    var wordPart = "";
                    foreach (var ch in word)
                    {
                        var testPart = wordPart + ch;
                        if (paint.MeasureText(testPart) > maxWidth && !string.IsNullOrEmpty(wordPart))
                        {
                            // Add the current part and start a new one
                            cleanLines.Add(wordPart);
                            wordPart = ch.ToString();
                        }
                        else
                        {
                            wordPart = testPart;
                        }
                    }

                    // Add the remaining part to continue with next words
                    if (!string.IsNullOrEmpty(wordPart))
                    {
                        currentLine = wordPart;
                    }
                }
                else
                {
                    // Test with the word added to current line
                    var testLine = string.IsNullOrEmpty(currentLine) ? word : currentLine + " " + word;
                    var testWidth = paint.MeasureText(testLine);

                    if (testWidth > maxWidth && !string.IsNullOrEmpty(currentLine))
                    {
                        // Current line would be too long, add it and start a new line
                        cleanLines.Add(currentLine);
                        currentLine = word;
                    }
                    else
                    {
                        currentLine = testLine;
                    }
                }
            }

            // Add the last line
            if (!string.IsNullOrEmpty(currentLine))
            {
                cleanLines.Add(currentLine);
            }

            return cleanLines;
        }
        
        private void DrawBarcodeObject(SkiaSharp.SKCanvas canvas, BarcodeLabelObject obj)
        {
            if (string.IsNullOrEmpty(obj.BarcodeData))
                return;
            
            // Draw white background for barcode
            using var barcodeBackground = new SkiaSharp.SKPaint();
            barcodeBackground.Color = SkiaSharp.SKColors.White;
            barcodeBackground.Style = SkiaSharp.SKPaintStyle.Fill;
            canvas.DrawRect((float)obj.X, (float)obj.Y, (float)obj.Width, (float)obj.Height, barcodeBackground);
            
            // Try to draw actual barcode
            try
            {
                // Handle IMB barcodes separately (they need USPS-specific encoding)
                if (obj.BarcodeType == BarcodeType.IMB)
                {
                    DrawIMBBarcode(canvas, obj);
                    return;
                }
                
                // Use ZXing for other barcode types
                ZXing.BarcodeFormat format;
                switch (obj.BarcodeType)
                {
                    case BarcodeType.Code128:
                        format = ZXing.BarcodeFormat.CODE_128;
                        break;
                    case BarcodeType.Code39:
                        format = ZXing.BarcodeFormat.CODE_39;
                        break;
                    case BarcodeType.Code93:
                        format = ZXing.BarcodeFormat.CODE_93;
                        break;
                    case BarcodeType.QRCode:
                        format = ZXing.BarcodeFormat.QR_CODE;
                        break;
                    case BarcodeType.EAN13:
                        format = ZXing.BarcodeFormat.EAN_13;
                        break;
                    case BarcodeType.EAN8:
                        format = ZXing.BarcodeFormat.EAN_8;
                        break;
                    case BarcodeType.UPCA:
                        format = ZXing.BarcodeFormat.UPC_A;
                        break;
                    case BarcodeType.UPCE:
                        format = ZXing.BarcodeFormat.UPC_E;
                        break;
                    case BarcodeType.DataMatrix:
                        format = ZXing.BarcodeFormat.DATA_MATRIX;
                        break;
                    case BarcodeType.PDF417:
                        format = ZXing.BarcodeFormat.PDF_417;
                        break;
                    case BarcodeType.ITF:
                        format = ZXing.BarcodeFormat.ITF;
                        break;
                    case BarcodeType.Codabar:
                        format = ZXing.BarcodeFormat.CODABAR;
                        break;
                    case BarcodeType.Aztec:
                        format = ZXing.BarcodeFormat.AZTEC;
                        break;
                    default:
                        format = ZXing.BarcodeFormat.CODE_128;
                        break;
                }
                
                // Calculate barcode and text dimensions
                // Use fixed padding for barcode content (not user-adjustable)
                float textPadding = 4f; // Fixed 4px padding around barcode content
                float textHeight = 0f;
                
                // Calculate text height if human-readable text is enabled
                if (obj.ShowHumanReadableText)
                {
                    // Text height = font size + padding (top text) or font size + padding (bottom text)
                    textHeight = (float)obj.TextFontSize + (textPadding * 2);
                }
                
                // Calculate available barcode height (total height minus text area)
                float barcodeHeight = (float)obj.Height - textHeight;
                
                // Generate barcode with high resolution for better quality
                var barcodeWidth = (int)(obj.Width * 3); // 3x upscale for higher quality
                var barcodeHeightPx = (int)(barcodeHeight * 3); // Use remaining height for barcode
                barcodeWidth = Math.Max(barcodeWidth, 150); // Higher minimum width for better scanner compatibility
                barcodeHeightPx = Math.Max(barcodeHeightPx, 60); // Higher minimum height for barcode to fit with text
                
                var writer = new ZXing.BarcodeWriterPixelData
                {
                    Format = format,
                    Options = new ZXing.Common.EncodingOptions
                    {
                        Width = barcodeWidth,
                        Height = barcodeHeightPx,
                        Margin = 0,
                        PureBarcode = true
                    }
                };
                
                // Generate barcode pixel data
                var pixelData = writer.Write(obj.BarcodeData);
                
                // Create SKBitmap from pixel data
                using var barcodeImage = new SkiaSharp.SKBitmap(pixelData.Width, pixelData.Height);
                
                // Copy pixel data to bitmap
                var bitmapPixels = barcodeImage.GetPixels();
                System.Runtime.InteropServices.Marshal.Copy(pixelData.Pixels, 0, bitmapPixels, pixelData.Pixels.Length);
                
                // Calculate barcode placement
                float barcodeTop;
                if (obj.ShowHumanReadableText)
                {
                    // Adjust barcode placement based on text position
                    if (obj.TextBelow)
                    {
                        barcodeTop = (float)obj.Y; // Barcode starts at top, text goes below
                    }
                    else
                    {
                        barcodeTop = (float)obj.Y + textHeight; // Barcode starts below text
                    }
                }
                else
                {
                    barcodeTop = (float)obj.Y; // Barcode fills entire height
                }
                
                // Draw barcode using SkiaSharp with high-quality rendering
                var barcodeDestRect = new SkiaSharp.SKRect(
                    (float)obj.X, 
                    barcodeTop, 
                    (float)(obj.X + obj.Width), 
                    barcodeTop + barcodeHeight
                );
                
                // Configure high-quality sampling for barcode rendering
                using var samplingPaint = new SkiaSharp.SKPaint
                {
                    IsAntialias = true,
                    FilterQuality = SkiaSharp.SKFilterQuality.High  // Highest quality filtering
                };
                
                canvas.DrawBitmap(barcodeImage, barcodeDestRect, samplingPaint);
                
                // Draw human readable text if enabled
                if (obj.ShowHumanReadableText)
                {
                    // Use higher quality text drawing
                    using var textPaint = new SkiaSharp.SKPaint
                    {
                        Color = SkiaSharp.SKColor.Parse(obj.TextColor.ToArgbHex().TrimStart('#')),
                        TextSize = (float)obj.TextFontSize,
                        IsAntialias = true,
                        SubpixelText = true,
                        LcdRenderText = true
                    };
                    
                    // Apply text formatting
                    textPaint.Typeface = SkiaSharp.SKTypeface.FromFamilyName(
                        obj.TextFontFamily ?? "Courier New",
                        obj.TextIsBold ? SkiaSharp.SKFontStyleWeight.Bold : SkiaSharp.SKFontStyleWeight.Normal,
                        SkiaSharp.SKFontStyleWidth.Normal,
                        obj.TextIsItalic ? SkiaSharp.SKFontStyleSlant.Italic : SkiaSharp.SKFontStyleSlant.Upright);
                    
                    float availableTextWidth = (float)obj.Width - (textPadding * 2);
                    
                    textPaint.TextAlign = obj.TextAlignment switch
                    {
                        TextAlignmentOption.Center => SkiaSharp.SKTextAlign.Center,
                        TextAlignmentOption.Right => SkiaSharp.SKTextAlign.Right,
                        _ => SkiaSharp.SKTextAlign.Left
                    };
                    
                    // Calculate text position based on alignment
                    float textX = textPaint.TextAlign switch
                    {
                        SkiaSharp.SKTextAlign.Center => (float)(obj.X + obj.Width / 2),
                        SkiaSharp.SKTextAlign.Right => (float)(obj.X + obj.Width - textPadding),
                        _ => (float)obj.X + textPadding
                    };
                    
                    // Position text in the reserved text area based on TextBelow setting
                    float textY;
                    if (obj.TextBelow)
                    {
                        // Text below: position at bottom of barcode component, within text height area
                        textY = (float)(obj.Y + obj.Height - textPadding);
                    }
                    else
                    {
                        // Text above: position in top area
                        textY = (float)obj.Y + (float)obj.TextFontSize + textPadding;
                    }

                    // Clamp text to available text area
                    var barcodeText = obj.BarcodeData;
                    if (obj.TextLetterSpacing > 0)
                    {
                        var width = MeasureTextWithSpacing(barcodeText, textPaint, (float)obj.TextLetterSpacing);
                        if (width > availableTextWidth)
                        {
                            // Find how much text fits
                            var clippedText = "";
                            for (int i = 0; i < barcodeText.Length; i++)
                            {
                                var testText = barcodeText.Substring(0, i + 1);
                                var testWidth = MeasureTextWithSpacing(testText, textPaint, (float)obj.TextLetterSpacing);
                                if (testWidth > availableTextWidth - 20)
                                {
                                    clippedText = barcodeText.Substring(0, Math.Max(0, i - 3)) + "...";
                                    break;
                                }
                            }
                            barcodeText = clippedText;
                        }
                        DrawTextWithSpacing(canvas, barcodeText, textX, textY, textPaint, (float)obj.TextLetterSpacing, obj.TextAlignment);
                    }
                    else
                    {
                        if (textPaint.MeasureText(barcodeText) > availableTextWidth)
                        {
                            while (barcodeText.Length > 0 && textPaint.MeasureText(barcodeText + "...") > availableTextWidth)
                            {
                                barcodeText = barcodeText.Substring(0, barcodeText.Length - 1);
                            }
                            barcodeText += "...";
                        }
                        canvas.DrawText(barcodeText, textX, textY, textPaint);
                    }

                    // Draw underline if enabled
                    if (obj.TextIsUnderline)
                    {
                        float textBlockWidth = obj.TextLetterSpacing > 0 
                            ? MeasureTextWithSpacing(barcodeText, textPaint, (float)obj.TextLetterSpacing)
                            : textPaint.MeasureText(barcodeText);
                        float underlineY = textY + 2f;
                        float startX = textPaint.TextAlign switch
                        {
                            SkiaSharp.SKTextAlign.Center => textX - (textBlockWidth / 2),
                            SkiaSharp.SKTextAlign.Right => textX - textBlockWidth,
                            _ => textX
                        };
                        using var underlinePaint = new SkiaSharp.SKPaint
                        {
                            Color = textPaint.Color,
                            StrokeWidth = 1f,
                            IsAntialias = true
                        };
                        canvas.DrawLine(startX, underlineY, startX + textBlockWidth, underlineY, underlinePaint);
                    }
                }
            }
            catch (Exception)
            {
                // Fallback to placeholder if barcode generation fails
                DrawBarcodePlaceholder(canvas, obj);
            }
        }
        
        private void DrawIMBBarcode(SkiaSharp.SKCanvas canvas, BarcodeLabelObject obj)
        {
            // IMB barcodes need USPS-specific encoding
            var imbEncoder = new USPSIntelligentMailEncoder();
            var barString = imbEncoder.Encode(obj.BarcodeData);
            
            if (string.IsNullOrEmpty(barString))
            {
                DrawBarcodePlaceholder(canvas, obj);
                return;
            }
            
            // IMB consists of 65 bars arranged horizontally
            float barWidth = (float)obj.Width / 65f;
            float thinBarWidth = Math.Max(1, barWidth * 0.6f);
            float barTotalHeight = (float)obj.Height * (obj.ShowHumanReadableText ? 0.75f : 1f); // Leave space for text
            
            // Bar patterns: A=top half, D=bottom half, F=full, T=tracker (center small)
            float barHeight = barTotalHeight * 0.8f;
            float shortBarHeight = barHeight / 3f;  // T bars are 1/3 height, centered
            float twoThirdsBarHeight = barHeight * 2f / 3f;  // A and D bars are 2/3 height
            float yOffset = (float)obj.Y + barTotalHeight * 0.1f;
            
            float centerY = yOffset + barHeight / 2;
            float bottomY = yOffset + barHeight;
            
            using var barPaint = new SkiaSharp.SKPaint
            {
                Color = SkiaSharp.SKColors.Black,
                Style = SkiaSharp.SKPaintStyle.Fill,
                IsAntialias = true
            };
            
            for (int i = 0; i < 65 && i < barString.Length; i++)
            {
                float x = (float)obj.X + i * barWidth + (barWidth - thinBarWidth) / 2;
                float topY;
                float bottomYForBar;
                
                switch (barString[i])
                {
                    case 'F': // Full bar
                        topY = yOffset;
                        bottomYForBar = bottomY;
                        break;
                    case 'A': // Ascender (top half)
                        topY = yOffset;
                        bottomYForBar = yOffset + twoThirdsBarHeight;
                        break;
                    case 'D': // Descender (bottom half)
                        topY = bottomY - twoThirdsBarHeight;
                        bottomYForBar = bottomY;
                        break;
                    case 'T': // Tracker (center, shorter - 1/3 of full height, centered)
                        topY = centerY - shortBarHeight / 2;
                        bottomYForBar = centerY + shortBarHeight / 2;
                        break;
                    default:
                        topY = centerY - shortBarHeight / 2;
                        bottomYForBar = centerY + shortBarHeight / 2;
                        break;
                }
                
                canvas.DrawRect(x, topY, thinBarWidth, bottomYForBar - topY, barPaint);
            }
            
            // Draw human readable text if enabled
            if (obj.ShowHumanReadableText)
            {
                using var textPaint = new SkiaSharp.SKPaint
                {
                    Color = SkiaSharp.SKColors.Black,
                    TextSize = 10f,
                    IsAntialias = true,
                    TextAlign = SkiaSharp.SKTextAlign.Center,
                    Typeface = SkiaSharp.SKTypeface.FromFamilyName("Courier New")
                };
                
                // Use TextBelow property to determine position
                float textX = (float)(obj.X + obj.Width / 2);
                float textY = obj.TextBelow 
                    ? (float)(obj.Y + obj.Height - 4) // Position at bottom with small padding
                    : (float)obj.Y + 12f; // Position above barcode
                
                canvas.DrawText(obj.BarcodeData, textX, textY, textPaint);
            }
        }
        
        private void DrawBarcodePlaceholder(SkiaSharp.SKCanvas canvas, BarcodeLabelObject obj)
        {
            // Draw placeholder rectangle
            using var placeholderPaint = new SkiaSharp.SKPaint();
            placeholderPaint.Color = SkiaSharp.SKColors.LightGray;
            placeholderPaint.Style = SkiaSharp.SKPaintStyle.Fill;
            
            // Draw placeholder rectangle
            var placeholderRect = new SkiaSharp.SKRect(
                (float)obj.X, 
                (float)obj.Y, 
                (float)(obj.X + obj.Width), 
                (float)(obj.Y + obj.Height)
            );
            
            canvas.DrawRect(placeholderRect, placeholderPaint);
            
            // Draw barcode type text
            using var textPaint = new SkiaSharp.SKPaint();
            textPaint.Color = SkiaSharp.SKColors.DarkGray;
            textPaint.TextSize = 10f;
            textPaint.IsAntialias = true;
            textPaint.TextAlign = SkiaSharp.SKTextAlign.Center;
            
            var textX = (float)(obj.X + obj.Width / 2);
            var textY = (float)(obj.Y + obj.Height / 2);
            
            canvas.DrawText($"[{obj.BarcodeType}]", textX, textY, textPaint);
        }
        
        private void DrawImageObject(SkiaSharp.SKCanvas canvas, ImageLabelObject obj)
        {
            if (obj.ImageBytes == null || obj.ImageBytes.Length == 0)
            {
                DrawImagePlaceholder(canvas, obj);
                return;
            }
            
            try
            {
                using var bitmap = SkiaSharp.SKBitmap.Decode(obj.ImageBytes);
                if (bitmap == null)
                {
                    DrawImagePlaceholder(canvas, obj);
                    return;
                }
                
                // Draw image scaled to fit the object bounds
                var destRect = new SkiaSharp.SKRect(
                    (float)obj.X,
                    (float)obj.Y,
                    (float)(obj.X + obj.Width),
                    (float)(obj.Y + obj.Height)
                );
                
                canvas.DrawBitmap(bitmap, destRect);
            }
            catch (Exception ex)
            {
                LanreviaLogHandler.LogHandler.LogError(ex);
                DrawImagePlaceholder(canvas, obj);
            }
        }
        
        private void DrawImagePlaceholder(SkiaSharp.SKCanvas canvas, ImageLabelObject obj)
        {
            // Draw placeholder rectangle
            using var placeholderPaint = new SkiaSharp.SKPaint();
            placeholderPaint.Color = new SkiaSharp.SKColor(240, 240, 240);
            placeholderPaint.Style = SkiaSharp.SKPaintStyle.Fill;
            
            var placeholderRect = new SkiaSharp.SKRect(
                (float)obj.X, 
                (float)obj.Y, 
                (float)(obj.X + obj.Width), 
                (float)(obj.Y + obj.Height)
            );
            
            canvas.DrawRect(placeholderRect, placeholderPaint);
            
            // Draw border
            using var borderPaint = new SkiaSharp.SKPaint();
            borderPaint.Color = SkiaSharp.SKColors.Gray;
            borderPaint.Style = SkiaSharp.SKPaintStyle.Stroke;
            borderPaint.StrokeWidth = 1f;
            
            canvas.DrawRect(placeholderRect, borderPaint);
            
            // Draw "Image" text
            using var textPaint = new SkiaSharp.SKPaint();
            textPaint.Color = SkiaSharp.SKColors.Gray;
            textPaint.TextSize = 12f;
            textPaint.IsAntialias = true;
            textPaint.TextAlign = SkiaSharp.SKTextAlign.Center;
            
            var textX = (float)(obj.X + obj.Width / 2);
            var textY = (float)(obj.Y + obj.Height / 2 + 4);
            
            canvas.DrawText("Image", textX, textY, textPaint);
        }
        
        private void DrawShapeObject(SkiaSharp.SKCanvas canvas, ShapeLabelObject obj)
        {
            // Draw white background for filled shapes
            if (obj.ShapeType != "Line" && obj.FillColor != Microsoft.Maui.Graphics.Colors.Transparent)
            {
                using var shapeBackground = new SkiaSharp.SKPaint();
                shapeBackground.Color = SkiaSharp.SKColors.White;
                shapeBackground.Style = SkiaSharp.SKPaintStyle.Fill;
                var backgroundRect = new SkiaSharp.SKRect((float)obj.X, (float)obj.Y, (float)(obj.X + obj.Width), (float)(obj.Y + obj.Height));
                canvas.DrawRect(backgroundRect, shapeBackground);
            }
            
            using var fillPaint = new SkiaSharp.SKPaint
            {
                Color = SkiaSharp.SKColor.Parse(obj.FillColor.ToArgbHex().TrimStart('#')),
                Style = SkiaSharp.SKPaintStyle.Fill,
                IsAntialias = true
            };
            
            using var strokePaint = new SkiaSharp.SKPaint
            {
                Color = SkiaSharp.SKColor.Parse(obj.StrokeColor.ToArgbHex().TrimStart('#')),
                Style = SkiaSharp.SKPaintStyle.Stroke,
                StrokeWidth = (float)obj.StrokeWidth,
                IsAntialias = true
            };
            
            var rect = new SkiaSharp.SKRect(
                (float)obj.X, 
                (float)obj.Y, 
                (float)(obj.X + obj.Width), 
                (float)(obj.Y + obj.Height)
            );
            
            switch (obj.ShapeType)
            {
                case "Rectangle":
                    if (obj.FillColor != Microsoft.Maui.Graphics.Colors.Transparent)
                    {
                        canvas.DrawRect(rect, fillPaint);
                    }
                    if (obj.StrokeWidth > 0)
                    {
                        canvas.DrawRect(rect, strokePaint);
                    }
                    break;
                    
                case "Ellipse":
                case "Circle":
                    if (obj.FillColor != Microsoft.Maui.Graphics.Colors.Transparent)
                    {
                        canvas.DrawOval(rect, fillPaint);
                    }
                    if (obj.StrokeWidth > 0)
                    {
                        canvas.DrawOval(rect, strokePaint);
                    }
                    break;
                    
                case "Line":
                    // For line, draw diagonal from top-left to bottom-right
                    canvas.DrawLine(
                        (float)obj.X, 
                        (float)obj.Y, 
                        (float)(obj.X + obj.Width), 
                        (float)(obj.Y + obj.Height), 
                        strokePaint
                    );
                    break;
            }
        }
        
        private void DrawCounterObject(SkiaSharp.SKCanvas canvas, CounterLabelObject obj)
        {
            // Draw white background
            using var bgPaint = new SkiaSharp.SKPaint();
            bgPaint.Color = SkiaSharp.SKColors.White;
            bgPaint.Style = SkiaSharp.SKPaintStyle.Fill;
            canvas.DrawRect((float)obj.X, (float)obj.Y, (float)obj.Width, (float)obj.Height, bgPaint);
            
            using var paint = new SkiaSharp.SKPaint
            {
                Color = SkiaSharp.SKColors.Black,
                TextSize = (float)obj.FontSize,
                IsAntialias = true,
                Typeface = SkiaSharp.SKTypeface.FromFamilyName(obj.FontFamily, obj.IsBold ? SkiaSharp.SKFontStyleWeight.Bold : SkiaSharp.SKFontStyleWeight.Normal, SkiaSharp.SKFontStyleWidth.Normal, SkiaSharp.SKFontStyleSlant.Upright)
            };
            
            paint.TextAlign = obj.TextAlignment switch
            {
                TextAlignmentOption.Center => SkiaSharp.SKTextAlign.Center,
                TextAlignmentOption.Right => SkiaSharp.SKTextAlign.Right,
                _ => SkiaSharp.SKTextAlign.Left
            };
            float x = paint.TextAlign switch
            {
                SkiaSharp.SKTextAlign.Center => (float)(obj.X + obj.Width / 2),
                SkiaSharp.SKTextAlign.Right => (float)(obj.X + obj.Width - 4),
                _ => (float)obj.X + 4
            };
            float y = (float)(obj.Y + obj.Height / 2 + obj.FontSize / 3);
            
            canvas.DrawText(obj.FormattedValue, x, y, paint);
        }
        
        private void DrawDateTimeObject(SkiaSharp.SKCanvas canvas, DateTimeLabelObject obj)
        {
            // Draw white background
            using var bgPaint = new SkiaSharp.SKPaint();
            bgPaint.Color = SkiaSharp.SKColors.White;
            bgPaint.Style = SkiaSharp.SKPaintStyle.Fill;
            canvas.DrawRect((float)obj.X, (float)obj.Y, (float)obj.Width, (float)obj.Height, bgPaint);
            
            using var paint = new SkiaSharp.SKPaint
            {
                Color = SkiaSharp.SKColors.Black,
                TextSize = (float)obj.FontSize,
                IsAntialias = true,
                Typeface = SkiaSharp.SKTypeface.FromFamilyName(obj.FontFamily)
            };
            
            paint.TextAlign = obj.TextAlignment switch
            {
                TextAlignmentOption.Center => SkiaSharp.SKTextAlign.Center,
                TextAlignmentOption.Right => SkiaSharp.SKTextAlign.Right,
                _ => SkiaSharp.SKTextAlign.Left
            };
            float x = paint.TextAlign switch
            {
                SkiaSharp.SKTextAlign.Center => (float)(obj.X + obj.Width / 2),
                SkiaSharp.SKTextAlign.Right => (float)(obj.X + obj.Width - 4),
                _ => (float)obj.X + 4
            };
            float y = (float)(obj.Y + obj.Height / 2 + obj.FontSize / 3);
            
            canvas.DrawText(obj.FormattedDateTime, x, y, paint);
        }
        
        private void DrawAddressObject(SkiaSharp.SKCanvas canvas, AddressLabelObject obj)
        {
            // Draw white background
            using var bgPaint = new SkiaSharp.SKPaint();
            bgPaint.Color = SkiaSharp.SKColors.White;
            bgPaint.Style = SkiaSharp.SKPaintStyle.Fill;
            canvas.DrawRect((float)obj.X, (float)obj.Y, (float)obj.Width, (float)obj.Height, bgPaint);
            
            using var paint = new SkiaSharp.SKPaint
            {
                Color = SkiaSharp.SKColors.Black,
                TextSize = (float)obj.FontSize,
                IsAntialias = true,
                Typeface = SkiaSharp.SKTypeface.FromFamilyName(
                    obj.FontFamily,
                    obj.IsBold ? SkiaSharp.SKFontStyleWeight.Bold : SkiaSharp.SKFontStyleWeight.Normal,
                    SkiaSharp.SKFontStyleWidth.Normal,
                    obj.IsItalic ? SkiaSharp.SKFontStyleSlant.Italic : SkiaSharp.SKFontStyleSlant.Upright)
            };
            
            paint.TextAlign = obj.TextAlignment switch
            {
                TextAlignmentOption.Center => SkiaSharp.SKTextAlign.Center,
                TextAlignmentOption.Right => SkiaSharp.SKTextAlign.Right,
                _ => SkiaSharp.SKTextAlign.Left
            };
            
            // Generate Intelligent Mail Barcode if enabled
            float barcodeHeight = 0;
            SkiaSharp.SKBitmap barcodeBitmap = null;
            
            if (obj.ShowIntelligentMailBarcode && !string.IsNullOrEmpty(obj.ZipCode))
            {
                var imbData = USPSIntelligentMailEncoder.GenerateDataFromAddress(
                    obj.ImbBarcodeId, obj.ImbServiceType, obj.ImbMailerId, obj.ImbSerialNumber, obj.ZipCode);
                
                if (!string.IsNullOrEmpty(imbData))
                {
                    barcodeHeight = 35f; // Height for barcode bars
                    var encoder = new USPSIntelligentMailEncoder();
                    var barString = encoder.Encode(imbData);
                    
                    if (!string.IsNullOrEmpty(barString))
                    {
                        barcodeBitmap = GenerateIMBBitmap(barString, (int)obj.Width, (int)barcodeHeight);
                    }
                }
            }
            
            // Calculate text position based on barcode placement
            float textStartY = (float)obj.Y;
            float barcodeY = (float)obj.Y;
            
            if (barcodeBitmap != null)
            {
                if (obj.BarcodeAbove)
                {
                    // Barcode above address
                    barcodeY = (float)obj.Y;
                    textStartY = (float)obj.Y + barcodeHeight + 4; // 4px padding
                }
                else
                {
                    // Barcode below address
                    textStartY = (float)obj.Y;
                    barcodeY = (float)(obj.Y + obj.Height - barcodeHeight);
                }
                
                // Draw barcode
                canvas.DrawBitmap(barcodeBitmap, (float)obj.X, barcodeY);
            }
            
            // Handle multi-line text with line spacing
            var lines = obj.FormattedAddress.Split('\n');
            var lineHeight = (float)(obj.FontSize * obj.LineSpacing);
            
            float x = paint.TextAlign switch
            {
                SkiaSharp.SKTextAlign.Center => (float)(obj.X + obj.Width / 2),
                SkiaSharp.SKTextAlign.Right => (float)(obj.X + obj.Width - 4),
                _ => (float)obj.X + 4
            };
            float y = textStartY + (float)obj.FontSize + 4; // Start with padding
            
            for (int i = 0; i < lines.Length; i++)
            {
                // Draw text line
                canvas.DrawText(lines[i], x, y, paint);
                
                // Draw underline if enabled (only for first line)
                if (obj.IsUnderline && i == 0)
                {
                    var textWidth = paint.MeasureText(lines[i]);
                    var underlineY = y + 2;
                    var startX = paint.TextAlign switch
                    {
                        SkiaSharp.SKTextAlign.Center => x - (textWidth / 2),
                        SkiaSharp.SKTextAlign.Right => x - textWidth,
                        _ => x
                    };
                    
                    using var underlinePaint = new SkiaSharp.SKPaint
                    {
                        Color = paint.Color,
                        StrokeWidth = 1f,
                        IsAntialias = true
                    };
                    
                    canvas.DrawLine(startX, underlineY, startX + textWidth, underlineY, underlinePaint);
                }
                
                y += lineHeight;
            }
            
            // Clean up
            barcodeBitmap?.Dispose();
        }
        
        private SkiaSharp.SKBitmap GenerateIMBBitmap(string barString, int width, int height)
        {
            // Create IMB bitmap similar to other barcode types
            var bitmap = new SkiaSharp.SKBitmap(width, height, false);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            
            // Clear to white
            canvas.Clear(SkiaSharp.SKColors.White);
            
            // Calculate bar dimensions
            // IMB uses 65 bars across the width
            float barWidth = width / 65f;
            float thinBarWidth = Math.Max(1, barWidth * 0.6f);
            
            // Bar patterns: A=top half, D=bottom half, F=full, T=tracker (center small)
            float barHeight = height * 0.8f;
            float shortBarHeight = barHeight / 3f;  // T bars are 1/3 height, centered
            float twoThirdsBarHeight = barHeight * 2f / 3f;  // A and D bars are 2/3 height
            float yOffset = height * 0.1f;
            
            float centerY = yOffset + barHeight / 2;
            float bottomY = yOffset + barHeight;
            
            using var barPaint = new SkiaSharp.SKPaint
            {
                Color = SkiaSharp.SKColors.Black,
                Style = SkiaSharp.SKPaintStyle.Fill,
                IsAntialias = true
            };
            
            // Draw bars
            for (int i = 0; i < 65 && i < barString.Length; i++)
            {
                float x = i * barWidth + (barWidth - thinBarWidth) / 2;
                float topY;
                float bottomYForBar;
                
                switch (barString[i])
                {
                    case 'F': // Full bar
                        topY = yOffset;
                        bottomYForBar = bottomY;
                        break;
                    case 'A': // Ascender (top half)
                        topY = yOffset;
                        bottomYForBar = yOffset + twoThirdsBarHeight;
                        break;
                    case 'D': // Descender (bottom half)
                        topY = bottomY - twoThirdsBarHeight;
                        bottomYForBar = bottomY;
                        break;
                    case 'T': // Tracker (center, shorter - 1/3 of full height, centered)
                        topY = centerY - shortBarHeight / 2;
                        bottomYForBar = centerY + shortBarHeight / 2;
                        break;
                    default:
                        topY = centerY - shortBarHeight / 2;
                        bottomYForBar = centerY + shortBarHeight / 2;
                        break;
                }
                
                canvas.DrawRect(x, topY, thinBarWidth, bottomYForBar - topY, barPaint);
            }
            
            return bitmap;
        }

        public async Task<bool> PrintPreviewAsync(LabelDocument label)
        {
            return await PrintLabelAsync(label, 1);
        }

        public async Task<bool> PrintBatchLabelsAsync(List<LabelDocument> labels)
        {
            if (labels == null || labels.Count == 0)
                return false;

            try
            {
                // Track feature usage for analytics
                var analyticsService = MauiProgram.Services?.GetService<ZohoAnalyticsService>();
                analyticsService?.IncrementFeatureUsage(FeatureUsageType.BatchPrinting, labels.Count);

                return await PrintBatchLabelsMacAsync(labels);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
