/*
 * Holds the one label being edited and gives undo and redo as whole-document XML snapshots kept in
 * two stacks. Every edit method calls SaveUndoState before it changes anything, pushing a snapshot
 * and clearing redo. Undo and Redo swap snapshots between the stacks and replace _currentLabel
 * with a fresh object. Creating, setting or opening a label clears both stacks, so history never
 * crosses documents. LabelChanged is raised after each state change so views can rebind to the
 * current label.
 */
using System.Text.Json;
using JalveDex.Models;
using Microsoft.Extensions.DependencyInjection;

namespace JalveDex.Services;

public class LabelService : ILabelService
{
    /// <summary>
    /// Replaced wholesale by open, undo and redo, so other code must read CurrentLabel again after
    /// LabelChanged instead of keeping the old reference.
    /// </summary>
    private LabelDocument? _currentLabel;
    private readonly Stack<string> _undoStack = new();
    private readonly Stack<string> _redoStack = new();
    private const int MaxUndoSteps = 50;
    /// <summary>
    /// While this is true, SaveUndoState does nothing. A LabelChanged handler that runs
    /// synchronously during Undo or Redo therefore cannot push a snapshot and disturb the stacks.
    /// </summary>
    private bool _inUndoRedoOperation;

    public LabelDocument? CurrentLabel => _currentLabel;
    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;

    public event EventHandler<LabelDocument?>? LabelChanged;
    public event EventHandler<LabelObject?>? ObjectSelected;

    public LabelService()
    {
        // Create a default new label
        _currentLabel = CreateNewLabel();
    }

    public LabelDocument CreateNewLabel(LabelSize? size = null)
    {
        _currentLabel = new LabelDocument
        {
            Name = "Untitled Label",
            Size = size ?? LabelSize.GetDefaultSizes().First()
        };
        _undoStack.Clear();
        _redoStack.Clear();
        
        // Notify about new label
        LabelChanged?.Invoke(this, _currentLabel);
        
        return _currentLabel;
    }

    public void SetCurrentLabel(LabelDocument label)
    {
        _currentLabel = label;
        _undoStack.Clear();
        _redoStack.Clear();
        LabelChanged?.Invoke(this, _currentLabel);
    }

    /// <summary>
    /// A ".lbl" extension, in any case, is parsed as XML. Any other extension is read as JSON. On
    /// success the history is cleared and the label is marked clean. Any read or parse failure
    /// returns null and leaves the current label unchanged.
    /// </summary>
    public async Task<LabelDocument?> OpenLabelAsync(string filePath)
    {
        try
        {
            var fileText = await File.ReadAllTextAsync(filePath);
            
            LabelDocument? label = null;
            
            if (Path.GetExtension(filePath).ToLowerInvariant() == ".lbl")
            {
                label = LabelXmlSerializer.Deserialize(fileText);
            }
            else
            {
                // Legacy JSON support
                var options = GetJsonOptions();
                label = JsonSerializer.Deserialize<LabelDocument>(fileText, options);
            }

            if (label != null)
            {
                _currentLabel = label;
                _currentLabel.FilePath = filePath;
                _currentLabel.IsDirty = false;
                _undoStack.Clear();
                _redoStack.Clear();
                
                // Notify after state is complete (on main thread for UI safety)
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    LabelChanged?.Invoke(this, _currentLabel);
                });
            }

