/*
 * Declares the view model's injected services, shared state and bindable collections, and wires it
 * up at construction. The selection maps hold, for each label object Id, the rows a picker offers
 * and which of them are marked. PrintCopies is not stored here; it is read from and written to the
 * current label. The constructor subscribes to label service events, registers UpdatePrintCopies
 * with the shared action singleton, fills the label size lists and then takes the service's
 * current label.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using JalveDex.Models;
using JalveDex.Services;

namespace JalveDex.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly ILabelService _labelService;
    private readonly IPrintService _printService;
    private readonly ITemplateService _templateService;
    private readonly IFileService _fileService;
    private readonly ILabelSizeService _labelSizeService;

    private LabelObject? _clipboardObject;
    private readonly List<LabelDocument> _batchLabels = new();
    /// <summary>
    /// Rows imported for address objects; SyncSelectionStateFromDocument copies them into
    /// SelectedAddressMap entries.
    /// </summary>
    private List<AddressData> _globalImportedAddresses = new();
    private object? _barcodeSettingsView;

    public List<AddressData> GlobalImportedAddresses => _globalImportedAddresses;
    public Views.BarcodeSettingsView? BarcodeSettingsView => _barcodeSettingsView as Views.BarcodeSettingsView;

    /// <summary>
    /// Display names of the imported addresses, shown by the address picker
    /// </summary>
    public ObservableCollection<string> AddressList { get; } = new();

    /// <summary>
    /// Object Id -> its data rows (IsSelected = printed)
    /// </summary>
    public Dictionary<string, List<AddressData>> SelectedAddressMap { get; } = new();
    public Dictionary<string, List<BarcodeData>> SelectedBarcodeMap { get; } = new();

    public ObservableCollection<PickerOption<string, PrinterInfo>> AvailablePrinterOptions { get; } = new();
    public ObservableCollection<PickerOption<string, LabelSize>> AvailableLabelSizesOptions { get; } = new();

    [ObservableProperty]
    private PickerOption<string, PrinterInfo>? selectedPrinterOption;

    [ObservableProperty]
    private PickerOption<string, LabelSize>? selectedAvailableLabelSizeOption;

    [ObservableProperty]
    private string selectedUnit = "Inches (in)";

    /// <summary>
    /// Any value other than the exact millimetre string switches editing to inches.
    /// </summary>
    partial void OnSelectedUnitChanged(string value) => EditUseMetric = value == "Millimeters (mm)";

    /// <summary>
    /// Number of labels to print, kept in the current label
    /// </summary>
    public int PrintCopies
    {
        // Falls back to 1 when there is no current label, and the setter then ignores assignments,
        // since the count lives on the document.
        get => CurrentLabel?.PrintCopies ?? 1;
        set
        {
            if (CurrentLabel == null || CurrentLabel.PrintCopies == value) return;
            CurrentLabel.PrintCopies = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// PrintCopies reads through CurrentLabel, so swapping the document must announce it as well.
    /// </summary>
    partial void OnCurrentLabelChanged(LabelDocument? value) => OnPropertyChanged(nameof(PrintCopies));

    public MainViewModel(ILabelService labelService, IPrintService printService, ITemplateService templateService,
        IFileService fileService, ILabelSizeService labelSizeService)
    {
        _labelService = labelService;
        _printService = printService;
        _templateService = templateService;
        _fileService = fileService;
        _labelSizeService = labelSizeService;

        _labelService.LabelChanged += OnLabelChanged;
        _labelService.ObjectSelected += OnObjectSelected;
        // Lets other components trigger a copies recalculation; this instance replaces any
        // previously registered action.
        Core.ActionSingleton.Instance.UpdatePrintCopiesAction = UpdatePrintCopies;

        RefreshLabelSizes();
        CurrentLabel = _labelService.CurrentLabel;
    }
}
