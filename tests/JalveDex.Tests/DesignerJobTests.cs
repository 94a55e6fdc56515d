/*
 * Drives the label designer the way a user would. Open builds a fresh app with
 * MauiProgram.CreateMauiApp, hosts MainPage in a NavigationPage and raises Appearing. Each test
 * then works only through the page's controls (clicks, taps, pans, menus and picker popups) and
 * checks the view model, the label objects, files under HOME and what StandInHost recorded:
 * dialogs, popups and launched URIs. The test thread is the UI thread, so
 * StandInHost.RunDispatched runs queued UI work, and Until keeps running it until a condition
 * holds before anything is asserted. Alert answers, prompt answers and file picks are queued on
 * StandInHost before the action that asks for them. The "App" collection keeps these tests from
 * running alongside the others in that collection, because they change process-wide state such as
 * LabelSize.UseMetric, GridSettingsService.Instance and the current culture.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using JalveDex.CustomViews;
using JalveDex.Models;
using JalveDex.Services;
using JalveDex.ViewModels;
using JalveDex.Views;
using JalveDex.Views.Popups;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SkiaSharp;
using Xunit;
using static JalveDex.Core.LanguageResourceManager;

namespace JalveDex.Tests;

/// <summary>The designer's jobs, from the control where the user starts them, on MainPage as CreateMauiApp joins it.</summary>
[Collection("App")]
public class DesignerJobTests
{
    /// <summary>
    /// The environment must set HOME; imported files, written images and the missing files are all
    /// placed directly under it.
    /// </summary>
    private static readonly string Home = Environment.GetEnvironmentVariable("HOME")!;
    // File > Save puts labels in Documents/JalveDex/Labels
    private static readonly string Labels = Path.Combine(Directory.CreateDirectory(Path.Combine(Home, "Documents")).FullName, "JalveDex", "Labels");
    /// <summary>
    /// These three are set by Open, which every test calls first.
    /// </summary>
    private MainPage _page = null!;
    private MainViewModel _vm = null!;
    private IServiceProvider _services = null!;

    // A fresh app with its designer page showing
    private void Open()
    {
        // Clears queued answers and records left by the previous test. The two static settings are
        // also put back, because they outlive the app that changed them: UseMetric false makes the
        // size entries show inches.
        StandInHost.Reset();
        LabelSize.UseMetric = false;
        GridSettingsService.Instance.UpdateSettings(false, false, 0.1, false);
        // Each call builds a new service container, so page, view model and stored services start
        // over.
        _services = MauiProgram.CreateMauiApp().Services;
        _page = _services.GetRequiredService<MainPage>();
        // This thread runs the UI loop: the app's awaits come back to it
        StandInHost.RunDispatched();
        _vm = _services.GetRequiredService<MainViewModel>();
        ((Application)_services.GetRequiredService<IApplication>()).MainPage = new NavigationPage(_page);
        _page.SendAppearing();
        // The units picker gets its command during the page's appearing work; once it is set, the
        // page is ready to use.
        Until(() => E<PickerPopup>("UnitsPicker").ItemTappedCommand != null);
    }

    // Runs the UI loop until done holds (10 s at most)
    private static void Until(Func<bool> done)
    {
        // 200 rounds of 50 ms give the 10 seconds. Queued UI work runs before each new check, and
        // the final Assert fails the test if the condition never held.
        for (int i = 0; i < 200 && !done(); i++, Thread.Sleep(50))
            StandInHost.RunDispatched();
        Assert.True(done());
    }

    /// <summary>
    /// Looks the name up in the page's XAML name scope, so it finds only controls declared in
    /// MainPage.
    /// </summary>
    private T E<T>(string name) => _page.FindByName<T>(name);

    /// <summary>
    /// Depth-first walk that yields each container before its children. It descends only into
    /// layouts, ContentView, Border and ScrollView; any other element is a leaf, so items inside a
    /// CollectionView are not reached.
    /// </summary>
    private static IEnumerable<Element> All(Element? e) => e switch
    {
        null => [],
        Layout l => l.Children.OfType<Element>().SelectMany(All).Prepend(l),
        ContentView c => All(c.Content).Prepend(c),
        Border b => All(b.Content).Prepend(b),
        ScrollView s => All(s.Content).Prepend(s),
        _ => [e],
    };

    /// <summary>
    /// Uses the first tap recognizer on the view, and throws if there is none.
    /// </summary>
    private static void Tap(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(view);

    private void Click(string name) => E<Button>(name).SendClicked();

    // A menu of the menu bar: its button, then the item
    private void Menu(string button, string item)
    {
        Click(button);
        // Menus open as MenuPopup children inside MainGrid; Last takes the newest one if an
        // earlier one is still there.
        var menu = All(E<Grid>("MainGrid")).OfType<MenuPopup>().Last();
        // Each item is a Border holding a Label, matched on its localized text.
        Tap(All(menu).OfType<Border>().First(b => b.Content is Label l && l.Text == item));
    }

    // Opens a picker and taps the item shown as key
    private static void Pick(PickerPopup picker, string key)
    {
        // Taps the picker's header (the first child of its Grid) again on each round until a
        // button showing the key is listed, since opening the list can take queued UI work.
        Until(() => { Tap((View)((Grid)picker.Content!).Children[0]); return All(picker).OfType<Button>().Any(b => b.Text == key); });
        All(picker).OfType<Button>().First(b => b.Text == key).SendClicked();
    }

    private static void Pan(View view, double x, double y)
    {
        // All three statuses carry the same total offset, so the view ends up moved by x and y.
        var pan = view.GestureRecognizers.OfType<PanGestureRecognizer>().First();
        foreach (var status in new[] { GestureStatus.Started, GestureStatus.Running, GestureStatus.Completed })
            pan.SendPan(view, status, x, y);
    }

    private T Add<T>(string button) where T : LabelObject
    {
        Click(button);
        return Assert.IsType<T>(_vm.SelectedObject);
    }

    // The canvas view of the object (the border that takes its gestures)
    private Border ViewOf(LabelObject obj) => All(E<AbsoluteLayout>("ObjectsContainer")).OfType<Border>().First(b =>
        b.GestureRecognizers.OfType<TapGestureRecognizer>().Any() && b.Parent?.Parent is View outer
        && AbsoluteLayout.GetLayoutBounds(outer).Location == new Point(obj.X * _vm.ZoomLevel, obj.Y * _vm.ZoomLevel));

    private static string Xlsx(string name, params string[][] rows)
    {
        // Writes the smallest package the reader needs: content types, root relationships, a
        // workbook with one sheet and that sheet's cells. Column letters come from 'A' plus the
        // index, so this covers up to 26 columns.
        var path = Path.Combine(Home, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Put(string entry, string xml) { using var w = new StreamWriter(zip.CreateEntry(entry).Open()); w.Write(xml); }
        const string rels = "http://schemas.openxmlformats.org/package/2006/relationships", doc = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        Put("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
        Put("_rels/.rels", $"<Relationships xmlns=\"{rels}\"><Relationship Id=\"r1\" Type=\"{doc}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Put("xl/workbook.xml", $"<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"{doc}\"><sheets><sheet name=\"S\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>");
        Put("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{rels}\"><Relationship Id=\"r1\" Type=\"{doc}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
        // Numbers as number cells, everything else as inline strings
        var cells = rows.Select((row, r) => $"<row r=\"{r + 1}\">" + string.Concat(row.Select((v, c) => $"<c r=\"{(char)('A' + c)}{r + 1}\"" +
            (double.TryParse(v, CultureInfo.InvariantCulture, out _) ? $"><v>{v}</v></c>" : $" t=\"inlineStr\"><is><t>{SecurityElement.Escape(v)}</t></is></c>"))) + "</row>");
        Put("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>{string.Concat(cells)}</sheetData></worksheet>");
        return path;
    }

    private static string Csv(string name, params string[][] rows)
    {
        var path = Path.Combine(Home, name);
        // Only values that contain a quote are wrapped in quotes, with the inner quotes doubled:
        // Nut "M6" is written as "Nut ""M6""".
        File.WriteAllLines(path, rows.Select(r => string.Join(",", r.Select(v => v.Contains('"') ? $"\"{v.Replace("\"", "\"\"")}\"" : v))));
        return path;
    }

    /// <summary>
    /// A header row and three data rows. The quoted name checks CSV quoting and XML escaping, and
    /// "10001" checks that a numeric cell comes back as the same text.
    /// </summary>
    private static readonly string[][] Products = [["Name", "SKU"], ["Bolt", "SKU-1"], ["Nut \"M6\"", "SKU-2"], ["Gear", "10001"]];
    /// <summary>
    /// Three people after the header; the ZIP codes are numeric, so in the xlsx file they are
    /// number cells.
    /// </summary>
    private static readonly string[][] People = [["Name", "Address", "City", "State", "ZIP"], ["Ann Lee", "1 Elm St", "Austin", "TX", "78701"], ["Bo Ray", "22 Oak Ave", "Salem", "OR", "97301"], ["Cy Day", "3 Pine Rd", "Erie", "PA", "16501"]];

    [Fact]
    public void ToolbarButtonsAddEachKindOfObjectAndShowItsPanel()
    {
        Open();
        // The page is built from MainPage.xaml
        Assert.IsType<AbsoluteLayout>(E<Border>("LabelCanvas").Content);
        // Each add button, the object type it must add, and the properties panel that must show
        // for it.
        var kinds = new (string Button, Type Kind, string Panel)[]
        {
            ("btnAddText", typeof(TextLabelObject), "TextPropertiesPanel"), ("btnAddBarcode", typeof(BarcodeLabelObject), "BarcodeSettingsView"), ("btnAddAddress", typeof(AddressLabelObject), "AddressPropertiesPanel"),
            ("btnAddImage", typeof(ImageLabelObject), "ImagePropertiesPanel"), ("btnAddShape", typeof(ShapeLabelObject), "ShapePropertiesPanel"),
            ("btnAddCounter", typeof(CounterLabelObject), "CounterPropertiesPanel"), ("btnAddDateTime", typeof(DateTimeLabelObject), "DateTimePropertiesPanel"),
        };
        foreach (var (button, kind, panel) in kinds)
        {
            Click(button);
            Assert.IsType(kind, _vm.CurrentLabel!.Objects.Last());
            Assert.Same(_vm.CurrentLabel.Objects.Last(), _vm.SelectedObject);
            Assert.True(E<View>(panel).IsVisible, panel);
        }
        // One object per click, and the fresh label starts with none.
        Assert.Equal(kinds.Length, _vm.CurrentLabel!.Objects.Count);
    }

    [Fact]
    public void ObjectsAreMovedAndResizedOnTheCanvas()
    {
        Open();
        var shape = Add<ShapeLabelObject>("btnAddShape");
        var (x, y, w, h) = (shape.X, shape.Y, shape.Width, shape.Height);

        Pan(ViewOf(shape), 30, -20);
        Assert.Equal((x + 30, y - 20), (shape.X, shape.Y));
        // The X entry shows inches at 96 pixels per inch; for example, 80 px shows as 0.833.
        Assert.Equal((x + 30) / 96, double.Parse(E<Entry>("entryLabelObjectX").Text!), 3);

        // The resize handles are siblings of the object's border, in the same parent.
        var handle = All(ViewOf(shape).Parent).OfType<Border>().First(b => b.ClassId == "ResizeHandle_SE");
        // The south-east handle grows width and height and leaves X and Y alone.
        Pan(handle, 20, 5);
        Assert.Equal((x + 30, y - 20, w + 20, h + 5), (shape.X, shape.Y, shape.Width, shape.Height));
        // Dragged past the label's edge, the handle's edge stops there and the opposite one stays
        var size = _vm.CurrentLabel!.Size;
        Pan(handle, 1000, 1000);
        // The right and bottom edges stop at the label's size, so width becomes WidthPixels minus
        // X and height becomes HeightPixels minus Y, where Y is y − 20.
        Assert.Equal((x + 30, y - 20, size.WidthPixels - x - 30, size.HeightPixels - y + 20), (shape.X, shape.Y, shape.Width, shape.Height));

        // A view the canvas has replaced follows its object no more
        var replaced = (View)ViewOf(shape).Parent!.Parent!;
        _page.RefreshCanvas();
        shape.X -= 10;
        // The old view still stands where the object was before the refresh.
        Assert.Equal((x + 30) * _vm.ZoomLevel, AbsoluteLayout.GetLayoutBounds(replaced).X);
    }

    [Fact]
    public void LayoutMenuAlignsOrdersAndDuplicates()
    {
        Open();
        var back = Add<ShapeLabelObject>("btnAddShape");
        var front = Add<TextLabelObject>("btnAddText");
        var labelWidth = _vm.CurrentLabel!.Size.WidthPixels;

        Menu("btnLayout", LBL_ALIGN_RIGHT);
        // Right alignment leaves a 10 px margin; on a 400 px label, a 100 px wide text goes to
        // 290, centring puts it at 150, and left alignment puts it at 10.
        Assert.Equal(labelWidth - front.Width - 10, front.X);
        Menu("btnLayout", LBL_ALIGN_CENTER);
        Assert.Equal((labelWidth - front.Width) / 2, front.X);
        Menu("btnLayout", LBL_ALIGN_LEFT);
        Assert.Equal(10, front.X);

        // Send to back and bring to front each give the selected text a ZIndex on the far side of
        // the shape's.
        Menu("btnLayout", LBL_SEND_BACK);
        Assert.True(front.ZIndex < back.ZIndex);
        Menu("btnLayout", LBL_BRING_FRONT);
        Assert.True(front.ZIndex > back.ZIndex);

        Menu("btnLayout", LBL_DUPLICATE);
        var copy = Assert.IsType<TextLabelObject>(_vm.CurrentLabel.Objects.Last());
        // The duplicate is appended last, 10 px right and down, with the same content and a new
        // Id.
        Assert.Equal((front.Content, front.X + 10, front.Y + 10), (copy.Content, copy.X, copy.Y));
        Assert.NotEqual(front.Id, copy.Id);
    }

    [Fact]
    public void EditMenuCutsCopiesPastesDeletesUndoesAndRedoes()
    {
        Open();
        var text = Add<TextLabelObject>("btnAddText");
        var objects = _vm.CurrentLabel!.Objects;

        // Copy then paste adds a second text; cut removes the selected one; paste brings it back.
        // Deleting the first object, after selecting it again, leaves only the pasted one.
        Menu("btnEdit", LBL_COPY);
        Menu("btnEdit", LBL_PASTE);
        Assert.Equal(2, objects.Count);
        Menu("btnEdit", LBL_CUT);
        Assert.Single(objects);
        Menu("btnEdit", LBL_PASTE);
        Assert.Equal(2, objects.Count);
        _vm.SelectObject(text);
        Menu("btnEdit", LBL_DELETE);
        Assert.NotSame(text, Assert.Single(_vm.CurrentLabel!.Objects));

        // Undo restores the deleted object without selecting anything; redo deletes it again.
        Menu("btnEdit", LBL_UNDO);
        Assert.Equal(2, _vm.CurrentLabel!.Objects.Count);
        Assert.Null(_vm.SelectedObject);
        Menu("btnEdit", LBL_REDO);
        Assert.Single(_vm.CurrentLabel!.Objects);
    }

    [Fact]
    public void ViewMenuZoomsTheCanvasAndRulers()
    {
        Open();
        var ruler = E<GraphicsView>("HorizontalRuler");
        var width = ruler.WidthRequest;

        Menu("btnView", LBL_ZOOM_IN);
        Menu("btnView", LBL_ZOOM_IN);
        // Each zoom step is 0.25 from 1.0, so two steps give 1.5 and one step back gives 1.25; the
        // ruler's width follows the zoom.
        Assert.Equal(1.5, _vm.ZoomLevel);
        Assert.Equal(width * 1.5, ruler.WidthRequest, 3);
        Menu("btnView", LBL_ZOOM_OUT);
        Assert.Equal(1.25, _vm.ZoomLevel);
        Menu("btnView", LBL_ZOOM_FIT);
        // For this label, fitting returns to zoom 1.0 and the ruler to its starting width.
        Assert.Equal((1.0, width), (_vm.ZoomLevel, ruler.WidthRequest));
    }

    /// <summary>
    /// The label-size buttons have no names, so they are found by the symbol they show.
    /// </summary>
    private Button ButtonShowing(string text) => All(_page.Content).OfType<Button>().First(b => b.Text == text);

    // The name popup of the add and rename buttons: the name typed, then OK
    private void NamePopup(string button, string name)
    {
        ButtonShowing(button).SendClicked();
        // Single also checks that exactly one name popup is open.
        var popup = StandInHost.OpenPopups.OfType<AddLabelPopup>().Single();
        popup.FindByName<Entry>("NameEntry").Text = name;
        All(popup.Content).OfType<Button>().Single(b => b.Text == "OK").SendClicked();
    }

    [Fact]
    public void LabelSizesArePickedEditedAddedCopiedRenamedAndDeleted()
    {
        Open();
        var sizes = E<PickerPopup>("LabelSizePicker");
        var shipping = _vm.AvailableLabelSizes.First(s => s.Name == "Shipping Label");
        Pick(sizes, shipping.FullDisplayName);
        Assert.Same(shipping, _vm.CurrentLabel!.Size);
        // With UseMetric off, the width entry shows inches.
        Assert.Equal("4", E<Entry>("LabelWidthEntry").Text);

        E<Entry>("LabelWidthEntry").Text = "5";
        // A non-number typed in a size field is refused there and changes nothing else
        var margin = E<Entry>("entryLabelMarginTop");
        var before = (margin.Text, E<Entry>("LabelHeightEntry").Text, _vm.EditMarginTop);
        // The invalid text is thrown back, so the entry, the height entry and the view model's
        // margin all keep their earlier values.
        margin.Text = "0.1x";
        Assert.Equal(before, (margin.Text, E<Entry>("LabelHeightEntry").Text, _vm.EditMarginTop));
        Click("btnApply");
        // Apply saves the edited width, and a new LabelSizeService reads it back from storage.
        Assert.Equal(5, new LabelSizeService().GetAllLabelSizes().Single(s => s.Id == shipping.Id).WidthInches);

        NamePopup("+", "Tall");
        var tall = _vm.AvailableLabelSizes.Single(s => s.Name == "Tall");
        // Adding a size leaves the previously edited one as it was.
        Assert.Equal(5, shipping.WidthInches);
        Pick(sizes, tall.FullDisplayName);
        // The copy button copies the picked size under its name plus "-copy"; the rename button
        // renames the picked size in place.
        ButtonShowing("⧉").SendClicked();
        Assert.Contains(_vm.AvailableLabelSizes, s => s.Name == "Tall-copy");
        NamePopup("✎", "Wide");
        Assert.Equal("Wide", tall.Name);

        // The queued true confirms the delete alert; removal finishes after the alert, hence
        // Until, and the size is gone from storage too.
        StandInHost.AlertAnswers.Enqueue(true);
        ButtonShowing("🗑").SendClicked();
        Until(() => _vm.AvailableLabelSizes.All(s => s.Id != tall.Id));
        Assert.DoesNotContain(new LabelSizeService().GetAllLabelSizes(), s => s.Id == tall.Id);
    }

    [Fact]
    public void PickingASizeInMillimetersKeepsItsInches()
    {
        Open();
        Pick(E<PickerPopup>("UnitsPicker"), "Millimeters (mm)");
        // In millimetres, the entry shows WidthMm with its default formatting.
        Assert.Equal(_vm.CurrentLabel!.Size.WidthMm.ToString(), E<Entry>("LabelWidthEntry").Text);
        var size = _vm.AvailableLabelSizes.First(s => s.Name == "Barcode Label");
        var (width, height) = (size.WidthInches, size.HeightInches);
        Pick(E<PickerPopup>("LabelSizePicker"), size.FullDisplayName);
        // Picking a size while showing millimetres must not round its inches through the
        // conversion.
        Assert.Equal((size.WidthMm.ToString(), width, height), (E<Entry>("LabelWidthEntry").Text, size.WidthInches, size.HeightInches));

        E<Entry>("LabelWidthEntry").Text = "127";
        // 127 mm ÷ 25.4 gives exactly 5 inches.
        Assert.Equal(5, size.WidthInches);
    }

    [Fact]
    public void PropertiesPanelsChangeTheirObject()
    {
        Open();
        var text = Add<TextLabelObject>("btnAddText");
        // A drag of a letter spacing slider is one use; showing an object's spacing is none
        var analytics = _services.GetRequiredService<ZohoAnalyticsService>();
        // FeatureUsage counts letter-spacing changes; the expected total at the end is this value
        // plus the two slider drags.
        var used = analytics.AnalyticsData.FeatureUsage.LetterSpacingUsed;
        // A drag through the values 1, 2 and 3 leaves the spacing at 3 and counts as one use.
        E<Slider>("LetterSpacingSlider").SendDrag(1, 2, 3);
        Assert.Equal(3, text.LetterSpacing);
        E<Editor>("TextContentEditor").Text = "Hello";
        Click("BoldButton");
        Click("AlignRightButton");
        Click("Rotation90Button");
        Assert.Equal(("Hello", true, TextAlignmentOption.Right, 90.0), (text.Content, text.IsBold, text.TextAlignment, text.Rotation));

        var address = Add<AddressLabelObject>("btnAddAddress");
        Click("AddressItalicButton");
        Click("AddressAlignCenterButton");
        Assert.Equal((true, TextAlignmentOption.Center), (address.IsItalic, address.TextAlignment));

        var shape = Add<ShapeLabelObject>("btnAddShape");
        Pick(E<PickerPopup>("ShapeTypePicker"), "Rectangle");
        E<Entry>("StrokeWidthEntry").Text = "4";
        Assert.Equal(("Rectangle", 4.0), (shape.ShapeType, shape.StrokeWidth));
        // A half-transparent fill keeps its alpha in the panel and through the colour picker's sliders
        shape.FillColor = Color.FromArgb("#80102030");
        _vm.SelectObject(text);
        _vm.SelectObject(shape);
        Assert.Equal("#80102030", E<Entry>("FillColorEntry").Text);
        Click("FillColorPickerButton");
        var colors = All(E<Grid>("MainGrid")).OfType<ColorPickerPopup>().Single();
        // The first slider sets red to 255, so only the red byte changes and the alpha stays 0x80,
        // which is about 0.502.
        All(colors).OfType<Slider>().First().Value = 255;
        All(colors).OfType<Button>().Single(b => b.Text == "Select").SendClicked();
        Assert.Equal(("#80FF2030", 0x80 / 255f), (E<Entry>("FillColorEntry").Text, shape.FillColor.Alpha));

        var counter = Add<CounterLabelObject>("btnAddCounter");
        E<Entry>("CounterStartEntry").Text = "7";
        E<Entry>("CounterPrefixEntry").Text = "No.";
        // Both entries write through to the counter as they change.
        Assert.Equal((7, "No."), (counter.StartValue, counter.Prefix));

        var date = Add<DateTimeLabelObject>("btnAddDateTime");
        Pick(E<PickerPopup>("DateFormatPicker"), "YYYY-MM-DD");
        Assert.Equal("YYYY-MM-DD", date.DateFormat);
        // With the time included (as a label file can have it), the canvas shows it after the date
        (date.IncludeTime, date.TimeFormat, date.UseCurrentDateTime, date.FixedDateTime) = (true, "HH:mm", false, new DateTime(2024, 5, 6, 7, 8, 9));
        _page.RefreshCanvas();
        Assert.Contains(All(E<AbsoluteLayout>("ObjectsContainer")).OfType<Label>(), l => l.Text == "2024-05-06 07:08");

        var image = Add<ImageLabelObject>("btnAddImage");
        var png = Path.Combine(Home, "logo.png");
        // A 40 × 20 PNG is queued as the next file pick; its size reaches the object after the
        // load finishes, hence Until.
        using (var bitmap = new SKBitmap(40, 20)) File.WriteAllBytes(png, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        StandInHost.FilePicks.Enqueue(png);
        Click("SelectImageButton");
        Until(() => image.OriginalWidth > 0);
        Assert.Equal((40.0, 20.0), (image.OriginalWidth, image.OriginalHeight));

        var barcode = Add<BarcodeLabelObject>("btnAddBarcode");
        var settings = (BarcodeSettingsView)E<ContentView>("BarcodeSettingsView").Content!;
        var data = settings.FindByName<Editor>("BarcodeDataEntry");
        // Sets the text between focus and unfocus, as typing does; Until waits for it to reach the
        // barcode object.
        data.Focus();
        data.Text = "JDX-1";
        data.Unfocus();
        Until(() => barcode.BarcodeData == "JDX-1");
        settings.FindByName<Slider>("BarcodeLetterSpacingSlider").SendDrag(1, 2);
        // Adding a text and selecting the first one again shows spacing values, which must not
        // count as uses.
        Add<TextLabelObject>("btnAddText");
        _vm.SelectObject(text);
        Assert.Equal(used + 2, analytics.AnalyticsData.FeatureUsage.LetterSpacingUsed);
        // The strip below the barcode's bars shows its content
        using var bars = SKBitmap.Decode(_services.GetRequiredService<IBarcodeGeneratorService>().GenerateBarcode("JDX-1", "Code 128", 200, 100, true));
        // With the text shown, the bottom 20 rows of the 200 × 100 image (rows 80 to 99) must hold
        // at least one dark pixel.
        Assert.Contains(Enumerable.Range(80, 20).SelectMany(y => Enumerable.Range(0, 200).Select(x => bars.GetPixel(x, y))), p => p.Red < 128);
    }

    // Saves the label under a name through File > Save
    private string Save(string name)
    {
        // The queued prompt answer supplies the name, and the save is known to be done once that
        // path heads the recent files.
        var path = Path.Combine(Labels, name + ".lbl");
        StandInHost.PromptAnswers.Enqueue(name);
        Menu("btnFile", LBL_SAVE);
        Until(() => _vm.RecentFiles.FirstOrDefault()?.FilePath == path);
        return path;
    }

    private void OpenFile(string path)
    {
        StandInHost.FilePicks.Enqueue(path);
        Menu("btnFile", LBL_OPEN);
        // The open is done once the queued pick has been taken and loading has stopped.
        Until(() => !_vm.IsLoading && StandInHost.FilePicks.Count == 0);
    }

    [Fact]
    public void FileMenuSavesOpensAndAsksToSaveBeforeANewLabelUnderACommaCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // German culture writes decimals with a comma; finally puts the thread's culture back for
        // the other tests.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Open();
            var shown = _vm.CurrentLabel;
            var missing = Path.Combine(Home, "missing.lbl");
            // A missing file leaves the shown label in place and is not added to the recent files.
            OpenFile(missing);
            Assert.Same(shown, _vm.CurrentLabel);
            Assert.DoesNotContain(_vm.RecentFiles, r => r.FilePath == missing);

            var text = Add<TextLabelObject>("btnAddText");
            (text.Content, text.X, text.Width) = ("Saved", 12.5, 80.25);
            var path = Save("job-save");

            Add<ShapeLabelObject>("btnAddShape");
            // The alert answer true saves the current label first, under the queued name, so that
            // file holds the text and the shape.
            StandInHost.AlertAnswers.Enqueue(true);
            StandInHost.PromptAnswers.Enqueue("job-new");
            Menu("btnFile", LBL_NEW_LABEL);
            Until(() => _vm.CurrentLabel!.Objects.Count == 0);
            Assert.Equal(2, LabelXmlSerializer.Deserialize(File.ReadAllText(Path.Combine(Labels, "job-new.lbl")))!.Objects.Count);

            OpenFile(path);
            var opened = Assert.IsType<TextLabelObject>(Assert.Single(_vm.CurrentLabel!.Objects));
            // The label's name comes from the file name it was saved under.
            Assert.Equal(("job-save", "Saved", 12.5, 80.25), (_vm.CurrentLabel.Name, opened.Content, opened.X, opened.Width));
            Assert.Equal(path, _vm.RecentFiles[0].FilePath);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void TemplatesGiveTheDesignerTheirLabel()
    {
        Open();
        // From template, on the welcome page
        var welcome = new WelcomePage();
        var nav = new NavigationPage(welcome);
        nav.SendAppearing();
        // Walks the welcome page's layout to the tile the comment above names: the root grid's
        // second child, its stack's third row, that row's second tile.
        Tap((View)((HorizontalStackLayout)((VerticalStackLayout)((ScrollView)((Grid)welcome.Content!).Children[1]).Content!).Children[2]).Children[1]);
        var page = Assert.IsType<TemplateSelectionPage>(nav.CurrentPage);
        CollectionView list = null!;
        // Waits until a list whose items are templates has loaded; the assignment inside the
        // lambda keeps the one found.
        Until(() => (list = All(page.Content).OfType<CollectionView>().FirstOrDefault(c => c.ItemsSource?.Cast<object>().FirstOrDefault() is LabelTemplate)!) != null);
        var badge = list.ItemsSource!.Cast<LabelTemplate>().First(t => t.Category == "Name Badge");
        list.SendSelected(badge);
        // Choosing a template returns to the designer page with a label of the template's size.
        Until(() => nav.CurrentPage == _page);
        Assert.Equal((badge.Size.WidthInches, badge.Size.HeightInches), (_vm.CurrentLabel!.Size.WidthInches, _vm.CurrentLabel.Size.HeightInches));

        // The template command's label stays when objects are added to it
        _vm.SelectTemplateCommand.Execute(LabelTemplate.GetBuiltInTemplates().First(t => t.Category == "Shipping"));
        // The Shipping template brings two objects; the added text goes after them, and the
        // template's address and barcode stay.
        Until(() => _vm.CurrentLabel!.Objects.Count == 2);
        Click("btnAddText");
        Assert.Equal([LabelObjectType.Address, LabelObjectType.Barcode, LabelObjectType.Text], _vm.CurrentLabel!.Objects.Select(o => o.ObjectType));
    }

    [Fact]
    public void WelcomePageListsRecentFilesAndOpensOne()
    {
        Open();
        Add<CounterLabelObject>("btnAddCounter");
        var path = Save("recent-one");
        // A new label, so the counter can only come back by opening the recent file.
        _vm.NewLabelCommand.Execute(null);

        var welcome = new WelcomePage();
        var nav = new NavigationPage(welcome);
        welcome.SendAppearing();
        var list = All(welcome.Content).OfType<CollectionView>().Single();
        // The welcome page fills its list of recent files after Appearing, so the test waits for
        // the saved path to appear.
        Until(() => list.ItemsSource?.Cast<RecentFile>().Any(r => r.FilePath == path) == true);
        list.SendSelected(list.ItemsSource!.Cast<RecentFile>().First(r => r.FilePath == path));
        Until(() => nav.CurrentPage == _page);
        Assert.IsType<CounterLabelObject>(Assert.Single(_vm.CurrentLabel!.Objects));
    }

    [Fact]
    public void SettingsChangeUnitsAndGridAndAskBeforeChangingLanguage()
    {
        Open();
        ButtonShowing("⚙").SendClicked();
        // Settings open as a popup inside MainGrid, like the menus.
        var settings = All(E<Grid>("MainGrid")).OfType<SettingPopup>().Single();
        settings.FindByName<Button>("btnMetric").SendClicked();
        // The metric button sets both the static flag and the view model's flag.
        Assert.True(LabelSize.UseMetric && _vm.UseMillimeters);

        settings.FindByName<Switch>("_snapToGridSwitch").IsToggled = true;
        // The quick button sets the grid to a quarter inch, which is 24 px at 96 pixels per inch.
        settings.FindByName<Button>("btnQuick4").SendClicked();
        Assert.Equal((true, 0.25), (GridSettingsService.Instance.Settings.SnapToGrid, GridSettingsService.Instance.Settings.GridSizeInches));
        var shape = Add<ShapeLabelObject>("btnAddShape");
        Pan(ViewOf(shape), 13, -21);
        // After the pan the shape snaps to grid multiples: 72 is 3 × 24 and 24 is 1 × 24.
        Assert.Equal((72.0, 24.0), (shape.X, shape.Y));

        Pick(settings.FindByName<PickerPopup>("languagePicker"), LBL_SPANISH);
        // Choosing another language only raises an alert titled with the language label; the
        // stored setting still reads English afterwards.
        Assert.Contains(StandInHost.Dialogs, d => d.StartsWith("alert: " + LBL_LANGUAGE));
        Assert.Equal(Language.English, _services.GetRequiredService<SettingService>().Language);

        settings.FindByName<Button>("btnClose").SendClicked();
        // Close takes the popup out of MainGrid.
        Assert.DoesNotContain(settings, E<Grid>("MainGrid").Children);

        // The panel as XAML creates it keeps the auto-update switch too
        var autoUpdate = new SettingPopup().FindByName<Switch>("switchAutoUpdate");
        autoUpdate.IsToggled = !autoUpdate.IsToggled;
        Assert.Equal(autoUpdate.IsToggled, _services.GetRequiredService<SettingService>().AutoUpdateStatus);
    }

    [Fact]
    public void HelpPanelOpensSupportAndCloses()
    {
        Open();
        Click("btnHelp");
        var help = All(E<Grid>("MainGrid")).OfType<HelpPopup>().Single();
        help.FindByName<Button>("btnSupportHome").SendClicked();
        // The support button launches exactly one URI, recorded by StandInHost.
        Until(() => StandInHost.LaunchedUris.Count == 1);
        help.FindByName<Button>("closeXButton").SendClicked();
        Assert.DoesNotContain(help, E<Grid>("MainGrid").Children);
    }

    [Theory]
    [InlineData("products.csv")]
    [InlineData("products.xlsx")]
    public void ImportedBarcodeDataDrivesThePrintCopiesAndComesBackWithTheLabel(string file)
    {
        Open();
        var barcode = Add<BarcodeLabelObject>("btnAddBarcode");
        var settings = (BarcodeSettingsView)E<ContentView>("BarcodeSettingsView").Content!;
        // Switches the barcode's data source to a file, and then opens the import popup.
        settings.FindByName<Button>("DataToggleBtn").SendClicked();
        settings.FindByName<Button>("ChangeFileButton").SendClicked();
        var popup = StandInHost.OpenPopups.OfType<ImportDataFilePopup>().Single();
        StandInHost.FilePicks.Enqueue(file.EndsWith(".csv") ? Csv(file, Products) : Xlsx(file, Products));
        // Tapping the drop zone takes the queued file; the popup closes once the import ends.
        Tap(popup.FindByName<Border>("DropZoneBorder"));
        Until(() => !StandInHost.OpenPopups.Contains(popup));
        Pick(settings.FindByName<PickerPopup>("ColumnPicker"), "SKU");

        string[] skus = ["SKU-1", "SKU-2", "10001"];
        // One barcode value per data row, in file order; the numeric xlsx cell comes back as
        // "10001".
        Assert.Equal(skus, _vm.SelectedBarcodeMap[barcode.Id].Select(b => b.BarcodeValue));
        // The quotes in the name survive both CSV quoting and XML escaping.
        Assert.Equal("Nut \"M6\"", barcode.AllRowsData![1]["Name"]);
        // Each imported row makes one printed copy.
        Assert.Equal(3, _vm.PrintCopies);

        OpenFile(Save("barcodes-" + file));
        // Saving and reopening keeps the mapped values and the copy count, under the reopened
        // object's Id.
        Assert.Equal(skus, _vm.SelectedBarcodeMap[_vm.CurrentLabel!.Objects.Single().Id].Select(b => b.BarcodeValue));
        Assert.Equal(3, _vm.PrintCopies);
    }

    [Theory]
    [InlineData("people.csv")]
    [InlineData("people.xlsx")]
    public void ImportedAddressesPickedInTheListDriveThePrintCopiesAndComeBackWithTheLabel(string file)
    {
        Open();
        var address = Add<AddressLabelObject>("btnAddAddress");
        Click("ImportAddressesButton");
        var popup = StandInHost.OpenPopups.OfType<ImportAddressPopup>().Single();
        StandInHost.FilePicks.Enqueue(file.EndsWith(".csv") ? Csv(file, People) : Xlsx(file, People));
        Tap(popup.FindByName<Border>("DropZoneBorder"));
        // The mapping view shows once the queued file has been read; MapImportButton then imports
        // all three people.
        Until(() => popup.FindByName<View>("MappingView").IsVisible);
        popup.FindByName<Button>("MapImportButton").SendClicked();
        Until(() => _vm.AddressList.Count == 3);
        // The first row fills the address object.
        Assert.Equal(("Ann Lee", "78701"), (address.Name, address.ZipCode));

        var picker = E<PickerPopup>("addressListPicker");
        Tap((View)((Grid)picker.Content!).Children[0]);
        // Opens the list and checks the third row, skipping the list's first check box; that makes
        // two copies, so one row was already checked.
        All(picker).OfType<HorizontalStackLayout>().Select(r => r.Children.FirstOrDefault()).OfType<CheckBox>().Skip(1).ElementAt(2).IsChecked = true;
        Assert.Equal(2, _vm.PrintCopies);

        // The third row picked, then a second address object: it shows the first row, as it prints
        Tap(All(picker).OfType<HorizontalStackLayout>().Where(r => r.Children.FirstOrDefault() is CheckBox).Skip(1).ElementAt(2));
        Assert.Equal("Cy Day", address.Name);
        var second = Add<AddressLabelObject>("btnAddAddress");
        Assert.Equal(("Ann Lee", 0), (second.Name, picker.SelectedIndex));
        // Its row unchecked, the closed list names none
        Tap((View)((Grid)picker.Content!).Children[0]);
        foreach (var check in All(picker).OfType<HorizontalStackLayout>().Select(r => r.Children.FirstOrDefault()).OfType<CheckBox>().Skip(1))
            check.IsChecked = false;
        Tap(All(picker).OfType<Label>().First(l => l.Text == "▴"));
        // With the list closed and nothing checked, the header's label is empty.
        Assert.Equal("", ((Label)((Grid)((Grid)picker.Content!).Children[0]).Children[0]).Text);

        OpenFile(Save("addresses-" + file));
        // The unchecking above was done while the second object was selected, so the first
        // object's map still holds the rows checked for it.
        var rows = _vm.SelectedAddressMap[_vm.CurrentLabel!.Objects.First().Id];
        Assert.Equal(["Ann Lee", "Cy Day"], rows.Where(a => a.IsSelected).Select(a => a.Name));
        Assert.Equal(2, _vm.PrintCopies);
    }

    [Fact]
    public void AnAddressFileThatCannotBeReadIsReported()
    {
        Open();
        Add<AddressLabelObject>("btnAddAddress");
        Click("ImportAddressesButton");
        var popup = StandInHost.OpenPopups.OfType<ImportAddressPopup>().Single();
        // The queued path points to a file that does not exist.
        StandInHost.FilePicks.Enqueue(Path.Combine(Home, "missing.csv"));
        Tap(popup.FindByName<Border>("DropZoneBorder"));
        Until(() => StandInHost.Dialogs.Any(d => d.StartsWith("alert: Error")));
        // After the error alert, the popup goes back to its first view, ready for another pick.
        Assert.True(popup.FindByName<View>("InitialView").IsVisible);
    }

    [Fact]
    public void PrintButtonPrintsOnThePickedPrinterWithTheLabelsBorder()
    {
        Open();
        Until(() => _vm.SelectedPrinterOption != null);
        // The chosen printer is stored under this preference key.
        Assert.Same(_vm.SelectedPrinterOption!.Value, _vm.SelectedPrinter);
        Assert.Equal(_vm.SelectedPrinter!.Name, Microsoft.Maui.Storage.Preferences.Get("pref_last_printer", ""));
        // Showing the page again lists each printer once
        _page.SendDisappearing();
        _page.SendAppearing();
        Until(() => !_vm.IsLoading);
        Assert.Equal(_vm.AvailablePrinters.Select(p => p.Name), _vm.AvailablePrinterOptions.Select(o => o.Key));

        // A label opened with a border: the printed page has it, and nothing else
        _vm.CurrentLabel!.ShowBorder = true;
        // The test environment sets this variable; PrintDialog writes each printed page there as a
        // PNG.
        var folder = Environment.GetEnvironmentVariable("JALVEDEX_PRINT_DIR")!;
        var earlier = Directory.GetFiles(folder);
        Click("btnPrint");
        Until(() => Directory.GetFiles(folder).Length > earlier.Length && !_vm.IsLoading);
        // Exactly one new page is printed, and the empty label's border gives it dark pixels.
        using var page = SKBitmap.Decode(Assert.Single(Directory.GetFiles(folder).Except(earlier)));
        Assert.Contains(page.Pixels, p => p.Red < 128);

        // A print that fails says so
        Add<CounterLabelObject>("btnAddCounter").LabelsPerNumber = 0;
        Click("btnPrint");
        Until(() => !_vm.IsLoading);
        Assert.StartsWith("Print error", _vm.StatusMessage);
    }
}
