/*
 * Partial MainPage code for the label designer that handles edge snapping while an object is
 * dragged, the top-bar menus, label size management, opening a file as a template, and the text
 * formatting controls. UpdateSnaplines clears the previous guides, picks the nearest edge of
 * another object on each axis within 8 label pixels, draws zoomed guide lines into
 * ObjectsContainer, and records the snapped position in _snapX and _snapY. Each menu handler
 * passes localized strings to UIUtility.ShowMenuAsync and compares the chosen string against the
 * same resources, with "-" entries as separators. Handlers whose action changes what the canvas
 * shows call RefreshCanvas after running the view-model command.
 */
using JalveDex.Core;
using JalveDex.Models;
using JalveDex.Services;
using JalveDex.Utilities;
using CommunityToolkit.Maui.Extensions;
using JalveDex.Views.Popups;
using Line = Microsoft.Maui.Controls.Shapes.Line;

namespace JalveDex.Views;

public partial class MainPage : ContentPage
{
    // Snapping logic
    private void UpdateSnaplines(LabelObject draggedObj, double zoom)
    {
        // Clear existing snaplines
        ClearSnaplines();

        // Reset snap values
        _snapX = null;
        // Both snap fields stay null when no edge on an axis is within range, so a drag step with
        // no nearby object records no snap.
        _snapY = null;

        // Get canvas dimensions
        var labelSize = _viewModel.CurrentLabel.Size;

        // Define snapline color
        var snapLineColor = Color.FromArgb("#4DA6FF");

        // Get coordinates of dragged object
        double draggedLeft = draggedObj.X;
        // Edges are taken in unzoomed label coordinates; zoom only applies when the guide lines
        // are drawn.
        double draggedRight = draggedObj.X + draggedObj.Width;
        double draggedTop = draggedObj.Y;
        double draggedBottom = draggedObj.Y + draggedObj.Height;

        // Find closest edges
        double? closestX = null;  // Either left edge or right edge
        // Only one of closestX and closestXPoint is set at a time. closestX means the dragged
        // object's left edge matched, and closestXPoint means its right edge matched, which
        // changes how _snapX is derived below.
        double? closestXPoint = null;  // The x-coordinate to draw the snapline
        double? closestY = null;  // Either top edge or bottom edge
        double? closestYPoint = null;  // The y-coordinate to draw the snapline

        // The same 8 pixel limit is used on both axes. smallerThreshold shrinks to the best
        // distance found so far, so later candidates must be strictly closer to replace it.
        double snapThreshold = 8; // pixels
        double smallerThreshold = 8;

        // First check horizontal alignment (vertical snaplines)
        foreach (var obj in _viewModel.CurrentLabel.Objects)
        {
            // Skipping the dragged object itself stops it from matching its own edges at distance
            // zero.
            if (obj == draggedObj) continue; // Skip self

            double objLeft = obj.X;
            double objRight = obj.X + obj.Width;
            double objTop = obj.Y;
            double objBottom = obj.Y + obj.Height;

            // 1) Match LEFT edge of draggedObj to obj's LEFT or RIGHT edge

            // draggedLeft to objLeft
            double leftToLeftDist = Math.Abs(draggedLeft - objLeft);
            // smallerThreshold carries over between objects, so the nearest edge across all
            // objects wins. On a tie the earlier candidate is kept because the comparison is
            // strict. Example: draggedLeft 103 and objRight 100 give 3, which is under 8, so
            // closestX becomes 100.
            if (leftToLeftDist < smallerThreshold)
            {
                smallerThreshold = leftToLeftDist;
                closestX = objLeft;
                closestXPoint = null; // Not used for left edge adjustments
            }

            // draggedLeft to objRight
            double leftToRightDist = Math.Abs(draggedLeft - objRight);
            if (leftToRightDist < smallerThreshold)
            {
                smallerThreshold = leftToRightDist;
                closestX = objRight;
                closestXPoint = null; // Not used for left edge adjustments
            }

            // 2) Match RIGHT edge of draggedObj to obj's LEFT or RIGHT edge

            // draggedRight to objLeft
            double rightToLeftDist = Math.Abs(draggedRight - objLeft);
            // A right-edge match replaces an earlier left-edge match only when it is strictly
            // closer, and it clears closestX so that the right-edge branch is taken when drawing.
            if (rightToLeftDist < smallerThreshold)
            {
                smallerThreshold = rightToLeftDist;
                closestXPoint = objLeft;
                closestX = null; // Not used for right edge adjustments
            }

            // draggedRight to objRight
            double rightToRightDist = Math.Abs(draggedRight - objRight);
            if (rightToRightDist < smallerThreshold)
            {
                smallerThreshold = rightToRightDist;
                closestXPoint = objRight;
                closestX = null; // Not used for right edge adjustments
            }
        }

        // Now check for vertical alignment (horizontal snaplines)
        smallerThreshold = snapThreshold; // Reset for vertical alignment

        // The second pass repeats the same nearest-edge search on the Y axis. Its threshold was
        // reset to 8 beforehand, so the X search does not narrow the Y search.
        foreach (var obj in _viewModel.CurrentLabel.Objects)
        {
            if (obj == draggedObj) continue; // Skip self

            double objLeft = obj.X;
            double objRight = obj.X + obj.Width;
            double objTop = obj.Y;
            double objBottom = obj.Y + obj.Height;

            // 3) Match TOP edge of draggedObj to obj's TOP or BOTTOM edge

            // draggedTop to objTop
            double topToTopDist = Math.Abs(draggedTop - objTop);
            // The Y search mirrors the X rules: closestY holds a top-edge match, closestYPoint
            // holds a bottom-edge match, and only the closest of all candidates survives.
            if (topToTopDist < smallerThreshold)
            {
                smallerThreshold = topToTopDist;
                closestY = objTop;
                closestYPoint = null; // Not used for top edge adjustments
            }

            // draggedTop to objBottom
            double topToBottomDist = Math.Abs(draggedTop - objBottom);
            if (topToBottomDist < smallerThreshold)
            {
                smallerThreshold = topToBottomDist;
                closestY = objBottom;
                closestYPoint = null; // Not used for top edge adjustments
            }

            // 4) Match BOTTOM edge of draggedObj to obj's TOP or BOTTOM edge

            // draggedBottom to objTop
            double bottomToTopDist = Math.Abs(draggedBottom - objTop);
            // A bottom-edge match stores the other object's edge. The dragged object's top is
            // recovered from it later by subtracting its height.
            if (bottomToTopDist < smallerThreshold)
            {
                smallerThreshold = bottomToTopDist;
                closestYPoint = objTop;
                closestY = null; // Not used for bottom edge adjustments
            }

            // draggedBottom to objBottom
            double bottomToBottomDist = Math.Abs(draggedBottom - objBottom);
            // Example: the dragged object has Y 20 and height 30, so its bottom is 50. Against
            // objBottom 52 the distance is 2, closestYPoint becomes 52, and later _snapY becomes
            // 22.
            if (bottomToBottomDist < smallerThreshold)
            {
                smallerThreshold = bottomToBottomDist;
                closestYPoint = objBottom;
                closestY = null; // Not used for bottom edge adjustments
            }
        }

        // Draw vertical snaplines (horizontal alignment)
        if (closestX.HasValue)
        {
            // Left or right edge to edge alignment
            _snapX = closestX.Value;
            // The line is drawn at the matched edge itself, so _snapX is the new left position of
            // the dragged object.
            DrawVerticalSnapline(closestX.Value, labelSize.HeightPixels, zoom, snapLineColor);
        }
        else if (closestXPoint.HasValue)
        {
            // Left to right or right to left alignment
            _snapX = closestXPoint.Value - draggedObj.Width;
            // The right edge is aligned, so the left position is the matched edge minus the width.
            // Example: with X 50 and width 40 the right edge is 90; against objLeft 92, _snapX
            // becomes 52 while the line is drawn at 92.
            DrawVerticalSnapline(closestXPoint.Value, labelSize.HeightPixels, zoom, snapLineColor);
        }

        // Draw horizontal snaplines (vertical alignment)
        if (closestY.HasValue)
        {
            // Top or bottom edge to edge alignment
            _snapY = closestY.Value;
            // The guide spans the full label width and the full height for vertical lines,
            // whatever the size of the matched object.
            DrawHorizontalSnapline(closestY.Value, labelSize.WidthPixels, zoom, snapLineColor);
        }
        else if (closestYPoint.HasValue)
        {
            // Top to bottom or bottom to top alignment
            _snapY = closestYPoint.Value - draggedObj.Height;
            // The line marks the shared edge, but _snapY stores the resulting top coordinate,
            // offset by the dragged object's height.
            DrawHorizontalSnapline(closestYPoint.Value, labelSize.WidthPixels, zoom, snapLineColor);
        }
    }

