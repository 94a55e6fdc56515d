/*
 * Drives the built app through printing, print preview, update download and analytics upload, and
 * checks what reaches the files or servers. A module initializer points print output at a
 * temporary folder and analytics at a local server from ZohoAnalyticsStandIn, which collects the
 * rows it receives in Rows. Print tests snapshot the folder before acting and treat only new files
 * as pages, then read them with SkiaSharp and measure them with Pixels and Dark. Every test here
 * belongs to the App collection, because they share the app's static state, environment variables
 * and preferences.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using JalveDex.Models;
using JalveDex.Services;
using JalveDex.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using SkiaSharp;
using Xunit;
using ZXing;

namespace JalveDex.Tests;

// Tests that use the app's container and host share its static state: they run one at a time, alone
[CollectionDefinition("App", DisableParallelization = true)]
public class AppCollection;

[Collection("App")]
public class PrintAndAnalyticsTests
{
    /// <summary>
    /// One folder serves the whole run, and every print test adds pages to it.
    /// </summary>
    private static readonly string PrintDir = Directory.CreateTempSubdirectory("jalvedex-print-").FullName;
    /// <summary>
    /// The local analytics server fills this list as rows arrive, and all tests share it.
    /// </summary>
    private static readonly List<ZohoAnalyticsStandIn.Row> Rows = new();

    // Every test of this assembly prints into PrintDir and uploads analytics to a Zoho stand-in of its own
    [ModuleInitializer]
    internal static void UseStandIns()
    {
        // Printed pages are written to this folder as image files.
        Environment.SetEnvironmentVariable("JALVEDEX_PRINT_DIR", PrintDir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(PrintDir, true);
        var zoho = ZohoAnalyticsStandIn.Create(0, Rows);
        // A module initializer cannot be async, so the test waits for the server start
        // synchronously.
        zoho.StartAsync().GetAwaiter().GetResult();
        // The accounts address and the analytics address both point at the same local server.
        Environment.SetEnvironmentVariable("JALVEDEX_ZOHO_ACCOUNTS_URL", zoho.Urls.First());
        Environment.SetEnvironmentVariable("JALVEDEX_ZOHO_ANALYTICS_URL", zoho.Urls.First());
    }

    /// <summary>
    /// Sets position and size in one step and returns the same object so calls can be chained.
    /// </summary>
    private static T Place<T>(T obj, double x, double y, double width, double height) where T : LabelObject
    {
        (obj.X, obj.Y, obj.Width, obj.Height) = (x, y, width, height);
        return obj;
    }

    // A rectangle of the label (screen pixels) on a Letter page printed at 300 dpi, label centred
    private static uint[] Pixels(SKBitmap page, LabelSize size, double x, double y, double width, double height)
    {
        // Screen pixels count 96 per inch and the page is 2550 by 3300, which is 8.5 by 11 inches
        // at 300 dpi; for a 4-inch-wide label, left is (2550 - 1200) / 2 = 675 plus x times 3.125,
        // so x = 20 starts at column 737.
        double scale = 300 / 96.0, left = (2550 - size.WidthInches * 300) / 2 + x * scale, top = (3300 - size.HeightInches * 300) / 2 + y * scale;
        // Pixels are read row by row, then column by column, so two rectangles of the same size
        // compare pixel for pixel.
        return (from py in Enumerable.Range((int)top, (int)(height * scale))
                from px in Enumerable.Range((int)left, (int)(width * scale))
                select (uint)page.GetPixel(px, py)).ToArray();
    }

    // A local address and port that nothing listens on
    private static string FreeEndpoint()
    {
        // Port 0 lets the system pick a free port, which is read back and then released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var endpoint = listener.LocalEndpoint.ToString()!;
        // Once the listener stops, nothing listens on that port until a test binds it.
        listener.Stop();
        return endpoint;
    }

    /// <summary>
    /// Counts pixels whose red channel is below 96, so black text and bars count and a white
    /// background does not.
    /// </summary>
    private static int Dark(uint[] pixels) => pixels.Count(p => new SKColor(p).Red < 96);

    [Fact]
    public async Task PrintingTwoSelectedAddressesWritesTwoPagesOfTheLabel()
    {
        var vm = MauiProgram.CreateMauiApp().Services.GetRequiredService<MainViewModel>();
        await vm.InitializeAsync();
        var size = LabelSize.GetDefaultSizes()[1];
        // Pixels uses the same size to find the label on the page.
        vm.ChangeLabelSizeCommand.Execute(size);
        vm.AddTextObjectCommand.Execute(null);
        // Each Add command selects the new object, which is then placed and filled in.
        Place((TextLabelObject)vm.SelectedObject!, 20, 20, 200, 40).Content = "HELLO";
        // Vertical text at the top left of a box wider than high stays in its box
        vm.AddTextObjectCommand.Execute(null);
        var vertical = Place((TextLabelObject)vm.SelectedObject!, 250, 20, 120, 40);
        (vertical.Content, vertical.IsVertical, vertical.TextAlignment, vertical.VerticalAlignment) = ("HI", true, TextAlignmentOption.Left, VerticalAlignmentOption.Top);
        vm.AddBarcodeObjectCommand.Execute(null);
        Place((BarcodeLabelObject)vm.SelectedObject!, 20, 100, 300, 120).BarcodeData = "JD-4242";
        vm.AddAddressObjectCommand.Execute(null);
        var address = Place(vm.SelectedObject!, 20, 300, 340, 150);
        // Two selected address rows are given to the address object, and the test expects one
        // printed page per row.
        vm.SelectedAddressMap[address.Id] =
        [
            new() { Index = 0, Name = "Ann Lee", Address1 = "1 Elm St", City = "Austin", State = "TX", ZipCode = "78701", IsSelected = true },
            new() { Index = 1, Name = "Bo Ray", Address1 = "22 Oak Ave", City = "Salem", State = "OR", ZipCode = "97301", IsSelected = true },
        ];
        vm.UpdatePrintCopies();
        // Files already in the shared folder are noted, so only pages from this print are counted.
        var earlier = Directory.GetFiles(PrintDir);

        await vm.PrintCommand.ExecuteAsync(null);

        // Only files new since the snapshot are kept, sorted by path so that page order is stable.
        var pages = Directory.GetFiles(PrintDir).Except(earlier).Order().Select(SKBitmap.Decode).ToList();
        Assert.Equal(2, pages.Count);
        foreach (var page in pages)
        {
            // The whole page is scanned, reading SkiaSharp's pixel bytes as BGRA32.
            var read = new BarcodeReaderGeneric().Decode(new RGBLuminanceSource(page.Bytes, page.Width, page.Height, RGBLuminanceSource.BitmapFormat.BGRA32));
            Assert.Equal(("JD-4242", BarcodeFormat.CODE_128), (read?.Text, read?.BarcodeFormat));
            Assert.True(Dark(Pixels(page, size, 20, 20, 200, 40)) > 500);
            // The vertical text must leave ink inside its own box.
            Assert.True(Dark(Pixels(page, size, 250, 20, 120, 40)) > 50);
            // No ink may appear in the 20 pixels above the vertical text's box or in the 40 below
            // it.
            Assert.Equal(0, Dark(Pixels(page, size, 250, 0, 120, 20)) + Dark(Pixels(page, size, 250, 60, 120, 40)));
            // Nothing may be drawn in the 100 pixels below the address box, which ends at 450.
            Assert.Equal(0, Dark(Pixels(page, size, 20, 460, 340, 100)));
        }
        // The fixed text is identical on both pages while the address area differs, so each page
        // carries its own address.
        Assert.Equal(Pixels(pages[0], size, 20, 20, 200, 40), Pixels(pages[1], size, 20, 20, 200, 40));
        Assert.NotEqual(Pixels(pages[0], size, 20, 300, 340, 150), Pixels(pages[1], size, 20, 300, 340, 150));
    }

    [Fact]
    public async Task PrintingALabelInCopiesGivesAPageEachWithItsLinesBrokenOnce()
    {
        var print = MauiProgram.CreateMauiApp().Services.GetRequiredService<IPrintService>();
        print.SelectedPrinter = new PrinterInfo { Name = "Office", IsConnected = true };
        var label = new LabelDocument { Size = LabelSize.GetDefaultSizes()[1] };
        label.AddObject(Place(new TextLabelObject { Content = "AB\r\nCD" }, 8, 10, 100, 100));
        // The same text sits side by side, once with Windows line breaks and once with Unix line
        // breaks.
        label.AddObject(Place(new TextLabelObject { Content = "AB\nCD" }, 152, 10, 100, 100));
        var earlier = Directory.GetFiles(PrintDir);

        Assert.True(await print.PrintLabelAsync(label, 2));

        var pages = Directory.GetFiles(PrintDir).Except(earlier).Select(SKBitmap.Decode).ToList();
        Assert.Equal(2, pages.Count);
        // Reads a 312 by 312 block, 100 screen pixels times 3.125, from page 0 with no centring
        // offset; top 10 becomes row 31, and x values 8 and 152 become columns 25 and 475.
        uint[] Box(double x) => (from py in Enumerable.Range(31, 312) from px in Enumerable.Range((int)(x * 300 / 96), 312) select (uint)pages[0].GetPixel(px, py)).ToArray();
        Assert.True(Dark(Box(8)) > 0);
        // Both boxes must match pixel for pixel, so a CR LF pair breaks the line once, like a lone
        // LF.
        Assert.Equal(Box(152), Box(8));
    }

    [Fact]
    public async Task PrintPreviewWithNoPrinterConnectedFails()
    {
        // CUPS on a closed local port lists no printer
        var closed = FreeEndpoint();
        // The variable is set before the app is built and initialized so the printer list is read
        // from the closed port, and it is cleared afterwards for the other tests.
        Environment.SetEnvironmentVariable("CUPS_SERVER", closed);
        var services = MauiProgram.CreateMauiApp().Services;
        var vm = services.GetRequiredService<MainViewModel>();
        await vm.InitializeAsync();
        Environment.SetEnvironmentVariable("CUPS_SERVER", null);
        var earlier = Directory.GetFiles(PrintDir);

        Assert.DoesNotContain(vm.AvailablePrinters, p => p.IsConnected);
        // Preview fails, and no page is written.
        Assert.False(await services.GetRequiredService<IPrintService>().PrintPreviewAsync(vm.CurrentLabel!));
        Assert.Equal(earlier, Directory.GetFiles(PrintDir));
    }

    [Fact]
    public async Task UpdateDownloadOfAFileAlreadyPartlyThereIsTheServersFileWhenTheServerSendsItWhole()
    {
        // An update server that ignores the range asked for and sends the whole file
        var url = $"http://{FreeEndpoint()}/JalveDex.zip";
        // The listener serves the folder part of the url, bound to the free port.
        using var server = new HttpListener { Prefixes = { url.Replace("JalveDex.zip", "") } };
        server.Start();
        // Answers the first request with the whole body, without setting a length, whatever range
        // was asked for.
        _ = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            await context.Response.OutputStream.WriteAsync("NEW INSTALLER"u8.ToArray());
            context.Response.Close();
        });
        MauiProgram.CreateMauiApp();
        var path = Path.Combine(Directory.CreateTempSubdirectory("jalvedex-update-").FullName, "JalveDex.zip");
        // A partial file is left in place, so a download that appended to it would read OLD
        // followed by the new text.
        File.WriteAllText(path, "OLD");

        // The server gives no length: the end of the download is still reported
        var progress = new ReportedProgress();
        await JalveDex.Core.AppManager.DownloadFile(url, path, progress);

        // The expected result depends on the network access MAUI reports: with internet, the file
        // must hold exactly the server's bytes and the last progress must be 1.0; without it, the
        // download must be flagged as failed.
        if (Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet)
            Assert.Equal(("NEW INSTALLER", 1.0), (File.ReadAllText(path), progress.Last()));
        else
            Assert.True(JalveDex.Core.AppManager.DownloadFailed);
    }

    /// <summary>
    /// Keeps every reported value in order, so Last gives the final one.
    /// </summary>
    private sealed class ReportedProgress : List<double>, IProgress<double>
    {
        public void Report(double value) => Add(value);
    }

    [Fact]
    public async Task UploadSendsTheCountersUnlessDataPrivacyForbidsIt()
    {
        var services = MauiProgram.CreateMauiApp().Services;
        var vm = services.GetRequiredService<MainViewModel>();
        var analytics = services.GetRequiredService<ZohoAnalyticsService>();
        var settings = services.GetRequiredService<SettingService>();
        var counts = analytics.AnalyticsData.ObjectCounts;
        // Later values are checked against these starting counts.
        var (texts, barcodes) = (counts.TextObjects, counts.BarcodeObjects);
        vm.AddTextObjectCommand.Execute(null);
        vm.AddTextObjectCommand.Execute(null);
        vm.AddBarcodeObjectCommand.Execute(null);
        // The last report went out eight days ago, more than the weekly interval
        Preferences.Default.Set("pref_zoho_analytics_date", DateTime.Now.AddDays(-8).ToString("yyyy-MM-dd HH:mm:ss"));
        // Rows received before this point are skipped, so only this test's upload is checked.
        int sent = Rows.Count;

        // With data privacy off, no row is sent.
        settings.DataPrivacyStatus = false;
        await analytics.UploadAnalyticsAsync();
        Assert.Equal(sent, Rows.Count);

        settings.DataPrivacyStatus = true;
        await analytics.UploadAnalyticsAsync();
        // With it on, exactly one row arrives, carrying the two texts and one barcode added above
        // and the 8 days since the stored date.
        var row = Assert.Single(Rows.Skip(sent)).Columns;
        Assert.Equal((texts + 2, barcodes + 1, "8"), ((int)row["objectCounts.textObjects"]!, (int)row["objectCounts.barcodeObjects"]!, (string?)row["daysSinceLastUpload"]));

        // A text added while the next upload is under way is kept for the one after
        var url = $"http://{FreeEndpoint()}/";
        // A second local server adds a text while the upload request is still open, then answers
        // with an empty response.
        using var slowZoho = new HttpListener { Prefixes = { url } };
        slowZoho.Start();
        _ = Task.Run(async () =>
        {
            var context = await slowZoho.GetContextAsync();
            vm.AddTextObjectCommand.Execute(null);
            context.Response.Close();
        });
        // The date is set back again so the weekly interval has passed for this upload as well.
        Preferences.Default.Set("pref_zoho_analytics_date", DateTime.Now.AddDays(-8).ToString("yyyy-MM-dd HH:mm:ss"));
        var zohoUrl = Environment.GetEnvironmentVariable("JALVEDEX_ZOHO_ANALYTICS_URL");
        // Uploads go to the slow server for now, and the address is restored in finally so later
        // uploads reach the usual server.
        Environment.SetEnvironmentVariable("JALVEDEX_ZOHO_ANALYTICS_URL", url);
        try
        {
            await analytics.UploadAnalyticsAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("JALVEDEX_ZOHO_ANALYTICS_URL", zohoUrl);
        }
        // After the upload, the counters hold only what came in during it: the text added by the
        // server's handler, with the barcode count cleared.
        Assert.Equal((1, 0), (analytics.AnalyticsData.ObjectCounts.TextObjects, analytics.AnalyticsData.ObjectCounts.BarcodeObjects));
    }
}
