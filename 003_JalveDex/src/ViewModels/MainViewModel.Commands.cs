using System.Collections.ObjectModel;
using JalveDex.Core;
using JalveDex.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using System.Linq;
using System;
using System.Threading.Tasks;
namespace JalveDex.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Label sizes must be loaded before the size matching below runs. Errors go to StatusMessage
    /// instead of being thrown, and IsLoading is always reset.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            // Load label sizes FIRST before setting CurrentLabel
            if (AvailableLabelSizes == null || !AvailableLabelSizes.Any())
            {
                RefreshLabelSizes();
            }

            // Load printers
            // Store current selection object before reloading printers (if any)
            var currentSelection = SelectedPrinter;
            
            var printers = (await _printService.GetPrintersAsync()).ToList();
            AvailablePrinters = new ObservableCollection<PrinterInfo>(printers);
            // The picker options are rebuilt from scratch, so they always mirror AvailablePrinters
            // one to one.
            AvailablePrinterOptions.Clear();
            foreach (var p in AvailablePrinters)
            {
                AvailablePrinterOptions.Add(new PickerOption<string, PrinterInfo>()
                {
                    Key = p.Name,
                    Value = p
                });
            }
            
            // Restore last printer selection (prefer current selection, then saved preference)
            var lastPrinterName = currentSelection?.Name ?? Preferences.Get("pref_last_printer", string.Empty);
            // A remembered printer is used only if a printer with that exact name still exists.
            // With no printers at all, the selection becomes null.
            if (!string.IsNullOrEmpty(lastPrinterName) && printers.Any(p => p.Name == lastPrinterName))
            {
                SelectedPrinterOption = AvailablePrinterOptions.FirstOrDefault(p => p.Value.Name == lastPrinterName);
            }
            else
            {
                // Default to first printer if saved printer not found or no saved preference
                SelectedPrinterOption = AvailablePrinterOptions.FirstOrDefault();
            }

            // Load templates
            var templates = await _templateService.GetTemplatesAsync();
            Templates = new ObservableCollection<LabelTemplate>(templates);

            // Load recent files
            var recentFiles = await _fileService.GetRecentFilesAsync();
            RecentFiles = new ObservableCollection<RecentFile>(recentFiles);

            // Sync SelectedAvailableLabelSizeOption with CurrentLabel.Size after label sizes are loaded
            if (CurrentLabel?.Size != null)
            {
                var currentSize = CurrentLabel.Size;
                
                // First, try to find by exact Id match
                var matchingSize = AvailableLabelSizes.FirstOrDefault(s => s.Id == currentSize.Id);
                
                // If not found by Id, try to find by dimensions (for custom sizes)
                if (matchingSize == null)
                {
                    // The tolerance is 0.01 inch. For example, 2.255 matches 2.25, but 2.27 does
                    // not.
                    matchingSize = AvailableLabelSizes.FirstOrDefault(s =>
                        Math.Abs(s.WidthInches - currentSize.WidthInches) < 0.01 &&
                        Math.Abs(s.HeightInches - currentSize.HeightInches) < 0.01);
                }
                
                if (matchingSize != null)
                {
                    // If no option carries that Id, the selection becomes null.
                    SelectedAvailableLabelSizeOption = AvailableLabelSizesOptions.FirstOrDefault(s => s.Value.Id == matchingSize.Id);
                }
            }
            
            // These are raised explicitly so bindings re-read even when the references did not
            // change.
            OnPropertyChanged(nameof(CurrentLabel));
            OnPropertyChanged(nameof(AvailableLabelSizes));
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error initializing: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
    
    /// <summary>
    /// The maps are pruned before the selection is synced from the document. Print copies are
    /// recalculated only after both steps, and only then is PrintCopies raised.
    /// </summary>
    private void OnLabelChanged(object? sender, LabelDocument label)
    {
        CurrentLabel = label;
        
        // Clean up selection maps for deleted objects
        CleanupSelectionMaps();
        
        SyncSelectionStateFromDocument();
        
        OnPropertyChanged(nameof(CurrentLabel));
        UpdatePrintCopies();
        OnPropertyChanged(nameof(PrintCopies));
    }
    
    [RelayCommand]
    private void NewLabel()
    {
        // Falls back to the built-in sizes when none are available. First() throws if that list is
        // empty too.
        var defaultSize = AvailableLabelSizes.FirstOrDefault() ?? LabelSize.GetDefaultSizes().First();
        CurrentLabel = _labelService.CreateNewLabel(defaultSize);
        CurrentLabel.PrintCopies = 1;
        SelectedObject = null;
        CurrentScreen = "Designer";
        
        // Update ActiveLabelSizeOptions after label changes
        if (CurrentLabel?.Size != null)
        {
            LoadLabelSizeToEdit(CurrentLabel.Size);
        }
        
        OnPropertyChanged(nameof(PrintCopies));
        StatusMessage = "New label created";
    }
    
    [RelayCommand]
    private async Task OpenLabelAsync()
    {
        try 
        {
            // A null or empty path ends the command without any status message.
            var filePath = await _fileService.PickOpenFileAsync(["lbl"]);
            
            if (string.IsNullOrEmpty(filePath))
                return;

            var result = await OpenLabelByPathAsync(filePath);
            if (!result)
            {
                StatusMessage = "Failed to open label file";
            }
        }
        catch (Exception ex)
        {
            // Exceptions are only logged; the user sees no status for them.
            LanreviaLogHandler.LogHandler.LogError(ex);
        }
    }
    
    [RelayCommand]
    private async Task SaveLabelAsync()
    {
        // Always prompt for file path (Save As behavior)
        var filePath = await _fileService.PickSaveFileAsync(CurrentLabel.Name, ["lbl"]);
        
        if (string.IsNullOrEmpty(filePath))
            return;
        
        // Update label name from file name
        CurrentLabel.Name = Path.GetFileNameWithoutExtension(filePath);
        
        // The name was already changed above, so it keeps the file name even if the save below
        // fails.
        IsLoading = true;
        var success = await _labelService.SaveLabelAsync(CurrentLabel, filePath);
        IsLoading = false;
        
        if (success)
        {
            // The recent list is reloaded from the file service instead of being edited locally.
            await _fileService.AddRecentFileAsync(filePath, CurrentLabel.Name, CurrentLabel.Size);
            var recentFiles = await _fileService.GetRecentFilesAsync();
            RecentFiles = new ObservableCollection<RecentFile>(recentFiles);
            StatusMessage = $"Saved: {CurrentLabel.Name} to {filePath}";
        }
        else
        {
            StatusMessage = "Failed to save label";
        }
    }
    
    [RelayCommand]
    private async Task SaveLabelAsAsync()
    {
        await SaveLabelAsync(); // Same as save for now
    }
    
    [RelayCommand]
    private async Task OpenRecentFileAsync(RecentFile recentFile)
    {
        IsLoading = true;
        var label = await _labelService.OpenLabelAsync(recentFile.FilePath);
        IsLoading = false;
        
        if (label != null)
        {
            CurrentScreen = "Designer";
            StatusMessage = $"Opened: {label.Name}";
        }
        else
        {
            StatusMessage = "Failed to open file";
        }
    }
    
    /// <summary>
    /// Method to open a label/labels by a given file path.
    /// On success the method returns true
    /// On failure the methods return false
    /// </summary>
    public async Task<bool> OpenLabelByPathAsync(string filePath)
    {
        // Size matching tries the exact Id first, then name plus dimensions, then dimensions only.
        // An unmatched custom size is re-added. An unmatched built-in size keeps the instance
        // loaded from the file.
        if (string.IsNullOrEmpty(filePath))
            return false;

        IsLoading = true;
        try
        {
            var label = (await _labelService.OpenLabelAsync(filePath));
            if (label != null)
            {
                // Ensure label sizes are loaded before syncing
                if (AvailableLabelSizes == null || !AvailableLabelSizes.Any())
                {
                    RefreshLabelSizes();
                }
                
                // Sync SelectedAvailableLabelSizeOption with label size from file
                if (label.Size != null)
                {
                    var loadedSize = label.Size;
                    
                    // First, try to find by exact Id match
                    var matchingSize = AvailableLabelSizes.FirstOrDefault(s => s.Id == loadedSize.Id);
                    
                    // If not found by Id, try to find by Name and dimensions
                    if (matchingSize == null)
                    {
                        matchingSize = AvailableLabelSizes.FirstOrDefault(s => 
                            s.Name == loadedSize.Name &&
                            Math.Abs(s.WidthInches - loadedSize.WidthInches) < 0.01 &&
                            Math.Abs(s.HeightInches - loadedSize.HeightInches) < 0.01);
                    }
                    
                    // If still not found, try to find by dimensions only (for custom sizes with different IDs)
                    if (matchingSize == null)
                    {
                        matchingSize = AvailableLabelSizes.FirstOrDefault(s => 
                            Math.Abs(s.WidthInches - loadedSize.WidthInches) < 0.01 &&
                            Math.Abs(s.HeightInches - loadedSize.HeightInches) < 0.01);
                    }
                    
                    if (matchingSize != null)
                    {
                        // Found matching size - use it
                        label.Size = matchingSize;
                    }
                    else
                    {
                        // If this is a custom size that was removed from AvailableLabelSizes, add it back
                        if (loadedSize.IsCustom)
                        {
                            // Re-add the custom size to AvailableLabelSizes
                            _labelSizeService.AddCustomSize(loadedSize);
                            // The refresh makes the re-added size visible in AvailableLabelSizes.
                            // If the Id lookup still fails, the label keeps the loaded instance.
                            RefreshLabelSizes();
                            
                            // Find the size again after adding
                            matchingSize = AvailableLabelSizes.FirstOrDefault(s => s.Id == loadedSize.Id);
                            if (matchingSize != null)
                            {
                                label.Size = matchingSize;
                            }
                        }
                    }
                }
                else
                {
                    // Label has no size, use first available
                    label.Size = AvailableLabelSizes.FirstOrDefault();
                }
                // When the file had no size and AvailableLabelSizes is empty, Size is null here
                // and LoadLabelSizeToEdit is skipped.
                CurrentLabel = label;
                
                // Update ActiveLabelSizeOptions after label changes
                if (CurrentLabel?.Size != null)
                {
                    LoadLabelSizeToEdit(CurrentLabel.Size);
                }
                
                // An exception from here on, including RestoreDataSourcesAsync, makes the method
                // return false even though CurrentLabel has already been replaced.
                await _fileService.AddRecentFileAsync(filePath, label.Name, label.Size);
                var recentFiles = await _fileService.GetRecentFilesAsync();
                RecentFiles = new ObservableCollection<RecentFile>(recentFiles);
                CurrentScreen = "Designer";
                StatusMessage = $"Opened: {label.Name}";
                OnPropertyChanged(nameof(CurrentLabel));
                OnPropertyChanged(nameof(AvailableLabelSizes));
                await RestoreDataSourcesAsync();
                return true;
            }
            StatusMessage = "Failed to open label file";
            return false;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error opening file: {ex.Message}";
            return false;
        } 
        finally 
        {
            IsLoading = false;
        }
    }
    
    /// <summary>
    /// Method to apply Template
    /// </summary>
    /// <param name="template"></param>
    public void ApplyTemplate(LabelTemplate template)
    {
        if (template == null) return;
        
        var newLabel = _labelService.CreateNewLabel();
        newLabel.Name = $"New from {template.Name}";
        // Find matching size from AvailableLabelSizes instead of using template size directly
        // This ensures it becomes the "current" size in the application
        if (template.Size != null)
        {
            // Only the dimensions are compared, not the Id, so any available size of the same
            // width and height is used. A template without a size keeps whatever CreateNewLabel
            // set.
            var matchingSize = AvailableLabelSizes.FirstOrDefault(s => 
                Math.Abs(s.WidthInches - template.Size.WidthInches) < 0.01 &&
                Math.Abs(s.HeightInches - template.Size.HeightInches) < 0.01);
            
            if (matchingSize != null)
            {
                // Use the matching size from available sizes (which may be the current/custom size)
                newLabel.Size = matchingSize;
            }
            else
            {
                // Template size not found in available sizes, use it but it won't be the "current" size
                newLabel.Size = template.Size;
            }
        }
        CurrentLabel = newLabel;
        
        // Update ActiveLabelSizeOptions after label changes
        if (CurrentLabel?.Size != null)
        {
            LoadLabelSizeToEdit(CurrentLabel.Size);
        }
        
        StatusMessage = $"Created new label from template: {template.Name}";
    }
    
    [RelayCommand]
    private void Undo()
    {
        // Save current selection state before undo (in case we need it)
        SaveSelectionStateToDocument();
        
        _labelService.Undo();
        // Deselection runs after the undo, and the print copies state is recomputed from the
        // restored object set.
        ActionSingleton.Instance?.DeselectAllObjectsWhileUndoRedoAction?.Invoke();
        
        RefreshAddressPickerUI();
        
        StatusMessage = "Undo";
        if (CurrentLabel != null)
        {
            var hasAddressOrBarcodeObject = CurrentLabel.Objects.Any(o => o.ObjectType == LabelObjectType.Address || o.ObjectType == LabelObjectType.Barcode);
            ActionSingleton.Instance?.UpdatePrintCopiesEntryDisabilityAction?.Invoke(hasAddressOrBarcodeObject);
        }
    }
    
    [RelayCommand]
    private void Redo()
    {
        // Save current selection state before redo (in case we need it)
        SaveSelectionStateToDocument();
        
        _labelService.Redo();
        ActionSingleton.Instance?.DeselectAllObjectsWhileUndoRedoAction?.Invoke();
        
        RefreshAddressPickerUI();
        
        StatusMessage = "Redo";
        if (CurrentLabel != null)
        {
            var hasAddressOrBarcodeObject = CurrentLabel.Objects.Any(o => o.ObjectType == LabelObjectType.Address || o.ObjectType == LabelObjectType.Barcode);
            ActionSingleton.Instance?.UpdatePrintCopiesEntryDisabilityAction?.Invoke(hasAddressOrBarcodeObject);
        }
    }
    
    [RelayCommand]
    private void Cut()
    {
        if (SelectedObject == null) return;
        
        // The clone is taken before the object is removed from the label.
        _clipboardObject = SelectedObject.Clone();
        _labelService.RemoveObject(SelectedObject);
        SelectedObject = null;
        StatusMessage = $"Cut {_clipboardObject.ObjectType} object";
    }
    
    [RelayCommand]
    private void Copy()
    {
        if (SelectedObject == null) return;
        
        _clipboardObject = SelectedObject.Clone();
        StatusMessage = $"Copied {_clipboardObject.ObjectType} object";
    }
    
    [RelayCommand]
    private void Paste()
    {
        if (_clipboardObject == null)
        {
            StatusMessage = "Nothing to paste";
            return;
        }
        
        var pasted = _clipboardObject.Clone();
        // Each paste gets a new Id, so repeated pastes of one clipboard object never share an Id.
        // The position is not offset, so the copy sits exactly over the source.
        pasted.Id = Guid.NewGuid().ToString();
        pasted.X = _clipboardObject.X ;
        pasted.Y = _clipboardObject.Y ;
        
        _labelService.AddObject(pasted);
        SelectObject(pasted);
        StatusMessage = $"Pasted {pasted.ObjectType} object";
    }
    
    [RelayCommand]
    private void DeleteSelected()
    {
        if (SelectedObject == null) return;
        
        // Save selection state BEFORE deletion so it gets captured in the undo action
        // This ensures that if the remaining object is selected, the selection state is saved
        SaveSelectionStateToDocument();
        
        // Runs while SelectedObject is still set, before the object is removed.
        ActionSingleton.Instance!.DeleteLabelObjectAction?.Invoke();
        
        _labelService.RemoveObject(SelectedObject);
        SelectedObject = null;
        StatusMessage = "Deleted object";
        if (CurrentLabel != null)
        {
            var hasAddressOrBarcodeObject = CurrentLabel.Objects.Any(o => o.ObjectType == LabelObjectType.Address || o.ObjectType == LabelObjectType.Barcode);
            ActionSingleton.Instance?.UpdatePrintCopiesEntryDisabilityAction?.Invoke(hasAddressOrBarcodeObject);
        }
    }
    
    [RelayCommand]
    private void SelectAll()
    {
        // Only sets IsSelected on each object; SelectedObject is left unchanged.
        foreach (var obj in CurrentLabel.Objects)
            obj.IsSelected = true;
        StatusMessage = "Selected all objects";
    }
    
    [RelayCommand]
    private void AddTextObject()
    {
        // Store current selection state before adding new object (so it can be restored on undo)
        PreserveSelectionStateBeforeOperation();
        
        var obj = new TextLabelObject
        {
            X =50,
            Y =50,
            Content = "New Text"
        };
        _labelService.AddObject(obj);
        SelectObject(obj);
        StatusMessage = "Added text object";
    }
    
    [RelayCommand]
    private void AddBarcodeObject()
    {
        // Store current selection state before adding new object (so it can be restored on undo)
        PreserveSelectionStateBeforeOperation();

        var obj = new BarcodeLabelObject
        {
            X =50,
            Y =50
        };
        _labelService.AddObject(obj);
        SelectObject(obj);
        StatusMessage = "Added barcode object";
    }
    
    [RelayCommand]
    private void AddAddressObject()
    {
        ActionSingleton.Instance.DeselectAllObjectsWhileUndoRedoAction?.Invoke();
        
        // Store current selection state before adding new object (so it can be restored on undo)
        PreserveSelectionStateBeforeOperation();
        
        // Address objects start at 20,20, while the other object types start at 50,50.
        var obj = new AddressLabelObject()
        {
            X =20, Y =20
        };
        
        // Save the current state AFTER deselecting previous object but BEFORE adding the new one
        // This ensures that when we undo the add, the correct selection state (deselected previous object) is restored
        SaveSelectionStateToDocument();
        
        // Add the new object
        _labelService.AddObject(obj);
        
        SelectObject(obj);
        StatusMessage = "Added address object";
       
        // Initialize data source if globally imported addresses are available
        if (_globalImportedAddresses.Count > 0)
        {
            // Create a copy with IsCurrentSelectedPickerItem properly set (first one = true, others = false initially)
            // We use a new list to ensure we have the exact same reference for picker selection
            var dataSource = _globalImportedAddresses.Select((a, index) => new AddressData
            {
                Index = a.Index,
                Name = a.Name,
                Address1 = a.Address1,
                Address2 = a.Address2,
                City = a.City,
                State = a.State,
                ZipCode = a.ZipCode,
                Country = a.Country,
                IsSelected = a.Index == 0, // Checkbox: first item selected for printing
                IsCurrentSelectedPickerItem = a.Index == 0 // Picker selection: first item shown (initially only) - false for all others until user picks different one
            }).ToList();
            
            // The flags above follow a.Index == 0, not list position. If no imported address has
            // Index 0, nothing is marked for printing or in the picker. Any existing entry for
            // this Id is replaced.
            SelectedAddressMap[obj.Id] = dataSource;
            
            if (dataSource.Count > 0 )
            {
                // The display uses list position 0, which is not necessarily the entry flagged by
                // Index.
                var selected = dataSource[0];
                // Update object display with current selection (first item)
                obj.Name = selected.Name;
                obj.AddressLine1 = selected.Address1;
                obj.AddressLine2 = selected.Address2;
                obj.City = selected.City;
                obj.State = selected.State;
                obj.ZipCode = selected.ZipCode;
                obj.Country = selected.Country;
            }
            ActionSingleton.Instance.UpdatePickerListAction?.Invoke(true);
            UpdatePrintCopies();
        }

    }
    
    [RelayCommand]
    private void AddImageObject()
    {
        // Store current selection state before adding new object (so it can be restored on undo)
        PreserveSelectionStateBeforeOperation();
        
        var obj = new ImageLabelObject
        {
            X =50,
            Y =50
        };
        _labelService.AddObject(obj);
        SelectObject(obj);
        StatusMessage = "Added image object";
    }
    
    [RelayCommand]
    private void AddShapeObject()
    {
        // Store current selection state before adding new object (so it can be restored on undo)
        PreserveSelectionStateBeforeOperation();
        
        var obj = new ShapeLabelObject
        {
            X =50,
            Y =50
        };
        _labelService.AddObject(obj);
        SelectObject(obj);
        StatusMessage = "Added shape object";
    }
    
    [RelayCommand]
    private void AddCounterObject()
    {
        // Store current selection state before adding new object (so it can be restored on undo)
        PreserveSelectionStateBeforeOperation();
        
        var obj = new CounterLabelObject
        {
            X = 50,
            Y = 50
        };
        _labelService.AddObject(obj);
        SelectObject(obj);
        StatusMessage = "Added counter object";
    }
    
    [RelayCommand]
    private void AddDateTimeObject()
    {
        // Store current selection state before adding new object (so it can be restored on undo)
        PreserveSelectionStateBeforeOperation();
        
        var obj = new DateTimeLabelObject
        {
            X = 50,
            Y = 50
        };
        _labelService.AddObject(obj);
        SelectObject(obj);
        StatusMessage = "Added date/time object";
    }
    
    [RelayCommand]
    private void AlignLeft()
    {
        if (SelectedObject == null) return;
        // The left and right alignments keep a 10-pixel margin.
        SelectedObject.X = 10;
        StatusMessage = "Aligned left";
    }
    
    [RelayCommand]
    private void AlignCenter()
    {
        if (SelectedObject == null) return;
        // For example, a 400-pixel label and a 100-pixel object give X = 150. An object wider than
        // the label gets a negative X.
        SelectedObject.X = (CurrentLabel.Size.WidthPixels - SelectedObject.Width) / 2;
        StatusMessage = "Aligned center";
    }
    
    [RelayCommand]
    private void AlignRight()
    {
        if (SelectedObject == null) return;
        // For example, a 400-pixel label and a 100-pixel object give 400 - 100 - 10 = 290.
        SelectedObject.X = CurrentLabel.Size.WidthPixels - SelectedObject.Width - 10;
        StatusMessage = "Aligned right";
    }
    
    [RelayCommand]
    private void BringToFront()
    {
        if (SelectedObject == null) return;
        CurrentLabel.BringToFront(SelectedObject);
        StatusMessage = "Brought to front";
    }
    
    [RelayCommand]
    private void SendToBack()
    {
        if (SelectedObject == null) return;
        CurrentLabel.SendToBack(SelectedObject);
        StatusMessage = "Sent to back";
    }
    
    [RelayCommand]
    private void DuplicateObject()
    {
        if (SelectedObject == null) return;
        _labelService.DuplicateObject(SelectedObject);
        StatusMessage = "Duplicated object";
    }
    
    [RelayCommand]
    private void AddressItemSelected(object parameter)
    {
        try
        {
            ActionSingleton.Instance.UpdateSelectedAddressAction?.Invoke();
        }
        catch (Exception ex)
        {
            LanreviaLogHandler.LogHandler.LogError(ex);
        }
    }

    [RelayCommand]
    private void ZoomIn()
    {
        // Zoom moves in 0.25 steps within 1.0 to 4.0, so it never goes below 100%. For example,
        // 1.25 is shown as 125%.
        ZoomLevel = Math.Min(ZoomLevel + 0.25, 4.0);
        StatusMessage = $"Zoom: {ZoomLevel:P0}";
    }

    [RelayCommand]
    private void ZoomOut()
    {
        ZoomLevel = Math.Max(ZoomLevel - 0.25, 1.0);
        StatusMessage = $"Zoom: {ZoomLevel:P0}";
    }

    [RelayCommand]
    private void ZoomFit()
    {
        ZoomLevel = 1.0;
        StatusMessage = "Zoom: 100%";
    }
    
    [RelayCommand]
    private async Task PrintAsync()
    {
        IsLoading = true;
        try
        {
            // Copies stays 1 because the batch already holds one document per copy.
            var settings = new PrintSettings
            {
                SelectedPrinter = SelectedPrinter,
                Orientation = PrintOrientation.Portrait,
                Copies =  1, // Backend copies set to 1; batch printing handles multiple labels
                ScaleMode = PrintScaleMode.ActualSize,
                CustomScalePercent = 100,
            };
            
            // Default to Letter page size
            if (SelectedPrinter != null)
            {
                var pageSizes = await _printService.GetPrinterPageSizesAsync(SelectedPrinter.Name);
                // Letter is picked by exact name, otherwise the first size the printer reports.
                // The size stays null if there is no printer or the printer reports no sizes.
                settings.SelectedPageSize = pageSizes.FirstOrDefault(p => p.Name == "Letter") ?? pageSizes.FirstOrDefault();
            }
           
            // Failures are rethrown by ExecutePrintWithSettingsAsync and shown through the catch
            // below.
            await ExecutePrintWithSettingsAsync(settings);
            
           
        }
        catch (Exception ex)
        {
            StatusMessage = $"Print error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Builds one cloned document per copy and fills the data-source objects for each copy index.
    /// </summary>
    private async Task ExecutePrintWithSettingsAsync(PrintSettings settings)
    {
        if (settings == null)
        {
            return;
        }

        try
        {
            IsLoading = true;
            
            // Build batch list: one label document per copy, with incremented data sources
            _batchLabels.Clear();
            // _batchLabels is a reused field that is cleared on every run. Zero or negative copies
            // leave it empty.
            int numCopies = PrintCopies;

            for (int copyIndex = 0; copyIndex < numCopies; copyIndex++)
            {
                var labelClone = CloneLabelDocument(CurrentLabel);

                foreach (var obj in CurrentLabel.Objects)
                {
                    // The loop walks the original label's objects, but changes are written into
                    // the clone by matching Id.
                    if (obj is AddressLabelObject)
                    {
                        if (SelectedAddressMap.TryGetValue(obj.Id, out var dataSource))
                        {
                            // Only entries with IsSelected are printed. With none selected, the
                            // clone keeps its current content.
                            var selectedData = dataSource?
                                .Where(a => a.IsSelected)
                                .ToList();
                            if (selectedData != null && selectedData.Count > 0)
                            {
                                int itemsCount = selectedData.Count;
                                // Once the copies exceed the selected items, the last item
                                // repeats. For example, 3 addresses and 5 copies use items 0, 1,
                                // 2, 2, 2.
                                int itemIndex = copyIndex < itemsCount ? copyIndex : itemsCount - 1;
                                UpdateAddressDataSourceObject(labelClone, selectedData[itemIndex], obj.Id);
                            }
                        }
                    }
                    else if (obj is BarcodeLabelObject barcodeObj)
                    {
                        // Barcodes take values from the map only when UseDataSource is set.
                        if (barcodeObj.UseDataSource &&
                            SelectedBarcodeMap.TryGetValue(obj.Id, out var selectedData) &&
                            selectedData != null && selectedData.Count > 0)
                        {
                            int itemsCount = selectedData.Count;
                            int itemIndex = copyIndex < itemsCount ? copyIndex : itemsCount - 1;
                            UpdateBarcodeDataSourceObject(labelClone, selectedData[itemIndex], obj.Id);
                        }
                    }
                    else if (obj is CounterLabelObject counterObj)
                    {
                        var cloneCounter = labelClone.Objects.OfType<CounterLabelObject>().FirstOrDefault(c => c.Id == counterObj.Id);
                        if (cloneCounter != null)
                        {
                            // Group numbers: copy 0..19 => number 1 (StartValue), copy 20..39 => number 2, etc.
                            int adjustedCopyIndex = copyIndex / counterObj.LabelsPerNumber;
                            // For example, LabelsPerNumber 20, StartValue 1, Increment 1 and copy
                            // 45 give 45 / 20 = 2, so the value is 3. LabelsPerNumber must be at
                            // least 1, because zero throws DivideByZeroException.
                            cloneCounter.CurrentValue = counterObj.StartValue + adjustedCopyIndex * counterObj.Increment;
                        }
                    }
                }

                _batchLabels.Add(labelClone);
            }

            // A false result is turned into an exception, so callers handle it like any other
            // print failure.
            if (!await _printService.PrintBatchLabelsWithScaleAsync(_batchLabels, settings))
                throw new InvalidOperationException("The labels could not be printed.");
        }
        catch (Exception ex)
        {
            LanreviaLogHandler.LogHandler.LogError(ex);
            // The caller shows the error
            throw;
        }
        finally
        {
            IsLoading = false;
        }
    }
    
    [RelayCommand]
    private async Task PrintPreviewAsync()
    {
        IsLoading = true;
        await _printService.PrintPreviewAsync(CurrentLabel);
        IsLoading = false;
    }
    
    [RelayCommand]
    private void ShowTemplates()
    {
        CurrentScreen = "Templates";
    }
}