    // Helper methods to draw snaplines
    private void DrawVerticalSnapline(double x, double canvasHeight, double zoom, Color color)
    {
        // Coordinates are label pixels multiplied by zoom. For example, x 100 at zoom 1.5 draws at
        // 150, matching how the canvas is scaled.
        var snapline = new Line
        {
            Stroke = new SolidColorBrush(color),
            StrokeThickness = 1,
            X1 = x * zoom,
            Y1 = 0,
            X2 = x * zoom,
            Y2 = canvasHeight * zoom
        };

        // The line's layout box starts at the container origin and covers the whole zoomed label,
        // so the line's X1 and Y1 values land directly on canvas positions.
        AbsoluteLayout.SetLayoutBounds(snapline,
            new Rect(0, 0,
                _viewModel.CurrentLabel.Size.WidthPixels * zoom, canvasHeight * zoom));

        // Each line is added to the container and tracked in _activeSnaplines. This lets
        // ClearSnaplines remove exactly these lines on the next drag step.
        ObjectsContainer.Children.Add(snapline);
        _activeSnaplines.Add(snapline);
    }

    /// <summary>
    /// This mirrors DrawVerticalSnapline. It spans the zoomed label width at height y * zoom, and
    /// the layout box again covers the whole label.
    /// </summary>
    private void DrawHorizontalSnapline(double y, double canvasWidth, double zoom, Color color)
    {
        var snapline = new Line
        {
            Stroke = new SolidColorBrush(color),
            StrokeThickness = 1,
            X1 = 0,
            Y1 = y * zoom,
            X2 = canvasWidth * zoom,
            Y2 = y * zoom
        };

        // The layout box covers the whole zoomed label from the origin, the same as for vertical
        // lines.
        AbsoluteLayout.SetLayoutBounds(snapline,
            new Rect(0, 0,
                canvasWidth * zoom, _viewModel.CurrentLabel.Size.HeightPixels * zoom));

        ObjectsContainer.Children.Add(snapline);
        _activeSnaplines.Add(snapline);
    }

