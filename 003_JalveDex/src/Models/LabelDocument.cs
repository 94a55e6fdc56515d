/*
 * A printable label: size, visual settings and a collection of objects ordered by ZIndex. It also
 * holds the data rows picked per object and computes how many copies to print. Clone makes an
 * independent document with fresh objects and no file. The Set*Inches methods write straight into
 * Size.
 */
using System.Collections.ObjectModel;

namespace JalveDex.Models;

public class LabelDocument
{
    /// <summary>
    /// Each new instance, including a deserialized one before its Id is set, gets a fresh GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "Untitled Label";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime ModifiedAt { get; set; } = DateTime.Now;
    public bool ShowBorder { get; set; }
    public Color BackgroundColor { get; set; } = Colors.White;
    public int PrintCopies { get; set; } = 1;
    public LabelSize Size { get; set; } = LabelSize.GetDefaultSizes().First();
    public ObservableCollection<LabelObject> Objects { get; set; } = new();
    public string? FilePath { get; set; }
    public bool IsDirty { get; set; }

    // Object Id -> indexes of the selected data rows
    public Dictionary<string, List<string>>? SelectedAddressIndices { get; set; }
    /// <summary>
    /// Same shape as SelectedAddressIndices, for barcode objects.
    /// </summary>
    public Dictionary<string, List<string>>? SelectedBarcodeIndices { get; set; }

    public void AddObject(LabelObject obj)
    {
        // A new object goes on top. For example, with ZIndex values 0 and 3 the new one gets 4,
        // and the first object gets 0.
        obj.ZIndex = Objects.Count == 0 ? 0 : Objects.Max(o => o.ZIndex) + 1;
        Objects.Add(obj);
    }

    public void RemoveObject(LabelObject obj) => Objects.Remove(obj);

    /// <summary>
    /// The maximum includes obj itself, so an object already on top still moves up by one.
    /// </summary>
    public void BringToFront(LabelObject obj) => obj.ZIndex = Objects.Max(o => o.ZIndex) + 1;

    /// <summary>
    /// ZIndex may go negative, for example 0 becomes -1.
    /// </summary>
    public void SendToBack(LabelObject obj) => obj.ZIndex = Objects.Min(o => o.ZIndex) - 1;

    /// <summary>
    /// Deep copy as a new document (new Id, no file)
    /// </summary>
    public LabelDocument Clone()
    {
        // MemberwiseClone copies every field; the reference fields below are then replaced so the
        // copy does not share them.
        var clone = (LabelDocument)MemberwiseClone();
        clone.Id = Guid.NewGuid().ToString();
        clone.FilePath = null;
        clone.Size = Size.Clone();
        clone.SelectedAddressIndices = null;
        clone.SelectedBarcodeIndices = null;
        clone.Objects = new ObservableCollection<LabelObject>();
        foreach (var obj in Objects)
        {
            var copy = obj.Clone();
            // Position and lock state are set from the source whatever LabelObject.Clone sets, so
            // the copy sits exactly where the original does.
            copy.X = obj.X;
            copy.Y = obj.Y;
            copy.IsLocked = obj.IsLocked;
            clone.Objects.Add(copy);
        }
        return clone;
    }

    /// <summary>
    /// Number of copies to print: the largest count of selected rows of any address or barcode object,
    /// or the document's own copy count when no row is selected anywhere
    /// </summary>
    public int CalculatePrintCopies(Dictionary<string, List<AddressData>> selectedAddresses, Dictionary<string, List<BarcodeData>> selectedBarcodes)
    {
        // Counts checked rows per object and takes the largest. For example, 3 of 5 addresses on
        // one object and 1 barcode on another gives 3. DefaultIfEmpty gives 0 when both
        // dictionaries are empty.
        var selectedCount = selectedAddresses.Values.Select(list => list.Count(a => a.IsSelected))
            .Concat(selectedBarcodes.Values.Select(list => list.Count(b => b.IsSelected)))
            .DefaultIfEmpty(0)
            .Max();
        // With no row selected the document's own count is used, and the result is at least 1. A
        // PrintCopies of 0 still prints one copy.
        return Math.Max(1, selectedCount > 0 ? selectedCount : PrintCopies);
    }

    /// <summary>
    /// These setters write through to Size without validation and without setting IsDirty.
    /// </summary>
    public void SetWidthInches(double value) => Size.WidthInches = value;
    public void SetHeightInches(double value) => Size.HeightInches = value;
    public void SetMarginTopInches(double value) => Size.MarginTop = value;
    public void SetMarginBottomInches(double value) => Size.MarginBottom = value;
    public void SetMarginLeftInches(double value) => Size.MarginLeft = value;
    public void SetMarginRightInches(double value) => Size.MarginRight = value;
    public void SetCornerRadiusInches(double value) => Size.CornerRadius = value;
}
