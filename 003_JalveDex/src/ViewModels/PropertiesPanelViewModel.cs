/*
 * Keeps a set of bindable edit fields in step with whichever label object is selected. Setting
 * SelectedObject copies its position, size and rotation into the fields. When the object is a text
 * or barcode object, its type-specific values are copied as well. Each field's change hook then
 * writes later edits straight back into the selected object. A type check in each hook makes text
 * fields act only on text objects and barcode fields act only on barcode objects. The collections
 * fixed in the constructor supply the choices for the pickers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JalveDex.Models;
using System.Collections.ObjectModel;

namespace JalveDex.ViewModels;

public partial class PropertiesPanelViewModel : ObservableObject
{
    /// <summary>
    /// Assigning this runs OnSelectedObjectChanged after the field already holds the new object, so
    /// every hook fired during that load targets the new object.
    /// </summary>
    [ObservableProperty]
    private LabelObject? selectedObject;
    
    [ObservableProperty]
    private LabelDocument? currentLabel;
    
    [ObservableProperty]
    private string textContent = "";
    
    [ObservableProperty]
    private string selectedFont = "Segoe UI";
    
    [ObservableProperty]
    private double fontSize = 16;
    
    [ObservableProperty]
    private bool isBold;
    
    [ObservableProperty]
    private bool isItalic;
    
    [ObservableProperty]
    private bool isUnderline;
    
    [ObservableProperty]
    private string barcodeData = "";
    
    [ObservableProperty]
    private BarcodeType selectedBarcodeType;
    
    [ObservableProperty]
    private bool showBarcodeText = true;
    
    [ObservableProperty]
    private double objectX;
    
    [ObservableProperty]
    private double objectY;
    
    [ObservableProperty]
    private double objectWidth;
    
    [ObservableProperty]
    private double objectHeight;
    
    [ObservableProperty]
    private double objectRotation;

    public ObservableCollection<string> AvailableFonts { get; }
    public ObservableCollection<double> AvailableFontSizes { get; }
    public ObservableCollection<BarcodeType> AvailableBarcodeTypes { get; }

    partial void OnSelectedObjectChanged(LabelObject? value)
    {
        // A null selection leaves every field at the previous object's values, and the write-back
        // hooks then do nothing because they test SelectedObject first.
        if (value == null) return;
        
        // Update common properties
        ObjectX = value.X;
        ObjectY = value.Y;
        ObjectWidth = value.Width;
        ObjectHeight = value.Height;
        ObjectRotation = value.Rotation;

        // Update text-specific properties
        if (value is TextLabelObject textObj)
        {
            TextContent = textObj.Content;
            SelectedFont = textObj.FontFamily;
            FontSize = textObj.FontSize;
            IsBold = textObj.IsBold;
            IsItalic = textObj.IsItalic;
            IsUnderline = textObj.IsUnderline;
        }

        // Update barcode-specific properties
        if (value is BarcodeLabelObject barcodeObj)
        {
            BarcodeData = barcodeObj.BarcodeData;
            SelectedBarcodeType = barcodeObj.BarcodeType;
            ShowBarcodeText = barcodeObj.ShowHumanReadableText;
        }
    }

    partial void OnTextContentChanged(string value)
    {
        // The guard means that editing text properties while a barcode is selected changes only
        // this view model.
        if (SelectedObject is TextLabelObject textObj)
        {
            textObj.Content = value;
        }
    }

    partial void OnSelectedFontChanged(string value)
    {
        if (SelectedObject is TextLabelObject textObj)
        {
            textObj.FontFamily = value;
        }
    }

    partial void OnFontSizeChanged(double value)
    {
        if (SelectedObject is TextLabelObject textObj)
        {
            textObj.FontSize = value;
        }
    }

    partial void OnIsBoldChanged(bool value)
    {
        if (SelectedObject is TextLabelObject textObj)
        {
            textObj.IsBold = value;
        }
    }

    partial void OnIsItalicChanged(bool value)
    {
        if (SelectedObject is TextLabelObject textObj)
        {
            textObj.IsItalic = value;
        }
    }

    partial void OnIsUnderlineChanged(bool value)
    {
        if (SelectedObject is TextLabelObject textObj)
        {
            textObj.IsUnderline = value;
        }
    }

    partial void OnBarcodeDataChanged(string value)
    {
        if (SelectedObject is BarcodeLabelObject barcodeObj)
        {
            barcodeObj.BarcodeData = value;
        }
    }

    partial void OnSelectedBarcodeTypeChanged(BarcodeType value)
    {
        if (SelectedObject is BarcodeLabelObject barcodeObj)
        {
            barcodeObj.BarcodeType = value;
        }
    }

    partial void OnShowBarcodeTextChanged(bool value)
    {
        if (SelectedObject is BarcodeLabelObject barcodeObj)
        {
            barcodeObj.ShowHumanReadableText = value;
        }
    }

    /// <summary>
    /// Geometry applies to any LabelObject, so these hooks check only for null.
    /// </summary>
    partial void OnObjectXChanged(double value)
    {
        if (SelectedObject != null)
            SelectedObject.X = value;
    }

    partial void OnObjectYChanged(double value)
    {
        if (SelectedObject != null)
            SelectedObject.Y = value;
    }

    partial void OnObjectWidthChanged(double value)
    {
        if (SelectedObject != null)
            SelectedObject.Width = value;
    }

    partial void OnObjectHeightChanged(double value)
    {
        if (SelectedObject != null)
            SelectedObject.Height = value;
    }

    partial void OnObjectRotationChanged(double value)
    {
        if (SelectedObject != null)
            SelectedObject.Rotation = value;
    }

    public PropertiesPanelViewModel()
    {
        // The default selectedFont "Segoe UI" is the first entry here, and the default fontSize 16
        // appears in the size list.
        AvailableFonts = new ObservableCollection<string>
        {
            "Segoe UI", "Arial", "Helvetica", "Times New Roman", "Courier New",
            "Georgia", "Verdana", "Calibri", "Tahoma", "Impact"
        };

        AvailableFontSizes = new ObservableCollection<double>
        {
            8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 48, 72
        };

        // Lists every BarcodeType value, so the picker offers a new enum member without any change
        // here.
        AvailableBarcodeTypes = new ObservableCollection<BarcodeType>(
            Enum.GetValues<BarcodeType>());
    }
}
