/*
 * Checks that labels, label sizes, templates, recent-file lists and barcode images come back
 * intact from saving, copying and generating. The label and template tests build the same seven
 * objects with OneOfEachKind. They save or convert them, read them back through fresh service
 * instances, and compare every public property through Props, skipping the names in NotInFile or
 * those passed per call. All storage lands under a temporary HOME, which a module initializer sets
 * before any test runs. The barcode theory parses the generated BMP by hand and hands the pixels
 * to ZXing to decode.
 */
using System.Runtime.CompilerServices;
using JalveDex.Models;
using JalveDex.Services;
using JalveDex.ViewModels;
using Microsoft.Maui.Graphics;
using Xunit;
using ZXing;

namespace JalveDex.Tests;

public class LabelJobTests
{
    // Every test of this assembly runs with a temporary home folder, so nothing touches the real one
    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        // CreateTempSubdirectory makes a new, uniquely named folder, so separate test runs do not
        // share settings or files.
        var home = Directory.CreateTempSubdirectory("jalvedex-home-").FullName;
        // Paths the services build from HOME now point into this folder.
        Environment.SetEnvironmentVariable("HOME", home);
        // The folder is deleted recursively when the process exits, taking every file the tests
        // wrote with it.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(home, true);
        // On Linux the XDG variables take precedence over HOME for config, data and documents
        // locations, so clearing them makes those locations fall back under the temporary HOME.
        foreach (var name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_DOCUMENTS_DIR" })
            Environment.SetEnvironmentVariable(name, null);
    }

    /// <summary>
    /// This is read when the class is first used, after the module initializer has run, so it holds
    /// the temporary folder.
    /// </summary>
    private static readonly string Home = Environment.GetEnvironmentVariable("HOME")!;

    // Properties a .lbl file does not hold
    private static readonly string[] NotInFile =
        { "IsSelected", "ImageSource", "BarcodeImageSource", "ManualBarcodeData", "AvailableColumns", "AllRowsData", "PreviewData" };

    /// <summary>
    /// Builds the view model with real services; the label and file services come from the caller
    /// so the test keeps its own references to them.
    /// </summary>
    private static MainViewModel NewViewModel(ILabelService labels, IFileService files) =>
        new(labels, new PrintService(), new TemplateService(files), files, new LabelSizeService());

    /// <summary>
    /// Maps each public property name to its value by reflection, minus the skipped names, so
    /// Assert.Equivalent can compare two objects property by property and any new property is
    /// compared without changing the tests.
    /// </summary>
    private static Dictionary<string, object?> Props(object source, params string[] skip) =>
        source.GetType().GetProperties().Where(p => !skip.Contains(p.Name)).ToDictionary(p => p.Name, p => p.GetValue(source));

    /// <summary>
    /// Returns seven objects, one of each kind, with most of their properties filled in, so a
    /// property lost on save or copy shows up as a mismatch.
    /// </summary>
    private static List<LabelObject> OneOfEachKind()
    {
        var objects = new List<LabelObject>
        {
            new TextLabelObject { Content = "Hello", FontFamily = "Courier New", FontSize = 18, IsBold = true, IsItalic = true, IsUnderline = true,
                TextColor = Color.FromArgb("#FF112233"), BackgroundColor = Color.FromArgb("#00FFFFFF"), TextAlignment = TextAlignmentOption.Right,
                VerticalAlignment = VerticalAlignmentOption.Bottom, LetterSpacing = 1.5, IsVertical = true, ShowBorder = true },
            new BarcodeLabelObject { BarcodeType = BarcodeType.QRCode, BarcodeData = "ABC-123", BarcodeSize = "Large", ShowHumanReadableText = false,
                TextBelow = false, TextFontFamily = "Arial", TextFontSize = 11, TextIsBold = true, TextIsItalic = true, TextIsUnderline = true,
                TextColor = Color.FromArgb("#FF445566"), TextAlignment = TextAlignmentOption.Left, TextLetterSpacing = 2,
                Alignment = TextAlignmentOption.Right, UseDataSource = true, DataSourcePath = "sample", DataSourceColumn = "SKU" },
            new ImageLabelObject { ImagePath = "logo.png", MaintainAspectRatio = false, OriginalWidth = 40, OriginalHeight = 20, ImageBytes = new byte[] { 1, 2, 3 } },
            new ShapeLabelObject { ShapeType = "Ellipse", FillColor = Color.FromArgb("#80102030"), StrokeColor = Color.FromArgb("#FF0000FF"), StrokeWidth = 3 },
            new CounterLabelObject { StartValue = 5, CurrentValue = 7, Increment = 2, LabelsPerNumber = 3, Digits = 4, FormatOption = "0001 (4 digits)",
                Prefix = "No.", Suffix = "-A", FontFamily = "Arial", FontSize = 20, IsBold = false, TextAlignment = TextAlignmentOption.Left },
            new DateTimeLabelObject { DateFormat = "YYYY-MM-DD", IncludeTime = true, TimeFormat = "HH:mm", FontFamily = "Arial", FontSize = 9,
                UseCurrentDateTime = false, FixedDateTime = new DateTime(2024, 5, 6, 7, 8, 9), TextAlignment = TextAlignmentOption.Right },
            new AddressLabelObject { Name = "Ann Lee", AddressLine1 = "1 Elm St", AddressLine2 = "Suite 2", City = "Austin", State = "TX", ZipCode = "78701",
                Country = "USA", FontFamily = "Times", FontSize = 10, IsBold = true, IsItalic = true, IsUnderline = true,
                TextAlignment = TextAlignmentOption.Center, LineSpacingOption = "Double", LineSpacing = 2, ShowIntelligentMailBarcode = true,
                BarcodeAbove = true, ImbBarcodeId = "01", ImbServiceType = "234", ImbMailerId = "567094", ImbSerialNumber = "987654321",
                ImbAutoIncrementSerial = false, DataSourcePath = "sample", DataSourceRows = new List<int> { 0, 2 } },
        };
        // Gives each object its own position and size: index 0 gets X 10.5, Y 20, 120 by 40, and
        // index 6 gets X 16.5, Y 26, 126 by 46; the half pixel checks that fractions survive.
        for (int i = 0; i < objects.Count; i++)
        {
            objects[i].X = 10.5 + i;
            objects[i].Y = 20 + i;
            objects[i].Width = 120 + i;
            objects[i].Height = 40 + i;
            objects[i].Rotation = 90;
            objects[i].IsLocked = true;
        }
        return objects;
    }

