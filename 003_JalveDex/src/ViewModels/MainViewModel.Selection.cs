/*
 * Drives screen switching, template use, label-size editing and object selection for the label
 * designer. LoadLabelSizeToEdit copies a size into the Edit* fields, converting margins from
 * inches to millimetres when the global metric flag is set. ApplyLabelSizeChanges validates those
 * fields, converts them back to inches and writes them into the size before passing it to the size
 * service. Size add, copy, delete and rename each call the service, rebuild the size lists with
 * RefreshLabelSizes and then look the size up again by Id. Picker selections per object live in
 * SelectedAddressMap and SelectedBarcodeMap; SaveSelectionStateToDocument and
 * SyncSelectionStateFromDocument move them to and from index lists on the current document, and
 * SelectObject saves before switching and syncs after.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalveDex.Models;
using JalveDex.Services;
using System.Collections.ObjectModel;
using LanreviaLogHandler;
using Microsoft.Maui.Graphics;
using JalveDex.Core;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace JalveDex.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        [RelayCommand]
        private void ShowWelcome()
        {
            CurrentScreen = "Welcome";
        }

        [RelayCommand]
        private void ShowDesigner()
        {
            CurrentScreen = "Designer";
        }
        /// <summary>
        /// Builds a new document from the template, registers it with the label service as the
        /// current label, clears SelectedObject so nothing from the previous document stays
        /// selected, and opens the designer screen.
        /// </summary>
        [RelayCommand]
        private async Task SelectTemplateAsync(LabelTemplate template)
        {
            IsLoading = true;
            CurrentLabel = await _templateService.CreateLabelFromTemplateAsync(template);
            _labelService.SetCurrentLabel(CurrentLabel);
            SelectedObject = null;
            CurrentScreen = "Designer";
            IsLoading = false;
            StatusMessage = $"Created from template: {template.Name}";
        }

        /// <summary>
        /// Saves the current label as a template named after the label, then reloads the whole
        /// template list into a new collection so the new template appears; a null result from the
        /// service is reported as a failed save.
        /// </summary>
        [RelayCommand]
        private async Task CreateTemplateAsync()
        {
            var template = await _templateService.CreateTemplateFromLabelAsync(CurrentLabel, CurrentLabel.Name, "Created from current label");

            var templates = await _templateService.GetTemplatesAsync();
            Templates = new ObservableCollection<LabelTemplate>(templates);
            StatusMessage = template != null ? $"Template created: {template.Name}" : "Template could not be saved";
        }

        /// <summary>
        /// Assigns the picked size to the current label and refreshes the Edit* fields from it,
        /// which also clears HasLabelSizeChanges.
        /// </summary>
        [RelayCommand]
        private void ChangeLabelSize(LabelSize size)
        {
            CurrentLabel.Size = size;
            LoadLabelSizeToEdit(size);
            StatusMessage = $"Label size changed to {size.FullDisplayName}";
        }
        /// <summary>
        /// Fills the Edit* fields from a size without touching the label; a null size leaves them
        /// as they are. The unit comes from the static LabelSize.UseMetric, not from the size.
        /// Width and height are read from the size's own mm or inch properties, while margins are
        /// stored in inches and converted here.
        /// </summary>
        public void LoadLabelSizeToEdit(LabelSize size)
        {
            if (size == null) return;
            _loadingSizeToEdit = true; // the Edit* hooks change no label while a size is shown

            EditUseMetric = LabelSize.UseMetric;
            // These two strings must match the one OnSelectedUnitChanged compares against, because
            // setting SelectedUnit re-derives EditUseMetric from it.
            SelectedUnit = EditUseMetric ? "Millimeters (mm)" : "Inches (in)";

            if (EditUseMetric)
            {
                EditWidth = size.WidthMm;
                EditHeight = size.HeightMm;
                // 25.4 mm per inch, rounded to two decimals: a 0.5 in margin shows as 12.7 mm.
                EditMarginTop = Math.Round(size.MarginTop * 25.4, 2);
                EditMarginBottom = Math.Round(size.MarginBottom * 25.4, 2);
                EditMarginLeft = Math.Round(size.MarginLeft * 25.4, 2);
                EditMarginRight = Math.Round(size.MarginRight * 25.4, 2);
            }
            else
            {
                EditWidth = size.WidthInches;
                EditHeight = size.HeightInches;
                EditMarginTop = size.MarginTop;
                EditMarginBottom = size.MarginBottom;
                EditMarginLeft = size.MarginLeft;
                EditMarginRight = size.MarginRight;
            }
            // Corner radius is shown unconverted in both units.
            EditCornerRadius = size.CornerRadius;
            // Cleared because the fields now match the size exactly.
            HasLabelSizeChanges = false;
            _loadingSizeToEdit = false;
        }

        /// <summary>
        /// Commits the Edit* fields to the current label's size object in place. A width or height
        /// above the limit for the current unit (2540 mm, which equals 100 in) shows an alert and
        /// changes nothing. Everything is stored in inches: in metric mode each value is divided by
        /// 25.4 and rounded to four places, so 50.8 mm becomes 2.0 in.
        /// </summary>
        [RelayCommand]
        private async Task ApplyLabelSizeChanges()
        {
            var currentSize = CurrentLabel.Size;
            // With no size there is nothing to write, and the edits stay in the fields.
            if (currentSize == null) return;

            

            // Validate input ranges based on current unit
            if (EditUseMetric)
            {
                // Metric validation (mm)
                if (EditWidth > 2540.0)
                {
                    await Application.Current?.MainPage.DisplayAlert(LanguageResourceManager.LBL_INVALID_SIZE, LanguageResourceManager.MSG_WIDTH_EXCEED_MM, LanguageResourceManager.LBL_OK);
                    return;
                }

                if (EditHeight > 2540.0)
                {
                    await Application.Current?.MainPage.DisplayAlert(LanguageResourceManager.LBL_INVALID_SIZE, LanguageResourceManager.MSG_HEIGHT_EXCEED_MM, LanguageResourceManager.LBL_OK);
                    return;
                }
            }
            else
            {
                // Imperial validation (inches)
                if (EditWidth > 100.0)
                {
                    await Application.Current?.MainPage.DisplayAlert(LanguageResourceManager.LBL_INVALID_SIZE, LanguageResourceManager.MSG_WIDTH_EXCEED_IN, LanguageResourceManager.LBL_OK);
                    return;
                }

                if (EditHeight > 100.0)
                {
                    await Application.Current?.MainPage.DisplayAlert(LanguageResourceManager.LBL_INVALID_SIZE, LanguageResourceManager.MSG_HEIGHT_EXCEED_IN, LanguageResourceManager.LBL_OK);
                    return;
                }
            }

            // Convert values based on current display mode
            if (EditUseMetric)
            {
                currentSize.WidthInches = Math.Round(EditWidth / 25.4, 4);
                currentSize.HeightInches = Math.Round(EditHeight / 25.4, 4);
                currentSize.MarginTop = Math.Round(EditMarginTop / 25.4, 4);
                currentSize.MarginBottom = Math.Round(EditMarginBottom / 25.4, 4);
                currentSize.MarginLeft = Math.Round(EditMarginLeft / 25.4, 4);
                currentSize.MarginRight = Math.Round(EditMarginRight / 25.4, 4);
            }
            else
            {
                currentSize.WidthInches = EditWidth;
                currentSize.HeightInches = EditHeight;
                currentSize.MarginTop = EditMarginTop;
                currentSize.MarginBottom = EditMarginBottom;
                currentSize.MarginLeft = EditMarginLeft;
                currentSize.MarginRight = EditMarginRight;
            }
            // Written as entered, with no unit conversion, matching how LoadLabelSizeToEdit shows
            // it.
            currentSize.CornerRadius = EditCornerRadius;

            // Update the size through the service
            _labelSizeService.UpdateSize(currentSize);

            // Update the global unit preference
            LabelSize.UseMetric = EditUseMetric;

            // Reset changes flag
            HasLabelSizeChanges = false;

            // Mark the document as dirty
            CurrentLabel.IsDirty = true;
            // The CurrentLabel reference itself is unchanged, so the notification is raised by
            // hand for bindings to re-read the label's size and dirty state.
            OnPropertyChanged(nameof(CurrentLabel));

            StatusMessage = "Label size changes applied";
        }

        /// <summary>
        /// Discards edits by reloading the Edit* fields from the label's current size.
        /// </summary>
        [RelayCommand]
        private void ResetLabelSizeChanges()
        {
            LoadLabelSizeToEdit(CurrentLabel.Size);
            StatusMessage = "Label size changes reset";
        }

        /// <summary>
        /// Adds a 1 by 1 inch custom size, makes it the current label's size and loads it for
        /// editing. The Id is read from the prototype after AddCustomSize, and the size is then
        /// found by that Id in the refreshed list so the label holds the list's instance; if no
        /// match is found the label keeps its old size, but the status still reports the addition.
        /// </summary>
        [RelayCommand]
        private async Task AddLabelSizeAsync()
        {
            // Create a new label size template
            var prototypeSize = new LabelSize
            {
                Name = "New Label",
                Category = "Custom",
                WidthInches = 1.0,
                HeightInches = 1.0,
                IsCustom = true
            };

            _labelSizeService.AddCustomSize(prototypeSize);
            var newSizeId = prototypeSize.Id; // Get ID from the original

            RefreshLabelSizes();

            var newSize = AvailableLabelSizes.FirstOrDefault(s => s.Id == newSizeId);
            if (newSize != null)
            {
                CurrentLabel.Size = newSize;
                LoadLabelSizeToEdit(newSize);
            }

            StatusMessage = "New label size added";
        }

        /// <summary>
        /// Same steps as AddLabelSizeAsync with a caller-given name, used as given with no blank
        /// check, unlike RenameLabelSize.
        /// </summary>
        public void AddLabelSizeWithName(string name)
        {
            // Create a new label size template
            var prototypeSize = new LabelSize
            {
                Name = name,
                Category = "Custom",
                WidthInches = 1.0,
                HeightInches = 1.0,
                IsCustom = true
            };

            _labelSizeService.AddCustomSize(prototypeSize);
            var newSizeId = prototypeSize.Id; // Get ID from the original

            RefreshLabelSizes();

            var newSize = AvailableLabelSizes.FirstOrDefault(s => s.Id == newSizeId);
            if (newSize != null)
            {
                // Just load to edit, don't change active size or show notification
                LoadLabelSizeToEdit(newSize);
            }
        }

        /// <summary>
        /// Asks the size service for a copy of the current label's size and loads the copy, located
        /// by Id in the refreshed list, into the Edit* fields; CurrentLabel.Size stays the
        /// original. Does nothing when there is no label or size.
        /// </summary>
        public void CopyLabelSize()
        {
            var currentSize = CurrentLabel?.Size;
            if (currentSize == null) return;

            var copiedSize = _labelSizeService.CopySize(currentSize);
            var copiedSizeId = copiedSize.Id;

            RefreshLabelSizes();

            var newSize = AvailableLabelSizes.FirstOrDefault(s => s.Id == copiedSizeId);
            if (newSize != null)
            {
                LoadLabelSizeToEdit(newSize);
            }
        }

        /// <summary>
        /// Removes the current label's size only if it is custom; a built-in size only produces a
        /// status message. Afterwards the first listed size with a different Id is loaded for
        /// editing, falling back to the first listed size if none differs; with an empty list
        /// nothing is loaded.
        /// </summary>
        [RelayCommand]
        private async Task DeleteLabelSizeAsync()
        {
            var currentSize = CurrentLabel?.Size;
            if (currentSize == null) return;

            if (!currentSize.IsCustom)
            {
                StatusMessage = "Cannot delete built-in label sizes";
                return;
            }

            // Captured before deletion so the refreshed list can be searched for some other size.
            var sizeIdToDelete = currentSize.Id;

            _labelSizeService.DeleteSize(currentSize);

            RefreshLabelSizes();

            var nextSize = AvailableLabelSizes.FirstOrDefault(s => s.Id != sizeIdToDelete)
                           ?? AvailableLabelSizes.FirstOrDefault();

            if (nextSize != null)
            {
                // Don't change CurrentLabel.Size - document keeps working
                LoadLabelSizeToEdit(nextSize);
            }
        }

        /// <summary>
        /// Ignores a null size or a blank name; otherwise renames through the service and reloads
        /// the renamed size, found by its Id, into the Edit* fields.
        /// </summary>
        public void RenameLabelSize(LabelSize size, string newName)
        {
            if (size == null || string.IsNullOrWhiteSpace(newName))
                return;

            var sizeId = size.Id;
            _labelSizeService.RenameSize(size, newName);

            RefreshLabelSizes();

            var renamedSize = AvailableLabelSizes.FirstOrDefault(s => s.Id == sizeId);
            if (renamedSize != null)
            {
                LoadLabelSizeToEdit(renamedSize);
            }
        }

        /// <summary>
        /// Replaces AvailableLabelSizes with the service's list and rebuilds
        /// AvailableLabelSizesOptions keyed by FullDisplayName. The options collection is a
        /// get-only property, so it is cleared and refilled and bindings keep the same instance.
        /// </summary>
        private void RefreshLabelSizes()
        {
            AvailableLabelSizes = _labelSizeService.GetAllLabelSizes();

            // Update Options
            AvailableLabelSizesOptions.Clear();
            foreach (var size in AvailableLabelSizes)
            {
                AvailableLabelSizesOptions.Add(new PickerOption<string, LabelSize>
                {
                    Key = size.FullDisplayName,
                    Value = size
                });
            }
        }

        /// <summary>
        /// Makes obj the only object with IsSelected set, or clears selection when obj is null,
        /// then refreshes the print copies state. Any exception is logged and not rethrown.
        /// </summary>
        public void SelectObject(LabelObject? obj)
        {
            try
            {
                // Proactively unfocus any barcode manual editor before switching objects
                ActionSingleton.Instance.UnfocusBarcodeManualEditorAction?.Invoke();

                // CRITICAL: Save selection state from old object BEFORE swapping objects
                // This ensures we don't lose _isSelected values when user switches objects
                if (SelectedObject != null && SelectedObject != obj)
                {
                    // This rewrites both index dictionaries on the document from the maps,
                    // replacing every saved entry, not only the outgoing object's.
                    SaveSelectionStateToDocument();
                }

                // Deselect all objects
                foreach (var labelObject in CurrentLabel.Objects)
                {
                    labelObject.IsSelected = false;
                }

                // Select the new object
                if (obj != null)
                {
                    obj.IsSelected = true;
                }

                SelectedObject = obj;

                // Check if this is an Address object
                if (obj is AddressLabelObject)
                {
                    // Only sync selection state if the dictionary doesn't contain this object yet
                    // This preserves the user's current selection state (multi-selection or single selection)
                    if (!SelectedAddressMap.ContainsKey(obj.Id))
                    {
                        // The sync walks every saved entry in the document, so it can reset the
                        // picker flags of other address objects too, not only this one.
                        SyncSelectionStateFromDocument();
                    }
                }
                else if (obj is BarcodeLabelObject)
                {
                    if (!SelectedBarcodeMap.ContainsKey(obj.Id))
                    {
                        SyncSelectionStateFromDocument();
                    }
                }

                // Notify AddLabelView to update button state and copies after state is synced
                if (CurrentLabel != null)
                {
                    // True when any object on the label, not only the selected one, is an address
                    // or barcode; the flag goes to the print-copies entry action.
                    bool hasAddressOrBarcodeObject = CurrentLabel.Objects.Any(o => 
                        o.ObjectType == LabelObjectType.Address || 
                        o.ObjectType == LabelObjectType.Barcode);
                    ActionSingleton.Instance?.UpdatePrintCopiesEntryDisabilityAction?.Invoke(hasAddressOrBarcodeObject);
                    // Recomputes copies from both selection maps, so it must run after the sync
                    // above.
                    UpdatePrintCopies();
                }
            }
            catch (Exception ex)
            {
                LogHandler.LogError(ex);
            }
        }

        /// <summary>
        /// Deselects all objects and clears selection state
        /// Used when user clicks outside objects to deselect everything
        /// </summary>
        public void DeselectAll()
        {
            // Deselect all objects in the document
            foreach (var labelObject in CurrentLabel.Objects)
            {
                // Every object is cleared; unlike SelectObject, no selection state is saved and
                // print copies are not recomputed.
                labelObject.IsSelected = false;
            }

            // Clear the selected object reference
            SelectedObject = null;
        }

        /// <summary>
        /// Stored untyped; the BarcodeSettingsView property casts it back and yields null for any
        /// other type.
        /// </summary>
        public void SetBarcodeSettingsView(object barcodeSettingsView)
        {
            _barcodeSettingsView = barcodeSettingsView;
        }

        // Clone the label document
        private LabelDocument CloneLabelDocument(LabelDocument original)
        {
            // Builds a new document carrying only the original's name, size, border and
            // background, plus a fresh object collection holding a Clone of each object. Size is
            // assigned directly rather than cloned. On any exception the error is logged and an
            // empty LabelDocument is returned instead of a partial clone.
            try
            {
                var clone = new LabelDocument
                {
                    Name = original.Name,
                    Size = original.Size,
                    ShowBorder = original.ShowBorder,
                    BackgroundColor = original.BackgroundColor,
                    Objects = new ObservableCollection<LabelObject>()
                };

                foreach (var obj in original.Objects)
                {
                    var clonedObj = obj.Clone();
                    // Ensure ID and Position are preserved in clone
                    clonedObj.Id = obj.Id;
                    clonedObj.X = obj.X;
                    clonedObj.Y = obj.Y;
                    clone.Objects.Add(clonedObj);
                }
                return clone;
            }
            catch (Exception e)
            {
                LogHandler.LogError(e);
            }
            return new LabelDocument();
        }

        /// <summary>
        /// Finds the first barcode object in the copy whose Id equals id ignoring case, fills it
        /// with the row's BarcodeValue and returns true; returns false when none matches or an
        /// exception was logged.
        /// </summary>
        private bool UpdateBarcodeDataSourceObject(LabelDocument labelCopy, BarcodeData dataValue, string id)
        {
            try
            {
                bool success= false;

                foreach (var labelObject in labelCopy.Objects)
                {
                    if (labelObject is BarcodeLabelObject barcodeObj && string.Equals(barcodeObj.Id, id, StringComparison.OrdinalIgnoreCase))
                    {
                        UpdateBarcodeWithData(barcodeObj, dataValue.BarcodeValue);
                        success = true;
                        break;
                    }
                }

                return success;
            }
            catch (Exception e)
            {
                LogHandler.LogError(e);
            }
            return false;
        }

        /// <summary>
        /// BarcodeData is assigned before the try, so the new value stays on the object even when
        /// image generation throws and the previous image is kept.
        /// </summary>
        private void UpdateBarcodeWithData(BarcodeLabelObject barcodeObj, string dataValue)
        {
            barcodeObj.BarcodeData = dataValue;
            try
            {
                // Generate new barcode bytes with the selected value
                var barcodeService = MauiProgram.Services?.GetService<IBarcodeGeneratorService>();
                // Width and Height are truncated to int for the generator, so 120.9 becomes 120.
                var barcodeBytes = barcodeService.GenerateBarcode(dataValue, barcodeObj.BarcodeTypeDisplay,(int)barcodeObj.Width,(int)barcodeObj.Height, true);
                // The factory builds a new MemoryStream over the same bytes on each call, so the
                // image can be loaded more than once.
                barcodeObj.BarcodeImageSource = ImageSource.FromStream(() => new MemoryStream(barcodeBytes));
            }
            catch (Exception ex)
            {
                // If barcode generation fails, keep the original image
            }
        }

        /// <summary>
        /// Address counterpart of UpdateBarcodeDataSourceObject: the first case-insensitive Id
        /// match receives the whole address row, and the result says whether one was found.
        /// </summary>
        private bool UpdateAddressDataSourceObject(LabelDocument labelCopy, AddressData dataValue, string id)
        {
            try
            {
                bool success = false;

                foreach (var labelObject in labelCopy.Objects)
                {
                    if (labelObject is AddressLabelObject addressObj && string.Equals(addressObj.Id, id, StringComparison.OrdinalIgnoreCase))
                    {
                        UpdateAddressWithData(addressObj, dataValue);
                        success = true;
                        break;
                    }
                }

                return success;
            }
            catch (Exception e)
            {
                LogHandler.LogError(e);
            }
            return false;
        }

        /// <summary>
        /// Copies the seven address fields onto the object and counts one batch address label when
        /// the analytics service is registered; errors are logged.
        /// </summary>
        private void UpdateAddressWithData(AddressLabelObject addressLabelObject, AddressData addressData)
        {
            try
            {
                addressLabelObject.Name = addressData.Name;
                addressLabelObject.AddressLine1 = addressData.Address1;
                addressLabelObject.AddressLine2 = addressData.Address2;
                addressLabelObject.City = addressData.City;
                addressLabelObject.State = addressData.State;
                addressLabelObject.ZipCode = addressData.ZipCode;
                addressLabelObject.Country = addressData.Country;

                // Track analytics
                var analyticsService = MauiProgram.Services?.GetService<ZohoAnalyticsService>();
                analyticsService?.IncrementBatchAddressLabels(1);
            }
            catch (Exception e)
            {
                LogHandler.LogError(e);
            }
        }

        /// <summary>
        /// Asks the document to compute copies from both selection maps and assigns PrintCopies
        /// only when the value differs, so no notification fires for an equal count. PrintCopies
        /// stores the value on CurrentLabel.
        /// </summary>
        public void UpdatePrintCopies()
        {
            try
            {
                if (CurrentLabel == null)
                {
                    return;
                }

                // Calculate number of copies based on ALL selected items (across all address and barcode objects)
                var totalCopies = CurrentLabel.CalculatePrintCopies(SelectedAddressMap, SelectedBarcodeMap);

                if (PrintCopies != totalCopies)
                {
                    PrintCopies = totalCopies;
                }
            }
            catch (Exception ex)
            {
                LogHandler.LogError(ex);
            }
        }
        /// <summary>
        /// Fires the picker-list update only when the selected object is an address object that
        /// already has an entry in SelectedAddressMap; otherwise it returns without doing anything.
        /// </summary>
        public void RefreshAddressPickerUI()
        {
            try
            {
                // Only refresh if current object is an Address object
                if (SelectedObject is not AddressLabelObject)
                {
                    return;
                }

                if (!SelectedAddressMap.TryGetValue(SelectedObject.Id, out var addresses))
                {
                    return;
                }

                ActionSingleton.Instance.UpdatePickerListAction?.Invoke(true);
            }
            catch (Exception ex)
            {
                LogHandler.LogError(ex);
            }
        }
        /// <summary>
        /// Clean up orphaned entries in selection maps after operations like paste, delete, etc.
        /// </summary>
        private void CleanupSelectionMaps()
        {
            // Drops map entries whose object Id is no longer on the label; with no label nothing
            // is touched.
            try
            {
                if (CurrentLabel == null)
                    return;

                // Get all currently existing object IDs
                var validObjectIds = CurrentLabel.Objects.Select(o => o.Id).ToHashSet();

                // Remove entries with object IDs that no longer exist
                var orphanedAddressIds = SelectedAddressMap.Keys.Where(id => !validObjectIds.Contains(id)).ToList();
                // Keys were copied with ToList first because removing from a Dictionary while
                // enumerating its Keys throws.
                foreach (var id in orphanedAddressIds)
                {
                    SelectedAddressMap.Remove(id);
                }

                var orphanedBarcodeIds = SelectedBarcodeMap.Keys.Where(id => !validObjectIds.Contains(id)).ToList();
                foreach (var id in orphanedBarcodeIds)
                {
                    SelectedBarcodeMap.Remove(id);
                }
            }
            catch (Exception ex)
            {
                LogHandler.LogError(ex);
            }
        }

        /// <summary>
        /// Preserve current selection state before operations that might replace document (paste, etc.)
        /// </summary>
        private void PreserveSelectionStateBeforeOperation()
        {
            // Skipped while IsLoading or with no selected object, leaving the document's saved
            // indices as they are.
            try
            {
                // This is called to make sure selection metadata is saved before we do risky operations
                if (!IsLoading && SelectedObject != null)
                {
                    SaveSelectionStateToDocument();
                }
            }
            catch (Exception ex)
            {
                LogHandler.LogError(ex);
            }
        }

        /// <summary>
        /// Sync SelectedAddressMap and SelectedBarcodeMap from the document's selection state
        /// </summary>
        private void SyncSelectionStateFromDocument()
        {
            // For each saved address entry whose object still exists, a missing or empty map entry
            // is built from the global imported addresses, then every row's flags are cleared and
            // rows at the saved positions are marked. Saved values are parsed as list positions;
            // non-numeric or out-of-range ones are skipped. Example: saved ["0","2"] over three
            // rows selects rows 0 and 2, and row 0 becomes the picker item whose text is copied
            // onto the label object.
            try
            {
                if (CurrentLabel == null)
                    return;

                // Sync Address objects
                if (CurrentLabel.SelectedAddressIndices != null)
                {
                    foreach (var kvp in CurrentLabel.SelectedAddressIndices)
                    {
                        var objectId = kvp.Key;
                        var selectedIndices = kvp.Value;

                        var addressObj = CurrentLabel.Objects
                            .OfType<AddressLabelObject>()
                            .FirstOrDefault(o => o.Id == objectId);

                        if (addressObj != null)
                        {
                            // Ensure SelectedAddressMap has this object initialized
                            if (!SelectedAddressMap.ContainsKey(objectId) || 
                                SelectedAddressMap[objectId] == null || 
                                SelectedAddressMap[objectId].Count == 0)
                            {
                                // With no imported addresses there is nothing to build from, so
                                // this object's saved selection is skipped.
                                if (_globalImportedAddresses.Count <= 0)
                                {
                                    continue;
                                }

                                // New AddressData instances are created so each object keeps its
                                // own IsSelected flags instead of sharing rows with the global
                                // list or with other objects.
                                SelectedAddressMap[objectId] = _globalImportedAddresses.Select(a => new AddressData
                                {
                                    // Preserve Index, reset selection state for fresh population
                                    Index = a.Index,
                                    Name = a.Name,
                                    Address1 = a.Address1,
                                    Address2 = a.Address2,
                                    City = a.City,
                                    State = a.State,
                                    ZipCode = a.ZipCode,
                                    Country = a.Country,
                                    IsSelected = false,
                                    IsCurrentSelectedPickerItem = false
                                }).ToList();
                            }

                            if (SelectedAddressMap.TryGetValue(objectId, out var addressList))
                            {
                                // Reset all to false
                                foreach (var addr in addressList)
                                {
                                    addr.IsSelected = false;
                                    addr.IsCurrentSelectedPickerItem = false;
                                }

                                // Mark selected ones from document (ignore out-of-range indices)
                                foreach (var indexStr in selectedIndices)
                                {
                                    if (int.TryParse(indexStr, out var index) && index >= 0 && index < addressList.Count)
                                    {
                                        addressList[index].IsSelected = true;
                                    }
                                }

                                // Sync the FIRST selected address to the label object display
                                // Only sync if there's a valid selected address in the restored dictionary
                                var firstSelectedAddress = addressList.FirstOrDefault(a => a.IsSelected);
                                if (firstSelectedAddress != null)
                                {
                                    firstSelectedAddress.IsCurrentSelectedPickerItem = true;
                                    addressObj.Name = firstSelectedAddress.Name;
                                    addressObj.AddressLine1 = firstSelectedAddress.Address1;
                                    addressObj.AddressLine2 = firstSelectedAddress.Address2;
                                    addressObj.City = firstSelectedAddress.City;
                                    addressObj.State = firstSelectedAddress.State;
                                    addressObj.ZipCode = firstSelectedAddress.ZipCode;
                                    addressObj.Country = firstSelectedAddress.Country;
                                }
                                // If firstSelectedAddress is null, preserve addressObj's current text
                            }
                        }
                    }
                }

                // Sync Barcode objects
                if (CurrentLabel.SelectedBarcodeIndices != null)
                {
                    // Barcode entries are only restored into lists already present in
                    // SelectedBarcodeMap; unlike addresses, none are created here, so a saved
                    // entry with no list is ignored.
                    foreach (var kvp in CurrentLabel.SelectedBarcodeIndices)
                    {
                        var objectId = kvp.Key;
                        var selectedIndices = kvp.Value;

                        if (SelectedBarcodeMap.TryGetValue(objectId, out var barcodeList))
                        {
                            // Reset all to false
                            foreach (var barcode in barcodeList)
                            {
                                barcode.IsSelected = false;
                            }

                            // Mark selected ones from document (ignore out-of-range indices)
                            foreach (var indexStr in selectedIndices)
                            {
                                if (int.TryParse(indexStr, out var index) && index >= 0 && index < barcodeList.Count)
                                {
                                    barcodeList[index].IsSelected = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHandler.LogError(ex);
            }
        }

        /// <summary>
        /// Save current selection state to the document before saving to disk
        /// </summary>
        public void SaveSelectionStateToDocument()
        {
            // Rebuilds both index dictionaries on the document from scratch, so objects with
            // nothing selected, or absent from the maps, drop out of the saved state. Address
            // entries store each selected row's Index value, while barcode entries store the row's
            // position in its list.
            try
            {
                if (CurrentLabel == null)
                    return;

                // Save Address selections
                CurrentLabel.SelectedAddressIndices = new Dictionary<string, List<string>>();
                foreach (var kvp in SelectedAddressMap)
                {
                    var selectedIndices = kvp.Value
                        .Where(a => a.IsSelected)
                        .Select(a => a.Index.ToString())
                        .ToList();

                    if (selectedIndices.Count > 0)
                    {
                        CurrentLabel.SelectedAddressIndices[kvp.Key] = selectedIndices;
                    }
                }

                // Save Barcode selections
                CurrentLabel.SelectedBarcodeIndices = new Dictionary<string, List<string>>();
                foreach (var kvp in SelectedBarcodeMap)
                {
                    // Pairs each row with its position: a list with rows 1 and 3 selected saves
                    // ["1","3"].
                    var selectedIndices = kvp.Value
                        .Select((b, idx) => (b, idx))
                        .Where(item => item.b.IsSelected)
                        .Select(item => item.idx.ToString())
                        .ToList();

                    if (selectedIndices.Count > 0)
                    {
                        CurrentLabel.SelectedBarcodeIndices[kvp.Key] = selectedIndices;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHandler.LogError(ex);
            }
        }
    }
}