            return label;
        }
        catch (Exception ex)
        {
            // Return null on failure, as every caller checks
            // Let the caller handle user-facing error messages
            return null;
        }
    }

    /// <summary>
    /// An explicit filePath takes priority over label.FilePath. With neither, it returns false
    /// without writing. A path such as "out.txt" is changed to "out.lbl" before writing, and that
    /// changed path is stored back on the label.
    /// </summary>
    public async Task<bool> SaveLabelAsync(LabelDocument label, string? filePath = null)
    {
        try
        {
            var path = filePath ?? label.FilePath;
            if (string.IsNullOrEmpty(path))
                return false;
                
            // Ensure .lbl extension
            if (!path.EndsWith(".lbl", StringComparison.OrdinalIgnoreCase))
            {
                path = Path.ChangeExtension(path, ".lbl");
            }

            var xml = LabelXmlSerializer.Serialize(label);
            
            await File.WriteAllTextAsync(path, xml);
            
            label.FilePath = path;
            label.IsDirty = false;
            label.ModifiedAt = DateTime.Now;

            return true;
        }
        catch (Exception ex)
        {
            return false;
        }
    }

    public async Task<bool> ExportLabelAsync(LabelDocument label, string filePath, string format)
    {
        await Task.CompletedTask;
        return false;
    }

    public void AddObject(LabelObject obj)
    {
        // Save state before making change
        SaveUndoState();
        
        // It assumes a current label exists. The constructor always creates one, and nothing shown
        // here sets it to null.
        _currentLabel!.AddObject(obj);
        _currentLabel.IsDirty = true;
        _redoStack.Clear();
        
        // Track element placement
        var analyticsService = MauiProgram.Services?.GetService<ZohoAnalyticsService>();
        analyticsService?.IncrementObjectCount(obj.ObjectType, 1);
        
        LabelChanged?.Invoke(this, _currentLabel);
    }

    public void RemoveObject(LabelObject obj)
    {
        // Save state before making change
        SaveUndoState();
        
        _currentLabel!.RemoveObject(obj);
        _currentLabel.IsDirty = true;
        _redoStack.Clear();
        LabelChanged?.Invoke(this, _currentLabel);
    }

    public void DuplicateObject(LabelObject obj)
    {
        // Save state before making change
        SaveUndoState();
        
        var clone = obj.Clone();
        _currentLabel!.AddObject(clone);
        _currentLabel.IsDirty = true;
        _redoStack.Clear();
        LabelChanged?.Invoke(this, _currentLabel);
    }

    public void Undo()
    {
        if (!CanUndo)
            return;

        _inUndoRedoOperation = true;
        try
        {
            // Save preserved label size before undo/redo
            var preservedSize = _currentLabel?.Size;
            
            // Save current state for redo
            var currentState = SerializeLabel(_currentLabel);
            _redoStack.Push(currentState);

            // Restore previous state
            var previousState = _undoStack.Pop();
            var restored = LabelXmlSerializer.Deserialize(previousState);
            if (restored != null)
            {
                // Restore the preserved size (not changed by undo)
                if (preservedSize != null)
                {
                    restored.Size = preservedSize;
                }

                // Selection flags are serialized into snapshots, so they are reset to stop a stale
                // selection coming back.
                foreach (var obj in restored.Objects)
                {
                    obj.IsSelected = false;
                }

                _currentLabel = restored;
                LabelChanged?.Invoke(this, _currentLabel);
            }
            else
            {
                // If the snapshot cannot be parsed, the redo entry pushed above is removed, and
                // the current label stays as it was.
                _redoStack.Pop();
            }
        }
        finally
        {
            _inUndoRedoOperation = false;
        }
    }

    public void Redo()
    {
        if (!CanRedo)
            return;

        _inUndoRedoOperation = true;
        try
        {
            // Save preserved label size before redo/undo
            var preservedSize = _currentLabel?.Size;
            
            // Save current state for undo
            var currentState = SerializeLabel(_currentLabel);
            _undoStack.Push(currentState);

            // Restore next state
            var nextState = _redoStack.Pop();
            var restored = LabelXmlSerializer.Deserialize(nextState);
            if (restored != null)
            {
                // Restore the preserved size (not changed by redo)
                if (preservedSize != null)
                {
                    restored.Size = preservedSize;
                }

                foreach (var obj in restored.Objects)
                {
                    obj.IsSelected = false;
                }

                _currentLabel = restored;
                LabelChanged?.Invoke(this, _currentLabel);
            }
            else
            {
                // This mirrors the failure path in Undo: the undo entry pushed above is removed,
                // and the current label stays unchanged.
                _undoStack.Pop();
            }
        }
        finally
        {
            _inUndoRedoOperation = false;
        }
    }

    public void SaveUndoState()
    {
        if (_inUndoRedoOperation)
            return;
            
        var currentState = SerializeLabel(_currentLabel);
        _undoStack.Push(currentState);

        // Limit undo stack size
        while (_undoStack.Count > MaxUndoSteps)
        {
            // Keep only the most recent states
            var newStack = new Stack<string>(_undoStack.Reverse().Skip(1));
            _undoStack.Clear();
            foreach (var state in newStack.Reverse())
                _undoStack.Push(state);
        }
        
        // A new edit branches the history, so any redo states left are no longer valid.
        _redoStack.Clear();
    }
    
    private string SerializeLabel(LabelDocument? label)
    {
        return LabelXmlSerializer.Serialize(label);
    }

    /// <summary>
    /// These options are only used by OpenLabelAsync's non-.lbl path. They expect camelCase
    /// property names and use ColorJsonConverter for colors.
    /// </summary>
    private JsonSerializerOptions GetJsonOptions()
    {
        // Kept for legacy import support
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        
        options.Converters.Add(new ColorJsonConverter());
        
        return options;
    }
}