    [Fact]
    public async Task SavedLabelOpensWithEveryProperty()
    {
        var service = new LabelService();
        // Size index 1 of the built-in list is also the size the print tests use.
        var label = service.CreateNewLabel(LabelSize.GetDefaultSizes()[1]);
        label.Name = "Round trip";
        // Label-level values are changed too, so the label comparison below covers them.
        label.ShowBorder = true;
        label.BackgroundColor = Color.FromArgb("#FFEEDDCC");
        label.PrintCopies = 3;
        label.Size.MarginTop = 0.25;
        label.Size.CornerRadius = 8;
        foreach (var obj in OneOfEachKind())
            service.AddObject(obj);

        var path = Path.Combine(Home, "round-trip.lbl");
        Assert.True(await service.SaveLabelAsync(label, path));
        // A new LabelService opens the file, so every value must come from the file and not from
        // the saving instance.
        var opened = await new LabelService().OpenLabelAsync(path);

        Assert.NotNull(opened);
        // Objects are left out here and compared pair by pair below, where each object can skip
        // NotInFile.
        Assert.Equivalent(Props(label, "Objects", "ModifiedAt"), Props(opened, "Objects", "ModifiedAt"));
        Assert.Equal(7, opened.Objects.Count);
        // Zip pairs objects by index, so this also checks that the file keeps object order.
        foreach (var (saved, read) in label.Objects.Zip(opened.Objects))
            Assert.Equivalent(Props(saved, NotInFile), Props(read, NotInFile));
    }

    [Fact]
    public void LabelSizeChangesAreKeptAfterRestart()
    {
        // Adds a custom size and renames a built-in one, then reads the sizes through a second
        // service to see that both changes were stored.
        var sizes = new LabelSizeService();
        var mine = new LabelSize { Name = "Mine", WidthInches = 3, HeightInches = 2 };
        sizes.AddCustomSize(mine);
        var builtIn = sizes.GetAllLabelSizes().First(s => !s.IsCustom);
        sizes.RenameSize(builtIn, "My address");

        var reloaded = new LabelSizeService().GetAllLabelSizes();
        // Assert.Single fails on zero or several matches, so the custom size must be stored
        // exactly once.
        var kept = Assert.Single(reloaded, s => s.Name == "Mine");
        Assert.Equal((mine.Id, 3.0, 2.0, true), (kept.Id, kept.WidthInches, kept.HeightInches, kept.IsCustom));
        // The renamed built-in size is looked up by Id, since its name has changed.
        Assert.Equal("My address", reloaded.Single(s => s.Id == builtIn.Id).Name);
    }

