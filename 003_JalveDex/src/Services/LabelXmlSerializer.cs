/*
 * Converts a LabelDocument to and from an XML string whose root element is "JalveDex". Serialize
 * builds the tree in one pass: document fields first, then a "Size" block, then one "Object"
 * element per label object. Each object carries its common geometry plus a type-specific
 * properties child, chosen by its runtime type. Deserialize walks the same layout and fills any
 * missing or unparsable value with a fixed default, so partial files still load. It temporarily
 * switches the thread's current culture so numbers read back as they were written. Both directions
 * catch every exception, log it, and return an empty string or null.
 */
using JalveDex.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Globalization;
using System.Xml.Linq;

namespace JalveDex.Services;

/// <summary>
/// Holds no state; every member is static, so calls from different threads share only the
/// process-wide culture that Deserialize changes for the length of its call.
/// </summary>
public static class LabelXmlSerializer
{
    /// <summary>
    /// Deserialize returns null for any XML whose root element has a different name.
    /// </summary>
    private const string RootElementName = "JalveDex";
    /// <summary>
    /// Written as the root's "version" attribute; Deserialize never reads it.
    /// </summary>
    private const string Version = "1.0";

    /// <summary>
    /// Returns the XML text, or an empty string if anything throws while building it. Callers must
    /// treat an empty result as a failure.
    /// </summary>
    public static string Serialize(LabelDocument label)
    {
        try
        {
            // Ensure Size is not null
            if (label.Size == null)
            {
                // Uses the first built-in size if there is one, else a hand-built 2.25 by 1.25
                // inch size, so the "Size" block below always has a value to write.
                var defaultSize = LabelSize.GetDefaultSizes().FirstOrDefault() ?? new LabelSize
                {
                    Id = "default",
                    Name = "Default",
                    Category = "Standard",
                    WidthInches = 2.25,
                    HeightInches = 1.25,
                    IsCustom = false
                };
                // This assigns to the caller's object, so passing a label with no size leaves it
                // with a size afterwards even if serialization later fails.
                label.Size = defaultSize;
            }
            // LINQ to XML writes double, int and bool values through XmlConvert, which is
            // culture-invariant, for example 2.25 and "true". Dates use the round-trip "o" format.
            // Deserialize depends on both of these to read the values back.
            var doc = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement(RootElementName,
                    new XAttribute("version", Version),
                    new XElement("Document",
                        new XElement("Id", label.Id),
                        new XElement("Name", label.Name),
                        new XElement("CreatedAt", label.CreatedAt.ToString("o")),
                        new XElement("ModifiedAt", label.ModifiedAt.ToString("o")),
                        new XElement("ShowBorder", label.ShowBorder),
                        new XElement("BackgroundColor", ColorToHex(label.BackgroundColor)),
                        new XElement("PrintCopies", label.PrintCopies),
                        SerializeLabelSize(label.Size),
                        new XElement("Objects",
                            label.Objects.Select(SerializeLabelObject)
                        )
                    )
                )
            );

            return doc.ToString();
        }
        catch (Exception ex)
        {
            // The exception is swallowed after logging, and the caller sees only the empty string.
            LanreviaLogHandler.LogHandler.LogError(ex);
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns null when the XML is malformed, the root is not "JalveDex", the "Document" element
    /// is missing, or any other exception occurs. Otherwise every field gets either its stored
    /// value or a default.
    /// </summary>
    public static LabelDocument? Deserialize(string xml)
    {
        // Saves the caller's culture so the finally block can restore it on every exit path,
        // including the early null returns and the catch.
        var culture = CultureInfo.CurrentCulture;
        // double.TryParse and DateTime.TryParse use the current culture, and their overloads here
        // take no culture argument. In a culture where '.' groups thousands, "2.25" could parse as
        // 225 without this switch.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture; // numbers are written invariantly (XmlConvert)
        try
        {
            // Throws on malformed text; that exception ends up in the catch below and the method
            // returns null.
            var doc = XDocument.Parse(xml);
            var root = doc.Element(RootElementName);
            if (root == null) return null;

            var docElement = root.Element("Document");
            if (docElement == null) return null;

            // Missing or unparsable values fall back to defaults: a fresh GUID for the id,
            // "Untitled Label", the current local time for both dates, white background, one copy.
            // ShowBorder uses TryParse && value, so it is true only when the element parses as
            // true.
            var label = new LabelDocument
            {
                Id = docElement.Element("Id")?.Value ?? Guid.NewGuid().ToString(),
                Name = docElement.Element("Name")?.Value ?? "Untitled Label",
                CreatedAt = DateTime.TryParse(docElement.Element("CreatedAt")?.Value, out var created) ? created : DateTime.Now,
                ModifiedAt = DateTime.TryParse(docElement.Element("ModifiedAt")?.Value, out var modified) ? modified : DateTime.Now,
                ShowBorder = bool.TryParse(docElement.Element("ShowBorder")?.Value, out var border) && border,
                BackgroundColor = HexToColor(docElement.Element("BackgroundColor")?.Value ?? "#FFFFFFFF"),
                PrintCopies = int.TryParse(docElement.Element("PrintCopies")?.Value, out var copies) ? copies : 1
            };

            // Deserialize Size
            var sizeElement = docElement.Element("Size");
            // Without a "Size" element the size is left as the new LabelDocument sets it.
            if (sizeElement != null)
            {
                // Numeric fields inside the size block are parsed under the invariant culture set
                // above.
                label.Size = DeserializeLabelSize(sizeElement);
            }

            // Deserialize Objects
            var objectsElement = docElement.Element("Objects");
            if (objectsElement != null)
            {
                // Only direct children named "Object" are read, in document order, so the list
                // order matches the order in which Serialize wrote them.
                foreach (var element in objectsElement.Elements("Object"))
                {
                    var obj = DeserializeLabelObject(element);
                    // An object with an unknown or missing type comes back as null and is dropped
                    // without an error, so one bad entry does not stop the rest of the label from
                    // loading.
                    if (obj != null)
                    {
                        label.Objects.Add(obj);
                    }
                }
            }

            return label;
        }
        catch (Exception ex)
        {
            LanreviaLogHandler.LogHandler.LogError(ex);
            return null;
        }
        finally
        {
            // Runs after the return value is computed and after the catch, so the culture is
            // restored whether parsing succeeded, returned early, or threw.
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// Margins and corner radius are written even though the fallback size built in Serialize never
    /// sets them. DeserializeLabelSize reads a missing or unparsable margin as 0.0.
    /// </summary>
    private static XElement SerializeLabelSize(LabelSize size)
    {
        return new XElement("Size",
            new XElement("Id", size.Id),
            new XElement("Name", size.Name),
            new XElement("Category", size.Category),
            new XElement("WidthInches", size.WidthInches),
            new XElement("HeightInches", size.HeightInches),
            new XElement("MarginTop", size.MarginTop),
            new XElement("MarginBottom", size.MarginBottom),
            new XElement("MarginLeft", size.MarginLeft),
            new XElement("MarginRight", size.MarginRight),
            new XElement("CornerRadius", size.CornerRadius),
            new XElement("IsCustom", size.IsCustom)
        );
    }

    /// <summary>
    /// Each field falls back on its own: identity strings to "custom"/"Custom", width and height to
    /// 2.25 and 1.25 inches, margins and corner radius to 0.0, IsCustom to false. A block holding
    /// only a width of 4 therefore loads as a 4 by 1.25 inch size.
    /// </summary>
    private static LabelSize DeserializeLabelSize(XElement element)
    {
        return new LabelSize
        {
            Id = element.Element("Id")?.Value ?? "custom",
            Name = element.Element("Name")?.Value ?? "Custom",
            Category = element.Element("Category")?.Value ?? "Custom",
            WidthInches = double.TryParse(element.Element("WidthInches")?.Value, out var w) ? w : 2.25,
            HeightInches = double.TryParse(element.Element("HeightInches")?.Value, out var h) ? h : 1.25,
            MarginTop = double.TryParse(element.Element("MarginTop")?.Value, out var mt) ? mt : 0.0,
            MarginBottom = double.TryParse(element.Element("MarginBottom")?.Value, out var mb) ? mb : 0.0,
            MarginLeft = double.TryParse(element.Element("MarginLeft")?.Value, out var ml) ? ml : 0.0,
            MarginRight = double.TryParse(element.Element("MarginRight")?.Value, out var mr) ? mr : 0.0,
            CornerRadius = double.TryParse(element.Element("CornerRadius")?.Value, out var cr) ? cr : 0.0,
            IsCustom = bool.TryParse(element.Element("IsCustom")?.Value, out var ic) && ic
        };
    }

    /// <summary>
    /// Writes the fields every object shares, with the type stored as the enum name in the "type"
    /// attribute. DeserializeLabelObject uses that attribute to decide which reader to call.
    /// </summary>
    private static XElement SerializeLabelObject(LabelObject obj)
    {
        var element = new XElement("Object",
            new XAttribute("type", obj.ObjectType.ToString()),
            new XElement("Id", obj.Id),
            new XElement("X", obj.X),
            new XElement("Y", obj.Y),
            new XElement("Width", obj.Width),
            new XElement("Height", obj.Height),
            new XElement("Rotation", obj.Rotation),
            new XElement("ZIndex", obj.ZIndex),
            new XElement("IsLocked", obj.IsLocked)
        );

        // Serialize specific properties based on type
        switch (obj)
        {
            // The switch matches the runtime class, not ObjectType. An object whose class has no
            // case below is written with only the common fields and no properties child.
            case TextLabelObject text:
                element.Add(SerializeTextProperties(text));
                break;
            case BarcodeLabelObject barcode:
                element.Add(SerializeBarcodeProperties(barcode));
                break;
            case ImageLabelObject image:
                element.Add(SerializeImageProperties(image));
                break;
            case ShapeLabelObject shape:
                element.Add(SerializeShapeProperties(shape));
                break;
            case CounterLabelObject counter:
                element.Add(SerializeCounterProperties(counter));
                break;
            case DateTimeLabelObject dateTime:
                element.Add(SerializeDateTimeProperties(dateTime));
                break;
            case AddressLabelObject address:
                element.Add(SerializeAddressProperties(address));
                break;
        }

        return element;
    }

    /// <summary>
    /// Builds the type-specific object first, then overwrites the common fields. Values the type's
    /// constructor may have set for Id, position, size, rotation, z-order or lock are always
    /// replaced by stored values or the defaults here.
    /// </summary>
    private static LabelObject? DeserializeLabelObject(XElement element)
    {
        var typeAttr = element.Attribute("type")?.Value;
        // A missing attribute makes TryParse fail, and the object is skipped. A plain number such
        // as "99" parses even when no enum member has that value; it then reaches the default arm
        // below and also yields null.
        if (!Enum.TryParse<LabelObjectType>(typeAttr, out var objType))
            return null;

        // Each reader returns a new object even when its properties child is absent, in which case
        // every field comes from that reader's defaults.
        LabelObject? obj = objType switch
        {
            LabelObjectType.Text => DeserializeTextObject(element),
            LabelObjectType.Barcode => DeserializeBarcodeObject(element),
            LabelObjectType.Image => DeserializeImageObject(element),
            LabelObjectType.Shape => DeserializeShapeObject(element),
            LabelObjectType.Counter => DeserializeCounterObject(element),
            LabelObjectType.DateTime => DeserializeDateTimeObject(element),
            LabelObjectType.Address => DeserializeAddressObject(element),
            _ => null
        };

        if (obj != null)
        {
            // Defaults are X and Y 0, width 100, height 50, rotation 0, z-index 0, unlocked. An
            // object stored with only an id loads as a 100 by 50 box at the origin.
            obj.Id = element.Element("Id")?.Value ?? Guid.NewGuid().ToString();
            obj.X = double.TryParse(element.Element("X")?.Value, out var x) ? x : 0;
            obj.Y = double.TryParse(element.Element("Y")?.Value, out var y) ? y : 0;
            obj.Width = double.TryParse(element.Element("Width")?.Value, out var w) ? w : 100;
            obj.Height = double.TryParse(element.Element("Height")?.Value, out var h) ? h : 50;
            obj.Rotation = double.TryParse(element.Element("Rotation")?.Value, out var r) ? r : 0;
            obj.ZIndex = int.TryParse(element.Element("ZIndex")?.Value, out var z) ? z : 0;
            obj.IsLocked = bool.TryParse(element.Element("IsLocked")?.Value, out var locked) && locked;
        }

        return obj;
    }

    /// <summary>
    /// Alignments are written as enum names and colours as "#AARRGGBB" strings, the forms the
    /// reader parses back.
    /// </summary>
    private static XElement SerializeTextProperties(TextLabelObject text)
    {
        return new XElement("TextProperties",
            new XElement("Content", text.Content),
            new XElement("FontFamily", text.FontFamily),
            new XElement("FontSize", text.FontSize),
            new XElement("IsBold", text.IsBold),
            new XElement("IsItalic", text.IsItalic),
            new XElement("IsUnderline", text.IsUnderline),
            new XElement("TextColor", ColorToHex(text.TextColor)),
            new XElement("BackgroundColor", ColorToHex(text.BackgroundColor)),
            new XElement("TextAlignment", text.TextAlignment.ToString()),
            new XElement("VerticalAlignment", text.VerticalAlignment.ToString()),
            new XElement("LetterSpacing", text.LetterSpacing),
            new XElement("IsVertical", text.IsVertical),
            new XElement("ShowBorder", text.ShowBorder)
        );
    }

    /// <summary>
    /// Props may be null when the "TextProperties" child is missing. The ?. chain then hands null
    /// to every TryParse, so each field takes its default: "Text", Arial, size 14, black text,
    /// transparent background.
    /// </summary>
    private static TextLabelObject? DeserializeTextObject(XElement element)
    {
        var props = element.Element("TextProperties");
        var text = new TextLabelObject
        {
            Content = props?.Element("Content")?.Value ?? "Text",
            FontFamily = props?.Element("FontFamily")?.Value ?? "Arial",
            FontSize = double.TryParse(props?.Element("FontSize")?.Value, out var fs) ? fs : 14,
            IsBold = bool.TryParse(props?.Element("IsBold")?.Value, out var bold) && bold,
            IsItalic = bool.TryParse(props?.Element("IsItalic")?.Value, out var italic) && italic,
            IsUnderline = bool.TryParse(props?.Element("IsUnderline")?.Value, out var underline) && underline,
            TextColor = HexToColor(props?.Element("TextColor")?.Value ?? "#FF000000"),
            BackgroundColor = HexToColor(props?.Element("BackgroundColor")?.Value ?? "#00FFFFFF"),
            LetterSpacing = double.TryParse(props?.Element("LetterSpacing")?.Value, out var ls) ? ls : 0,
            IsVertical = bool.TryParse(props?.Element("IsVertical")?.Value, out var vert) && vert,
            ShowBorder = bool.TryParse(props?.Element("ShowBorder")?.Value, out var border) && border
        };

        // The alignments are assigned only when the stored name parses; otherwise the values the
        // new TextLabelObject started with are kept.
        if (Enum.TryParse<TextAlignmentOption>(props?.Element("TextAlignment")?.Value, out var ta))
            text.TextAlignment = ta;
        if (Enum.TryParse<VerticalAlignmentOption>(props?.Element("VerticalAlignment")?.Value, out var va))
            text.VerticalAlignment = va;

        return text;
    }

    /// <summary>
    /// A null DataSourcePath or DataSourceColumn is written as an empty element, so after a round
    /// trip it reads back as an empty string rather than null.
    /// </summary>
    private static XElement SerializeBarcodeProperties(BarcodeLabelObject barcode)
    {
        return new XElement("BarcodeProperties",
            new XElement("BarcodeType", barcode.BarcodeType.ToString()),
            new XElement("BarcodeData", barcode.BarcodeData),
            new XElement("BarcodeSize", barcode.BarcodeSize),
            new XElement("ShowHumanReadableText", barcode.ShowHumanReadableText),
            new XElement("TextBelow", barcode.TextBelow),
            new XElement("TextFontFamily", barcode.TextFontFamily),
            new XElement("TextFontSize", barcode.TextFontSize),
            new XElement("TextIsBold", barcode.TextIsBold),
            new XElement("TextIsItalic", barcode.TextIsItalic),
            new XElement("TextIsUnderline", barcode.TextIsUnderline),
            new XElement("TextColor", ColorToHex(barcode.TextColor)),
            new XElement("TextAlignment", barcode.TextAlignment.ToString()),
            new XElement("TextLetterSpacing", barcode.TextLetterSpacing),
            new XElement("Alignment", barcode.Alignment.ToString()),
            new XElement("UseDataSource", barcode.UseDataSource),
            new XElement("DataSourcePath", barcode.DataSourcePath ?? ""),
            new XElement("DataSourceColumn", barcode.DataSourceColumn ?? "")
        );
    }

    /// <summary>
    /// Defaults are data "12345678", size "Medium", Courier New at 10, black text. Every flag,
    /// including ShowHumanReadableText and UseDataSource, reads false unless stored as true.
    /// </summary>
    private static BarcodeLabelObject? DeserializeBarcodeObject(XElement element)
    {
        var props = element.Element("BarcodeProperties");
        var barcode = new BarcodeLabelObject
        {
            BarcodeData = props?.Element("BarcodeData")?.Value ?? "12345678",
            BarcodeSize = props?.Element("BarcodeSize")?.Value ?? "Medium",
            ShowHumanReadableText = bool.TryParse(props?.Element("ShowHumanReadableText")?.Value, out var showText) && showText,
            TextBelow = bool.TryParse(props?.Element("TextBelow")?.Value, out var textBelow) && textBelow,
            TextFontFamily = props?.Element("TextFontFamily")?.Value ?? "Courier New",
            TextFontSize = double.TryParse(props?.Element("TextFontSize")?.Value, out var fs) ? fs : 10,
            TextIsBold = bool.TryParse(props?.Element("TextIsBold")?.Value, out var bold) && bold,
            TextIsItalic = bool.TryParse(props?.Element("TextIsItalic")?.Value, out var italic) && italic,
            TextIsUnderline = bool.TryParse(props?.Element("TextIsUnderline")?.Value, out var underline) && underline,
            TextColor = HexToColor(props?.Element("TextColor")?.Value ?? "#FF000000"),
            TextLetterSpacing = double.TryParse(props?.Element("TextLetterSpacing")?.Value, out var ls) ? ls : 0,
            UseDataSource = bool.TryParse(props?.Element("UseDataSource")?.Value, out var useDs) && useDs,
            DataSourcePath = props?.Element("DataSourcePath")?.Value,
            DataSourceColumn = props?.Element("DataSourceColumn")?.Value
        };

        // BarcodeType and both alignments keep the object's initial values when the stored name is
        // absent or not a member.
        if (Enum.TryParse<BarcodeType>(props?.Element("BarcodeType")?.Value, out var bt))
            barcode.BarcodeType = bt;
        if (Enum.TryParse<TextAlignmentOption>(props?.Element("TextAlignment")?.Value, out var ta))
            barcode.TextAlignment = ta;
        // "Alignment" is parsed as TextAlignmentOption, the same enum used for the human-readable
        // text alignment.
        if (Enum.TryParse<TextAlignmentOption>(props?.Element("Alignment")?.Value, out var align))
            barcode.Alignment = align;

        return barcode;
    }

    /// <summary>
    /// The path, aspect flag and original pixel size are always written. The image bytes are added
    /// only when present.
    /// </summary>
    private static XElement SerializeImageProperties(ImageLabelObject image)
    {
        var element = new XElement("ImageProperties",
            new XElement("ImagePath", image.ImagePath ?? ""),
            new XElement("MaintainAspectRatio", image.MaintainAspectRatio),
            new XElement("OriginalWidth", image.OriginalWidth),
            new XElement("OriginalHeight", image.OriginalHeight)
        );

        // Embed image bytes if available
        if (image.ImageBytes != null && image.ImageBytes.Length > 0)
        {
            // Embeds the bytes as base64 so the label file can be loaded without the image file at
            // ImagePath.
            element.Add(new XElement("ImageData", Convert.ToBase64String(image.ImageBytes)));
        }

        return element;
    }

    /// <summary>
    /// OriginalWidth and OriginalHeight default to 0 and MaintainAspectRatio to false when missing.
    /// An empty stored path reads back as an empty string.
    /// </summary>
    private static ImageLabelObject? DeserializeImageObject(XElement element)
    {
        var props = element.Element("ImageProperties");
        var image = new ImageLabelObject
        {
            ImagePath = props?.Element("ImagePath")?.Value,
            MaintainAspectRatio = bool.TryParse(props?.Element("MaintainAspectRatio")?.Value, out var mar) && mar,
            OriginalWidth = double.TryParse(props?.Element("OriginalWidth")?.Value, out var ow) ? ow : 0,
            OriginalHeight = double.TryParse(props?.Element("OriginalHeight")?.Value, out var oh) ? oh : 0
        };

        // Load image bytes from base64 if embedded
        var imageDataElement = props?.Element("ImageData");
        // Runs only when an "ImageData" element exists and has text; otherwise the image keeps
        // just its path and no bytes are loaded here.
        if (imageDataElement != null && !string.IsNullOrEmpty(imageDataElement.Value))
        {
            try
            {
                // Invalid base64 throws before the assignment, so ImageBytes and ImageSource keep
                // their initial values. The lambda builds a new MemoryStream over the same bytes
                // each time the source is opened, so the image can be read more than once.
                image.ImageBytes = Convert.FromBase64String(imageDataElement.Value);
                // Recreate ImageSource
                // Capture image reference for lambda
                image.ImageSource = ImageSource.FromStream(() => new MemoryStream(image.ImageBytes));
            }
            catch
            {
                // If bytes loading fails, image object will still exist but without ImageSource
            }
        }

        return image;
    }

    /// <summary>
    /// ShapeType is written as it is held, and the reader takes it back as a plain string.
    /// </summary>
    private static XElement SerializeShapeProperties(ShapeLabelObject shape)
    {
        return new XElement("ShapeProperties",
            new XElement("ShapeType", shape.ShapeType),
            new XElement("FillColor", ColorToHex(shape.FillColor)),
            new XElement("StrokeColor", ColorToHex(shape.StrokeColor)),
            new XElement("StrokeWidth", shape.StrokeWidth)
        );
    }

    /// <summary>
    /// Defaults are a "Rectangle" with transparent fill, black stroke and stroke width 2.
    /// </summary>
    private static ShapeLabelObject? DeserializeShapeObject(XElement element)
    {
        var props = element.Element("ShapeProperties");
        return new ShapeLabelObject
        {
            ShapeType = props?.Element("ShapeType")?.Value ?? "Rectangle",
            FillColor = HexToColor(props?.Element("FillColor")?.Value ?? "#00FFFFFF"),
            StrokeColor = HexToColor(props?.Element("StrokeColor")?.Value ?? "#FF000000"),
            StrokeWidth = double.TryParse(props?.Element("StrokeWidth")?.Value, out var sw) ? sw : 2
        };
    }

    /// <summary>
    /// Both the start value and the current value are stored, so a reloaded counter continues from
    /// where it was saved, not from its start.
    /// </summary>
    private static XElement SerializeCounterProperties(CounterLabelObject counter)
    {
        return new XElement("CounterProperties",
            new XElement("StartValue", counter.StartValue),
            new XElement("CurrentValue", counter.CurrentValue),
            new XElement("Increment", counter.Increment),
            new XElement("LabelsPerNumber", counter.LabelsPerNumber),
            new XElement("Digits", counter.Digits),
            new XElement("FormatOption", counter.FormatOption),
            new XElement("Prefix", counter.Prefix),
            new XElement("Suffix", counter.Suffix),
            new XElement("FontFamily", counter.FontFamily),
            new XElement("FontSize", counter.FontSize),
            new XElement("IsBold", counter.IsBold),
            new XElement("TextAlignment", counter.TextAlignment.ToString())
        );
    }

    /// <summary>
    /// Integer fields default to 1, except Digits, which defaults to 3 with a matching "001 (3
    /// digits)" format option. Font defaults are Courier New at 24, not bold.
    /// </summary>
    private static CounterLabelObject? DeserializeCounterObject(XElement element)
    {
        var props = element.Element("CounterProperties");
        var counter = new CounterLabelObject
        {
            StartValue = int.TryParse(props?.Element("StartValue")?.Value, out var sv) ? sv : 1,
            CurrentValue = int.TryParse(props?.Element("CurrentValue")?.Value, out var cv) ? cv : 1,
            Increment = int.TryParse(props?.Element("Increment")?.Value, out var inc) ? inc : 1,
            LabelsPerNumber = int.TryParse(props?.Element("LabelsPerNumber")?.Value, out var lpn) ? lpn : 1,
            Digits = int.TryParse(props?.Element("Digits")?.Value, out var dig) ? dig : 3,
            FormatOption = props?.Element("FormatOption")?.Value ?? "001 (3 digits)",
            Prefix = props?.Element("Prefix")?.Value ?? "",
            Suffix = props?.Element("Suffix")?.Value ?? "",
            FontFamily = props?.Element("FontFamily")?.Value ?? "Courier New",
            FontSize = double.TryParse(props?.Element("FontSize")?.Value, out var fs) ? fs : 24,
            IsBold = bool.TryParse(props?.Element("IsBold")?.Value, out var bold) && bold
        };

        if (Enum.TryParse<TextAlignmentOption>(props?.Element("TextAlignment")?.Value, out var ta))
            counter.TextAlignment = ta;

        return counter;
    }

    /// <summary>
    /// A null FixedDateTime is written as an empty element, and a set one in round-trip "o" form.
    /// </summary>
    private static XElement SerializeDateTimeProperties(DateTimeLabelObject dateTime)
    {
        return new XElement("DateTimeProperties",
            new XElement("DateFormat", dateTime.DateFormat),
            new XElement("IncludeTime", dateTime.IncludeTime),
            new XElement("TimeFormat", dateTime.TimeFormat),
            new XElement("FontFamily", dateTime.FontFamily),
            new XElement("FontSize", dateTime.FontSize),
            new XElement("UseCurrentDateTime", dateTime.UseCurrentDateTime),
            new XElement("FixedDateTime", dateTime.FixedDateTime?.ToString("o") ?? ""),
            new XElement("TextAlignment", dateTime.TextAlignment.ToString())
        );
    }

    /// <summary>
    /// UseCurrentDateTime uses !TryParse || value, so a missing or unparsable element reads as true
    /// and only a stored "False" turns it off. IncludeTime reads false in the same situation.
    /// </summary>
    private static DateTimeLabelObject? DeserializeDateTimeObject(XElement element)
    {
        var props = element.Element("DateTimeProperties");
        var dateTime = new DateTimeLabelObject
        {
            DateFormat = props?.Element("DateFormat")?.Value ?? "MM/DD/YYYY",
            IncludeTime = bool.TryParse(props?.Element("IncludeTime")?.Value, out var it) && it,
            TimeFormat = props?.Element("TimeFormat")?.Value ?? "hh:mm tt",
            FontFamily = props?.Element("FontFamily")?.Value ?? "Segoe UI",
            FontSize = double.TryParse(props?.Element("FontSize")?.Value, out var fs) ? fs : 14,
            UseCurrentDateTime = !bool.TryParse(props?.Element("UseCurrentDateTime")?.Value, out var ucdt) || ucdt
        };

        var fixedDateStr = props?.Element("FixedDateTime")?.Value;
        // The empty string written for a null value is skipped here, so FixedDateTime stays at its
        // initial value instead of failing to parse.
        if (!string.IsNullOrEmpty(fixedDateStr) && DateTime.TryParse(fixedDateStr, out var fixedDate))
            dateTime.FixedDateTime = fixedDate;

        if (Enum.TryParse<TextAlignmentOption>(props?.Element("TextAlignment")?.Value, out var ta))
            dateTime.TextAlignment = ta;

        return dateTime;
    }

    /// <summary>
    /// DataSourceRows is flattened to a comma-separated string, for example [3, 7, 12] becomes
    /// "3,7,12". A null or empty list is written as "".
    /// </summary>
    private static XElement SerializeAddressProperties(AddressLabelObject address)
    {
        return new XElement("AddressProperties",
            new XElement("Name", address.Name),
            new XElement("AddressLine1", address.AddressLine1),
            new XElement("AddressLine2", address.AddressLine2 ?? ""),
            new XElement("City", address.City),
            new XElement("State", address.State),
            new XElement("ZipCode", address.ZipCode),
            new XElement("Country", address.Country ?? ""),
            new XElement("FontFamily", address.FontFamily),
            new XElement("FontSize", address.FontSize),
            new XElement("IsBold", address.IsBold),
            new XElement("IsItalic", address.IsItalic),
            new XElement("IsUnderline", address.IsUnderline),
            new XElement("TextAlignment", address.TextAlignment.ToString()),
            new XElement("LineSpacingOption", address.LineSpacingOption),
            new XElement("LineSpacing", address.LineSpacing),
            new XElement("ShowIntelligentMailBarcode", address.ShowIntelligentMailBarcode),
            new XElement("BarcodeAbove", address.BarcodeAbove),
            new XElement("ImbBarcodeId", address.ImbBarcodeId),
            new XElement("ImbServiceType", address.ImbServiceType),
            new XElement("ImbMailerId", address.ImbMailerId),
            new XElement("ImbSerialNumber", address.ImbSerialNumber),
            new XElement("ImbAutoIncrementSerial", address.ImbAutoIncrementSerial),
            new XElement("DataSourcePath", address.DataSourcePath ?? ""),
            new XElement("DataSourceRows", address.DataSourceRows != null && address.DataSourceRows.Count > 0 ? string.Join(",", address.DataSourceRows) : "")
        );
    }

    /// <summary>
    /// Strings with no stored value fall back to "" or to the fixed defaults shown. AddressLine2,
    /// Country and DataSourcePath become null when their element is missing, but "" when it is
    /// present and empty.
    /// </summary>
    private static AddressLabelObject? DeserializeAddressObject(XElement element)
    {
        var props = element.Element("AddressProperties");
        // ImbAutoIncrementSerial uses !TryParse || value, so it defaults to true when missing.
        // ShowIntelligentMailBarcode and BarcodeAbove default to false.
        var address = new AddressLabelObject
        {
            Name = props?.Element("Name")?.Value ?? "John Smith",
            AddressLine1 = props?.Element("AddressLine1")?.Value ?? "",
            AddressLine2 = props?.Element("AddressLine2")?.Value,
            City = props?.Element("City")?.Value ?? "",
            State = props?.Element("State")?.Value ?? "",
            ZipCode = props?.Element("ZipCode")?.Value ?? "",
            Country = props?.Element("Country")?.Value,
            FontFamily = props?.Element("FontFamily")?.Value ?? "Arial",
            FontSize = double.TryParse(props?.Element("FontSize")?.Value, out var fs) ? fs : 12,
            IsBold = bool.TryParse(props?.Element("IsBold")?.Value, out var bold) && bold,
            IsItalic = bool.TryParse(props?.Element("IsItalic")?.Value, out var italic) && italic,
            IsUnderline = bool.TryParse(props?.Element("IsUnderline")?.Value, out var underline) && underline,
            LineSpacingOption = props?.Element("LineSpacingOption")?.Value ?? "Normal",
            LineSpacing = double.TryParse(props?.Element("LineSpacing")?.Value, out var ls) ? ls : 1.4,
            ShowIntelligentMailBarcode = bool.TryParse(props?.Element("ShowIntelligentMailBarcode")?.Value, out var showImb) && showImb,
            BarcodeAbove = bool.TryParse(props?.Element("BarcodeAbove")?.Value, out var above) && above,
            ImbBarcodeId = props?.Element("ImbBarcodeId")?.Value ?? "00",
            ImbServiceType = props?.Element("ImbServiceType")?.Value ?? "000",
            ImbMailerId = props?.Element("ImbMailerId")?.Value ?? "000000",
            ImbSerialNumber = props?.Element("ImbSerialNumber")?.Value ?? "000000000",
            ImbAutoIncrementSerial = !bool.TryParse(props?.Element("ImbAutoIncrementSerial")?.Value, out var autoInc) || autoInc,
            DataSourcePath = props?.Element("DataSourcePath")?.Value,
            DataSourceRows = ParseIntList(props?.Element("DataSourceRows")?.Value)
        };

        if (Enum.TryParse<TextAlignmentOption>(props?.Element("TextAlignment")?.Value, out var ta))
            address.TextAlignment = ta;

        return address;
    }

    /// <summary>
    /// Reverses the join in SerializeAddressProperties and always returns a list, never null. Null,
    /// empty or whitespace input gives an empty list.
    /// </summary>
    private static List<int> ParseIntList(string? value)
    {
        var list = new List<int>();
        if (string.IsNullOrWhiteSpace(value))
            return list;
        // Pieces are trimmed before parsing, and pieces that are not integers are dropped
        // silently: "3, x ,12" yields [3, 12].
        foreach (var part in value.Split(','))
        {
            if (int.TryParse(part.Trim(), out var num))
                list.Add(num);
        }
        return list;
    }

    /// <summary>
    /// The output includes alpha, so a transparent colour is written as "#00..." and HexToColor can
    /// restore the alpha exactly.
    /// </summary>
    private static string ColorToHex(Color color)
    {
        // Use MAUI's ToArgbHex method which returns "#AARRGGBB" format
        return color.ToArgbHex(includeAlpha: true);
    }

    /// <summary>
    /// Any text Color.FromArgb rejects becomes opaque black, so a corrupted colour value never
    /// stops a label from loading.
    /// </summary>
    private static Color HexToColor(string hex)
    {
        try
        {
            return Color.FromArgb(hex);
        }
        catch
        {
            // Return black as fallback if parsing fails
            return Colors.Black;
        }
    }
}