    // Helper method to remove snaplines
    private void ClearSnaplines()
    {
        // Each tracked line is removed from the container before the list is emptied. Without
        // this, guides from every earlier drag step would pile up on the canvas.
        foreach (var snapline in _activeSnaplines)
        {
            ObjectsContainer.Children.Remove(snapline);
        }
        _activeSnaplines.Clear();
    }

    /// <summary>
    /// This rounds to the nearest multiple of gridSize using Math.Round's default midpoint-to-even
    /// rule. Example: 13 with grid 5 gives 2.6, which rounds to 3, giving 15. 12.5 with grid 5
    /// gives 2.5, which rounds to 2, giving 10. A gridSize of 0 makes the result NaN.
    /// </summary>
    private double SnapToGrid(double value, double gridSize)
    {
        return Math.Round(value / gridSize) * gridSize;
    }

    // Menu event handlers
    private async void OnFileMenuClicked(object sender, EventArgs e)
    {
        // Menu entries are localized strings, and the callback matches on the same strings. Labels
        // must stay distinct or the first matching branch takes the action.
        string[] menuItems = new[] {
        LanguageResourceManager.LBL_NEW_LABEL,
        "-", // Separator
        LanguageResourceManager.LBL_OPEN,
        "-", // Separator
        LanguageResourceManager.LBL_SAVE,
        LanguageResourceManager.LBL_SAVE_AS,
        "-", // Separator
        LanguageResourceManager.LBL_PRINT
        };
        // The selected text arrives in the callback. A value that matches no resource falls
        // through every branch and does nothing.
        await UIUtility.ShowMenuAsync(MainGrid, sender as Button, menuItems, async (action) =>
        {
            // Menu item actions
            if (action == LanguageResourceManager.LBL_NEW_LABEL)
            {
                // This asks about saving before replacing the label, which differs from the plain
                // new-label command.
                await CreateNewLabelWithSavePrompt();
            }
            else if (action == LanguageResourceManager.LBL_OPEN)
            {
                await _viewModel.OpenLabelCommand.ExecuteAsync(null);
                // The canvas is redrawn after opening because the current label has been replaced.
                // Save and Save As skip this because they leave the objects unchanged.
                RefreshCanvas();
            }
            else if (action == LanguageResourceManager.LBL_SAVE)
            {
                // Save, Save As and Print do not redraw the canvas, since they leave the label's
                // objects unchanged.
                await _viewModel.SaveLabelCommand.ExecuteAsync(null);
            }
            else if (action == LanguageResourceManager.LBL_SAVE_AS)
            {
                await _viewModel.SaveLabelAsCommand.ExecuteAsync(null);
            }
            else if (action == LanguageResourceManager.LBL_PRINT)
            {
                await HandlePrintCommand();
            }
        });
    }

