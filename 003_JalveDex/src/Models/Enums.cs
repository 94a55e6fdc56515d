namespace JalveDex.Models;

/// <summary>
/// Kind of a label object; the names are written to .lbl files
/// </summary>
public enum LabelObjectType
{
    Text,
    Barcode,
    Image,
    Shape,
    Counter,
    DateTime,
    Address
}

public enum TextAlignmentOption
{
    Left,
    Center,
    Right
}

public enum VerticalAlignmentOption
{
    Top,
    Middle,
    Bottom
}

public enum PrintOrientation
{
    Portrait,
    Landscape
}

public enum PrintScaleMode
{
    ActualSize,
    FitToLabel,
    Custom
}

/// <summary>
/// App language, stored as its number in "pref_language"
/// </summary>
public enum Language
{
    English,
    Spanish,
    Italian,
    French,
    German
}

/// <summary>
/// Buttons and behaviour of a MessagePopup; Information shows an OK button only
/// </summary>
public enum MessageType
{
    Information,
    AppUpdate,
    Confirmation,
    FileDownload,
    LanguageUpdate
}