    [Fact]
    public async Task TemplateMadeFromLabelGivesTheLabelBack()
    {
        var templates = new TemplateService(new FileService());
        var label = new LabelDocument { Name = "Source" };
        foreach (var obj in OneOfEachKind())
            label.AddObject(obj);
        // Turns the label into a user template named Shelf tag; the template is then read back
        // from the list and a label is built from it.
        await templates.CreateTemplateFromLabelAsync(label, "Shelf tag");

        var stored = Assert.Single(await templates.GetUserTemplatesAsync(), t => t.Name == "Shelf tag");
        var fromTemplate = await templates.CreateLabelFromTemplateAsync(stored);

        // The label built from the template is named New plus the template name, keeps the source
        // size Id and carries all seven objects.
        Assert.Equal(("New Shelf tag", label.Size.Id, 7), (fromTemplate.Name, fromTemplate.Size.Id, fromTemplate.Objects.Count));
        // Id and ImageSource are skipped, so copies may carry new Ids while every other property
        // must match.
        foreach (var (original, copy) in label.Objects.Zip(fromTemplate.Objects))
            Assert.Equivalent(Props(original, "Id", "ImageSource"), Props(copy, "Id", "ImageSource"));

        // A second template of the same name is kept beside it; a renamed one is kept once, under its new name
        var other = (await templates.CreateTemplateFromLabelAsync(new LabelDocument { Name = "Other" }, "Shelf tag"))!;
        // Two templates now share one name, so names do not act as keys.
        Assert.Equal(2, (await templates.GetUserTemplatesAsync()).Count(t => t.Name == "Shelf tag"));
        other.Name = "Bin tag";
        await templates.SaveTemplateAsync(other);
        // Saving the renamed template updates its entry, found by Id, instead of adding another
        // one.
        Assert.Equal("Bin tag", Assert.Single(await templates.GetUserTemplatesAsync(), t => t.Id == other.Id).Name);

        // A template whose file cannot be written is not given back as made
        Assert.Null(await templates.CreateTemplateFromLabelAsync(label, new string('x', 300)));

        // Exactly one built-in template is in the Shipping category; its label holds an address
        // object and then a barcode, in that order.
        var shipping = (await templates.GetBuiltInTemplatesAsync()).Single(t => t.Category == "Shipping");
        Assert.Equal(new[] { LabelObjectType.Address, LabelObjectType.Barcode },
            (await templates.CreateLabelFromTemplateAsync(shipping)).Objects.Select(o => o.ObjectType));
    }

    [Fact]
    public async Task OpenedLabelsAreListedAsRecentFiles()
    {
        var labels = new LabelService();
        var files = new FileService();
        var first = Path.Combine(Home, "first.lbl");
        var second = Path.Combine(Home, "second.lbl");
        // Two fresh labels are saved so there are real files to open.
        Assert.True(await labels.SaveLabelAsync(labels.CreateNewLabel(), first));
        Assert.True(await labels.SaveLabelAsync(labels.CreateNewLabel(), second));

        var vm = NewViewModel(labels, files);
        Assert.True(await vm.OpenLabelByPathAsync(first));
        Assert.True(await vm.OpenLabelByPathAsync(second));
        // The most recently opened file comes first.
        Assert.Equal(new[] { second, first }, vm.RecentFiles.Select(r => r.FilePath));

        // Once a listed file is deleted, reading the list back drops it, leaving only the file
        // still on disk.
        File.Delete(second);
        Assert.Equal(new[] { first }, (await files.GetRecentFilesAsync()).Select(r => r.FilePath));
    }

    /// <summary>
    /// Runs once per row: a linear barcode, a QR code and an Intelligent Mail barcode, each with
    /// data its type accepts.
    /// </summary>
    [Theory]
    [InlineData(BarcodeType.Code128, "JDX-12345", BarcodeFormat.CODE_128)]
    [InlineData(BarcodeType.QRCode, "https://example.test/label/42", BarcodeFormat.QR_CODE)]
    [InlineData(BarcodeType.IMB, "0123456709498765432101234567891", BarcodeFormat.IMB)]
    public void BarcodeImageCarriesItsContent(BarcodeType type, string content, BarcodeFormat format)
    {
        var barcode = new BarcodeLabelObject { BarcodeType = type, BarcodeData = content };
        // The generator receives the display name of the type and is asked for a 300 by 120 image.
        var bmp = new BarcodeGeneratorService().GenerateBarcode(barcode.BarcodeData, barcode.BarcodeTypeDisplay, 300, 120);

        // 24-bit bottom-up BMP -> top-down RGB rows
        Assert.NotNull(bmp);
        // A BMP file starts with the byte B.
        Assert.Equal((byte)'B', bmp[0]);
        // Width and height sit at byte offsets 18 and 22 of the BMP headers, and each row is
        // padded to a multiple of four bytes; for example, 300 pixels times 3 bytes is 900,
        // already a multiple, so the stride is 900.
        int width = BitConverter.ToInt32(bmp, 18), height = BitConverter.ToInt32(bmp, 22), stride = (width * 3 + 3) / 4 * 4;
        var rgb = new byte[width * height * 3];
        // BMP stores the bottom row first, so image row y is copied from file row height-1-y,
        // counted after the 54 header bytes.
        for (int y = 0; y < height; y++)
            Buffer.BlockCopy(bmp, 54 + (height - 1 - y) * stride, rgb, y * width * 3, width * 3);

        Assert.Equal(300, width);
        // The IMB image is only checked to hold some black byte; the other types are decoded and
        // must give back the same text and format.
        if (type == BarcodeType.IMB)
            Assert.Contains((byte)0, rgb);
        else
        {
            var read = new BarcodeReaderGeneric().Decode(new RGBLuminanceSource(rgb, width, height, RGBLuminanceSource.BitmapFormat.RGB24));
            Assert.Equal((content, format), (read?.Text, read?.BarcodeFormat));
        }
    }
}