    // Method to handle new label creation with save prompt
    private async Task CreateNewLabelWithSavePrompt()
    {
        // Check if there's a current label with content
        if (_viewModel.CurrentLabel != null &&
            _viewModel.CurrentLabel.Objects.Count > 0 &&
            _viewModel.CurrentLabel.IsDirty)
        {
            // The prompt appears only when a label exists, has at least one object and is marked
            // dirty. A dirty label with no objects is replaced without asking.
            bool save = await DisplayAlert(
                "Save Current Label?",
                "Would you like to save your current label?",
                "Yes",
                "No");

            // The code uses Save As, not Save, even when the label already has a file path. The
            // new label is created after this awaits, and the code does not check the outcome of
            // the save.
            if (save)
            {
                // Save the label
                await _viewModel.SaveLabelAsCommand.ExecuteAsync(null);
            }
        }

        // Create a new label using the default instance
        _viewModel.NewLabelCommand.Execute(null);

        // Refresh the canvas
        RefreshCanvas();
    }

    /// <summary>
    /// Opens a .lbl file as the starting point for a new, unsaved label rather than as the file
    /// itself. Picker filters are given only for WinUI, macOS and MacCatalyst.
    /// </summary>
    private async Task OpenLabelAsTemplateAsync()
    {
        // Exceptions from picking, reading or deserializing the file are all reported in one
        // alert, and the current label is left unchanged.
        try
        {
            // Windows filters by the .lbl extension, while the Apple platforms filter by the
            // public.data type identifier.
            var fileTypes = new FilePickerFileType(
                new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".lbl" } },
                    { DevicePlatform.macOS, new[] { "public.data" } },
                    { DevicePlatform.MacCatalyst, new[] { "public.data" } }
                });

            var pickOptions = new PickOptions
            {
                PickerTitle = "Select a Label Template",
                FileTypes = fileTypes
            };

            // A null result is the cancel case and exits without changing anything.
            var result = await FilePicker.Default.PickAsync(pickOptions);

            // Returning here leaves the current label and canvas untouched.
            if (result == null)
                return;

            // Read the template file
            string xml = await File.ReadAllTextAsync(result.FullPath);

            // Deserialize into a LabelDocument
            var templateDoc = LabelXmlSerializer.Deserialize(xml);

            // A null document also stops here before SetCurrentLabel, so a file that cannot be
            // parsed never replaces the current label.
            if (templateDoc == null)
            {
                await DisplayAlert("Error", "Failed to open the template file.", "OK");
                // This return skips the resets below, so nothing is applied to the current label.
                return;
            }

            // Reset file-specific properties
            templateDoc.Id = Guid.NewGuid().ToString();
            // The new name is derived from the template's file name. For example, Shipping.lbl
            // becomes "New Label from Shipping".
            templateDoc.Name = $"New Label from {Path.GetFileNameWithoutExtension(result.FullPath)}";
            templateDoc.FilePath = null; // Important: Clear the file path so saving will prompt for a new location
            // The timestamps are reset so the copy is dated as a new document rather than carrying
            // the template's dates.
            templateDoc.CreatedAt = DateTime.Now;
            templateDoc.ModifiedAt = DateTime.Now;
            // Marking the label dirty means a later new-label action will offer to save it when it
            // has objects.
            templateDoc.IsDirty = true;

            // Set the new document as the current label
            _labelService.SetCurrentLabel(templateDoc);
            
            // Clear selection
            _viewModel.SelectedObject = null;

            // Update status
            _viewModel.StatusMessage = $"Created new label from template: {Path.GetFileNameWithoutExtension(result.FullPath)}";

            // Refresh the canvas
            RefreshCanvas();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Failed to open template: {ex.Message}", "OK");
        }
    }

    /// <summary>
    /// The Edit menu dispatches to view-model commands. Only actions that change the object list
    /// trigger a redraw here.
    /// </summary>
    private async void OnEditMenuClicked(object sender, EventArgs e)
    {
        string[] menuItems = new[] {
        LanguageResourceManager.LBL_UNDO,
        LanguageResourceManager.LBL_REDO,
        "-", // Separator
        LanguageResourceManager.LBL_CUT,
        LanguageResourceManager.LBL_COPY,
        LanguageResourceManager.LBL_PASTE,
        "-", // Separator
        LanguageResourceManager.LBL_DELETE
};
        // The matching works the same way as in the File menu: the chosen string is compared with
        // each localized label in order.
        await UIUtility.ShowMenuAsync(MainGrid, sender as Button, menuItems, async (action) =>
        {
            // Menu item actions
            if (action == LanguageResourceManager.LBL_UNDO)
            {
                // After undo, every object is deselected so that no selection is left pointing at
                // a state that was just reverted.
                _viewModel.UndoCommand.Execute(null);
                DeselectAllObjectsWhileUndoRedo();
            }
            else if (action == LanguageResourceManager.LBL_REDO)
            {
                // Redo is followed by the same deselect step as undo.
                _viewModel.RedoCommand.Execute(null);
                DeselectAllObjectsWhileUndoRedo();
            }
            else if (action == LanguageResourceManager.LBL_CUT)
            {
                // Cut, like copy, does not redraw the canvas from this handler.
                _viewModel.CutCommand.Execute(null);
            }
            else if (action == LanguageResourceManager.LBL_COPY)
            {
                // Copy does not change the label, so no redraw follows.
                _viewModel.CopyCommand.Execute(null);
            }
            else if (action == LanguageResourceManager.LBL_PASTE)
            {
                // Paste adds objects, so the canvas is rebuilt to show them.
                _viewModel.PasteCommand.Execute(null);
                RefreshCanvas();
            }
            else if (action == LanguageResourceManager.LBL_DELETE)
            {
                // Delete removes objects, so the canvas is rebuilt to drop them.
                _viewModel.DeleteSelectedCommand.Execute(null);
                RefreshCanvas();
            }
        });
    }

    /// <summary>
    /// Each Insert entry maps to one add command for that object type.
    /// </summary>
    private async void OnInsertMenuClicked(object sender, EventArgs e)
    {
        string[] menuItems = new[] {
        LanguageResourceManager.LBL_TEXT,
        LanguageResourceManager.LBL_BARCODE,
        LanguageResourceManager.LBL_ADDRESS,
        LanguageResourceManager.LBL_IMAGE,
        LanguageResourceManager.LBL_SHAPE,
        LanguageResourceManager.LBL_COUNTER,
        LanguageResourceManager.LBL_DATE_TIME
};
        // The selected string is matched against the seven object-type labels in order.
        await UIUtility.ShowMenuAsync(MainGrid, sender as Button, menuItems, async (action) =>
        {
            // Menu item actions
            if (action == LanguageResourceManager.LBL_TEXT)
            {
                // The add commands take no parameter. Any placement or default values come from
                // the view model.
                _viewModel.AddTextObjectCommand.Execute(null);
            }
            else if (action == LanguageResourceManager.LBL_BARCODE)
            {
                _viewModel.AddBarcodeObjectCommand.Execute(null);
            }
            else if (action == LanguageResourceManager.LBL_ADDRESS)
            {
                // Address, image, shape, counter and date-time entries follow the same pattern,
                // each mapping to one add command.
                _viewModel.AddAddressObjectCommand.Execute(null);
            }
            else if (action == LanguageResourceManager.LBL_IMAGE)
            {
                _viewModel.AddImageObjectCommand.Execute(null);
            }
            else if (action == LanguageResourceManager.LBL_SHAPE)
            {
                _viewModel.AddShapeObjectCommand.Execute(null);
            }
            else if (action == LanguageResourceManager.LBL_COUNTER)
            {
                _viewModel.AddCounterObjectCommand.Execute(null);
            }
            else if (action == LanguageResourceManager.LBL_DATE_TIME)
            {
                _viewModel.AddDateTimeObjectCommand.Execute(null);
            }
            // This redraw sits outside the if chain, so it runs after every choice, including one
            // that matched no entry.
            RefreshCanvas();
        });
    }

    /// <summary>
    /// The Layout menu runs alignment, stacking order and duplicate commands on the view model.
    /// </summary>
    private async void OnLayoutMenuClicked(object sender, EventArgs e)
    {
        string[] menuItems = new[] {
        LanguageResourceManager.LBL_ALIGN_LEFT,
        LanguageResourceManager.LBL_ALIGN_CENTER,
        LanguageResourceManager.LBL_ALIGN_RIGHT,
        "-", // Separator
        LanguageResourceManager.LBL_BRING_FRONT,
        LanguageResourceManager.LBL_SEND_BACK,
        "-", // Separator
        LanguageResourceManager.LBL_DUPLICATE
};
        // The chosen string is matched in the same way as in the other menus.
        await UIUtility.ShowMenuAsync(MainGrid, sender as Button, menuItems, async (action) =>
        {
            // Menu item actions
            if (action == LanguageResourceManager.LBL_ALIGN_LEFT)
            {
                // The alignment commands are not followed by RefreshCanvas in this handler.
                _viewModel.AlignLeftCommand.Execute(null);
            }
            else if (action == LanguageResourceManager.LBL_ALIGN_CENTER)
            {
                _viewModel.AlignCenterCommand.Execute(null);
            }
            else if (action == LanguageResourceManager.LBL_ALIGN_RIGHT)
            {
                _viewModel.AlignRightCommand.Execute(null);
            }
            else if (action == LanguageResourceManager.LBL_BRING_FRONT)
            {
                // Bringing to front changes stacking order, so the canvas is rebuilt to draw
                // objects in the new order.
                _viewModel.BringToFrontCommand.Execute(null);
                RefreshCanvas();
            }
            else if (action == LanguageResourceManager.LBL_SEND_BACK)
            {
                // Sending to back also changes stacking order, so the canvas is rebuilt in the
                // same way.
                _viewModel.SendToBackCommand.Execute(null);
                RefreshCanvas();
            }
            else if (action == LanguageResourceManager.LBL_DUPLICATE)
            {
                // Duplicating adds an object, so the canvas is rebuilt.
                _viewModel.DuplicateObjectCommand.Execute(null);
                RefreshCanvas();
            }
        });
    }

    /// <summary>
    /// The View menu has three zoom entries. Every choice redraws the canvas and rulers afterwards.
    /// </summary>
    private async void OnViewMenuClicked(object sender, EventArgs e)
    {
        string[] menuItems = new[] {
        LanguageResourceManager.LBL_ZOOM_IN,
        LanguageResourceManager.LBL_ZOOM_OUT,
        LanguageResourceManager.LBL_ZOOM_FIT,
        };
        // The zoom command is matched from the chosen string like the other menus.
        await UIUtility.ShowMenuAsync(MainGrid, sender as Button, menuItems, async (action) =>
        {
            // Menu item actions
            if (action == LanguageResourceManager.LBL_ZOOM_IN)
            {
                _viewModel.ZoomInCommand.Execute(null);
            }
            else if (action == LanguageResourceManager.LBL_ZOOM_OUT)
            {
                _viewModel.ZoomOutCommand.Execute(null);
            }
            else if (action == LanguageResourceManager.LBL_ZOOM_FIT)
            {
                _viewModel.ZoomFitCommand.Execute(null);
            }
            // Object positions and sizes on screen are scaled by zoom, so both the canvas and the
            // rulers must be rebuilt after any zoom change.
            RefreshCanvas();
            UpdateRulers();
        });
    }

    /// <summary>
    /// Each call creates a new help panel and adds it to MainGrid. The panel removes itself through
    /// its close callback.
    /// </summary>
    private async void OnHelpMenuClicked(object sender, EventArgs e)
    {
        // Exceptions while building or adding the panel are logged rather than shown to the user.
        try
        {
            // Create help popup with toggle behavior
            HelpPopup helpPopup = null;
            // The callback reads the helpPopup variable when it runs, by which time the variable
            // holds the created panel. The null check covers a call made before assignment.
            helpPopup = new HelpPopup(() => {
                // Callback to remove the popup when closed
                if (helpPopup != null)
                {
                    // Removing the panel from MainGrid is the only cleanup done here when it
                    // closes.
                    MainGrid.Children.Remove(helpPopup);
                }
            });

            // Position it like a side panel
            Grid.SetRowSpan(helpPopup, 3);

            // Add it to the main grid
            MainGrid.Children.Add(helpPopup);
        }
        catch (Exception ex)
        {
            // Errors go to the log only, so a failure leaves no panel and shows no message.
            LanreviaLogHandler.LogHandler.LogError(ex);
        }
    }

    // Methods for label size management
    private async void OnAddLabelSizeClicked(object sender, EventArgs e)
    {
        // The arguments are a title, a prompt, a placeholder, the starting text and a callback
        // that receives the entered name.
        var popup = new AddLabelPopup(
            "New Label Size",
            "Enter a name for the new label size:",
            "My Custom Label",
            "New Label",
            async (name) =>
            {
                // Blank or whitespace-only names are ignored, so no size is added and the picker
                // is not refreshed.
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // The picker is refreshed after adding so the new size appears in the list.
                    _viewModel.AddLabelSizeWithName(name);
                    await RefreshLabelSizePicker();
                }
            });

        // The popup is shown through the CommunityToolkit extension on this page, and the callback
        // above performs the work.
        await this.ShowPopupAsync(popup);
    }

    /// <summary>
    /// Copying a size changes the list of sizes, so the picker is rebuilt afterwards.
    /// </summary>
    private async void OnCopyLabelSizeClicked(object sender, EventArgs e)
    {
        _viewModel.CopyLabelSize();
        await RefreshLabelSizePicker();
    }

    /// <summary>
    /// Only custom sizes can be deleted. Built-in sizes are refused with an alert before any
    /// confirmation is asked for.
    /// </summary>
    private async void OnDeleteLabelSizeClicked(object sender, EventArgs e)
    {
        // IsCustom is read from the current label's size, so the delete always targets the size in
        // use.
        if (!_viewModel.CurrentLabel.Size.IsCustom)
        {
            await DisplayAlert("Cannot Delete", "Built-in label sizes cannot be deleted.", "OK");
            return;
        }

        // DisplayAlert returns true for the "Delete" button and false for "Cancel".
        bool confirm = await DisplayAlert(
            "Delete Label Size",
            $"Are you sure you want to delete '{_viewModel.CurrentLabel.Size.Name}'?",
            "Delete", "Cancel");

        if (confirm)
        {
            // After deleting, both the picker and the canvas are rebuilt, since the deleted size
            // was the one the current label was using.
            await _viewModel.DeleteLabelSizeCommand.ExecuteAsync(null);
            await RefreshLabelSizePicker();
            RefreshCanvas();
        }
    }

    /// <summary>
    /// This renames the current label's size through the same popup used for adding, with the
    /// existing name as the starting text.
    /// </summary>
    private async void OnRenameLabelSizeClicked(object sender, EventArgs e)
    {
        // The null-conditional covers both a missing label and a missing size.
        if (_viewModel.CurrentLabel?.Size == null)
        {
            await DisplayAlert("No Label Size", "Please select a label size first.", "OK");
            return;
        }

        // The size is captured now, so the rename applies to this size even if the selection
        // changes while the popup is open.
        var currentSize = _viewModel.CurrentLabel.Size;

        // A null name is passed as an empty starting text.
        var popup = new AddLabelPopup(
            "Rename Label Size",
            "New Name:",
            "Enter new name",
            currentSize.Name ?? "",
            async (newName) =>
            {
                // Blank names leave the size unchanged.
                if (!string.IsNullOrWhiteSpace(newName))
                {
                    // The picker is refreshed after the rename so it shows the new name.
                    _viewModel.RenameLabelSize(currentSize, newName);
                    await RefreshLabelSizePicker();
                }
            });

        await this.ShowPopupAsync(popup);
    }

    /// <summary>
    /// This only applies when the selected object is a text object. Unlike alignment, it updates
    /// the buttons but does not redraw the canvas.
    /// </summary>
    private void SetTextRotation(double rotation)
    {
        // Any other selected object type, or no selection at all, is ignored.
        if (_viewModel.SelectedObject is TextLabelObject textObj)
        {
            textObj.Rotation = rotation;
            UpdateRotationButtons(rotation);
        }
    }

    /// <summary>
    /// The active orientation button is filled with the accent colour and white text, while the
    /// inactive one is transparent with dark text.
    /// </summary>
    private void UpdateOrientationButtons(bool isVertical)
    {
        // The two buttons are always set to opposite states.
        btnOrientationHorizontal.BackgroundColor = isVertical ? Colors.Transparent : Color.FromArgb("#D97D4E");
        btnOrientationHorizontal.TextColor = isVertical ? Color.FromArgb("#333333") : Colors.White;

        btnOrientationVertical.BackgroundColor = isVertical ? Color.FromArgb("#D97D4E") : Colors.Transparent;
        btnOrientationVertical.TextColor = isVertical ? Colors.White : Color.FromArgb("#333333");
    }

    /// <summary>
    /// This highlights the button whose angle matches rotation within 0.1 degrees. For example,
    /// 90.05 highlights the 90 button, while 45 or 360 highlight none.
    /// </summary>
    private void UpdateRotationButtons(double rotation)
    {
        // The buttons and angles are paired by index, so the two lists must stay in the same
        // order.
        var buttons = new List<Button> { Rotation0Button, Rotation90Button, Rotation180Button, Rotation270Button };
        var rotations = new double[] { 0, 90, 180, 270 };

        for (int i = 0; i < buttons.Count; i++)
        {
            // The tolerance absorbs small floating point differences without treating nearby
            // angles as equal.
            bool isActive = Math.Abs(rotations[i] - rotation) < 0.1;
            buttons[i].BackgroundColor = isActive ? Color.FromArgb("#D97D4E") : Colors.Transparent;
            buttons[i].TextColor = isActive ? Colors.White : Color.FromArgb("#333333");
        }
    }

    /// <summary>
    /// This applies the same active and inactive colour pair used by the other toolbar buttons.
    /// </summary>
    private void UpdateTextStyleButton(Button button, bool isActive)
    {
        button.BackgroundColor = isActive ? Color.FromArgb("#D97D4E") : Colors.Transparent;
        button.TextColor = isActive ? Colors.White : Color.FromArgb("#333333");
    }

    // Alignment methods
    private void SetTextAlignment(TextAlignmentOption alignment)
    {
        // Objects that are not text objects are ignored.
        if (_viewModel.SelectedObject is TextLabelObject textObj)
        {
            textObj.TextAlignment = alignment;
            UpdateTextAlignmentButtons(alignment);
            RefreshCanvas();
        }
    }

    /// <summary>
    /// Exactly one of the three buttons is highlighted when the value is Left, Center or Right. Any
    /// other value leaves all three plain.
    /// </summary>
    private void UpdateTextAlignmentButtons(TextAlignmentOption alignment)
    {
        // Each button is paired with the alignment it stands for, and the match is made by
        // comparing the pair's value with the requested alignment.
        var buttons = new List<(Button, TextAlignmentOption)>
    {
        (AlignLeftButton, TextAlignmentOption.Left),
        (AlignCenterButton, TextAlignmentOption.Center),
        (AlignRightButton, TextAlignmentOption.Right)
    };

        // Every button is reset on each call, so the previous highlight is cleared.
        foreach (var (button, align) in buttons)
        {
            bool isActive = align == alignment;
            button.BackgroundColor = isActive ? Color.FromArgb("#D97D4E") : Colors.Transparent;
            button.TextColor = isActive ? Colors.White : Color.FromArgb("#333333");
        }
    }

    // Color handling methods

    private void OnTextColorTapped(object sender, TappedEventArgs e)
    {
        // Tapping does nothing unless a text object is selected. That object is captured here, so
        // the chosen colour goes to it even if the selection changes before the picker closes.
        if (_viewModel.SelectedObject is not TextLabelObject textObj)
            return;

        // Create the color picker popup
        TextColorPopup picker = null;

        // Start from the current preview color
        Color currentColor = TextColorPreview.Color; 

        // Now create with the color
        picker = new TextColorPopup("Select Text Color",currentColor);

        // Position it
        Grid.SetRowSpan(picker, 3);
        // The picker is shown as an overlay spanning three grid rows and must be removed from
        // MainGrid when it closes.
        MainGrid.Children.Add(picker);

        // Handle its closing
        picker.OnClosed += (color) =>
        {
            // Remove the popup
            MainGrid.Children.Remove(picker);

            // Only process if a color was selected (not null = cancel)
            if (color != null)
            {
                // The object and the preview swatch are updated together so they stay in sync,
                // then the canvas is redrawn.
                textObj.TextColor = color;
                TextColorPreview.Color = color;
                RefreshCanvas();
            }
        };
    }

    /// <summary>
    /// This follows the same flow as the text colour picker but edits the object's background
    /// colour and its preview swatch.
    /// </summary>
    private void OnTextBackgroundTapped(object sender, TappedEventArgs e)
    {
        if (_viewModel.SelectedObject is not TextLabelObject textObj)
            return;

        // Create the color picker popup
        TextColorPopup picker = null;
        // Now create with the color
        picker = new TextColorPopup("Select Background Color",TextBackgroundPreview.Color);

        // Position it
        Grid.SetRowSpan(picker, 3);
        // The overlay is added to MainGrid and removed again in OnClosed.
        MainGrid.Children.Add(picker);

        // Handle its closing
        picker.OnClosed += (color) =>
        {
            // Remove the popup
            MainGrid.Children.Remove(picker);

            // Only process if a color was selected (not null = cancel)
            if (color != null)
            {
                // A null colour means the picker was cancelled, so nothing changes. Otherwise the
                // object and its swatch are both updated.
                textObj.BackgroundColor = color;
                TextBackgroundPreview.Color = color;
                RefreshCanvas();
            }
        };
    }

    /// <summary>
    /// This maps a colour name to its hex string by exact, case-sensitive match. Any other name,
    /// including "black" in lower case, falls back to "#000000".
    /// </summary>
    private string GetColorHex(string colorName)
    {
        return colorName switch
        {
            "Black" => "#000000",
            "White" => "#FFFFFF",
            "Red" => "#FF0000",
            "Blue" => "#0000FF",
            "Green" => "#008000",
            "Orange" => "#FFA500",
            "Purple" => "#800080",
            "Gray" => "#808080",
            "Yellow" => "#FFFF00",
            "Light Gray" => "#D3D3D3",
            "Light Blue" => "#ADD8E6",
            "Light Green" => "#90EE90",
            _ => "#000000" // Default to black
        };
    }
}
