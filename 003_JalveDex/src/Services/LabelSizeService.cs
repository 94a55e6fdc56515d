using JalveDex.Models;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace JalveDex.Services;

/// <summary>
/// Keeps two stores in the per-user folder. Custom sizes are a JSON list. Edits to built-in sizes
/// are a JSON map from the built-in Id to the edited values. Built-ins themselves are never stored:
/// each call rebuilds them from LabelSize.GetDefaultSizes and overlays the edits.
/// </summary>
public class LabelSizeService : ILabelSizeService
{
    private readonly string _customSizesFilePath;
    private readonly string _modifiedBuiltInSizesFilePath;
    private List<LabelSize> _customSizes = new();
    private Dictionary<string, LabelSizeDto> _modifiedBuiltInSizes = new();

    public LabelSizeService()
    {
        var appDataPath = GetAppDataPath();
        // Created before any load or save so that writes do not fail on a missing folder.
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(appDataPath);
        _customSizesFilePath = Path.Combine(appDataPath, "CustomLabelSizes.json");
        _modifiedBuiltInSizesFilePath = Path.Combine(appDataPath, "ModifiedBuiltInSizes.json");
        LoadCustomSizes();
        LoadModifiedBuiltInSizes();
    }

    private string GetAppDataPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "JalveDex");
    }

    public ObservableCollection<LabelSize> GetAllLabelSizes()
    {
        var allSizes = new ObservableCollection<LabelSize>();
        
        // Add default sizes (with any modifications)
        var defaultSizes = LabelSize.GetDefaultSizes();
        foreach (var size in defaultSizes)
        {
            // An override replaces every dimension, margin and the corner radius. It replaces the
            // name only when the stored name is non-empty.
            if (_modifiedBuiltInSizes.TryGetValue(size.Id, out var modified))
            {
                // Apply modifications
                if (!string.IsNullOrEmpty(modified.Name))
                    size.Name = modified.Name;
                size.WidthInches = modified.WidthInches;
                size.HeightInches = modified.HeightInches;
                size.MarginTop = modified.MarginTop;
                size.MarginBottom = modified.MarginBottom;
                size.MarginLeft = modified.MarginLeft;
                size.MarginRight = modified.MarginRight;
                size.CornerRadius = modified.CornerRadius;
            }
            // Built-ins always come first, then custom sizes in the order they were added.
            allSizes.Add(size);
        }
        
        // Add custom sizes
        foreach (var custom in _customSizes)
        {
            allSizes.Add(custom);
        }
        
        return allSizes;
    }

    public void AddCustomSize(LabelSize size)
    {
        size.IsCustom = true;
        // Any Id the caller set is discarded. The passed object itself is changed and stored, with
        // a fresh Guid.
        size.Id = Guid.NewGuid().ToString();
        _customSizes.Add(size);
        SaveCustomSizes();
    }

    public void UpdateSize(LabelSize size)
    {
        // IsCustom decides which store is updated. A custom size whose Id is not found is not
        // added, though the file is still rewritten. For a built-in, a full snapshot replaces any
        // earlier override.
        if (size.IsCustom)
        {
            var existing = _customSizes.FirstOrDefault(s => s.Id == size.Id);
            if (existing != null)
            {
                existing.Name = size.Name;
                existing.WidthInches = size.WidthInches;
                existing.HeightInches = size.HeightInches;
                existing.MarginTop = size.MarginTop;
                existing.MarginBottom = size.MarginBottom;
                existing.MarginLeft = size.MarginLeft;
                existing.MarginRight = size.MarginRight;
                existing.CornerRadius = size.CornerRadius;
            }
            SaveCustomSizes();
        }
        else
        {
            // Built-in size - save as modified
            _modifiedBuiltInSizes[size.Id] = LabelSizeDto.FromLabelSize(size);
            SaveModifiedBuiltInSizes();
        }
    }

    public void DeleteSize(LabelSize size)
    {
        // Built-in sizes cannot be deleted. ResetBuiltInSize is the way to drop their edits.
        if (!size.IsCustom)
            return;
            
        // Matched by Id, so a different instance with the same Id still removes the stored one.
        var existing = _customSizes.FirstOrDefault(s => s.Id == size.Id);
        if (existing != null)
        {
            _customSizes.Remove(existing);
            SaveCustomSizes();
        }
    }

    public LabelSize CopySize(LabelSize size)
    {
        // AddCustomSize gives the clone a new Id, so a copy never shares an Id with its source.
        // Copying a built-in yields a custom size. For example, "Shipping" becomes
        // "Shipping-copy".
        var copy = size.Clone();
        copy.Name = size.Name + "-copy";
        copy.IsCustom = true;
        AddCustomSize(copy);
        return copy;
    }

    public void RenameSize(LabelSize size, string newName)
    {
        if (string.IsNullOrWhiteSpace(newName))
            return;
            
        // The passed instance is renamed even when no stored size matches it.
        size.Name = newName;
        
        if (size.IsCustom)
        {
            var existing = _customSizes.FirstOrDefault(s => s.Id == size.Id);
            if (existing != null)
            {
                existing.Name = newName;
            }
            SaveCustomSizes();
        }
        else
        {
            if (_modifiedBuiltInSizes.TryGetValue(size.Id, out var modified))
            {
                modified.Name = newName;
            }
            else
            {
                // With no override yet, the whole current size is snapshotted. Its current
                // dimensions therefore become part of the override too.
                _modifiedBuiltInSizes[size.Id] = LabelSizeDto.FromLabelSize(size);
            }
            SaveModifiedBuiltInSizes();
        }
    }

    public void ResetBuiltInSize(string id)
    {
        // Once the override is removed, the next GetAllLabelSizes returns this built-in without
        // the stored edits.
        if (_modifiedBuiltInSizes.ContainsKey(id))
        {
            _modifiedBuiltInSizes.Remove(id);
            SaveModifiedBuiltInSizes();
        }
    }

    private void LoadCustomSizes()
    {
        try
        {
            if (File.Exists(_customSizesFilePath))
            {
                var json = File.ReadAllText(_customSizesFilePath);
                var dtos = JsonSerializer.Deserialize<List<LabelSizeDto>>(json);
                if (dtos != null)
                {
                    _customSizes = dtos.Select(dto => dto.ToLabelSize()).ToList();
                }
            }
        }
        catch (Exception ex)
        {
            // A missing file leaves the list empty. Unreadable or malformed JSON resets it to
            // empty. A file holding JSON null keeps the current list.
            _customSizes = new List<LabelSize>();
        }
    }

    /// <summary>
    /// Write errors are swallowed, so the in-memory change stays even when the file is not updated.
    /// </summary>
    private void SaveCustomSizes()
    {
        try
        {
            var dtos = _customSizes.Select(s => LabelSizeDto.FromLabelSize(s)).ToList();
            var json = JsonSerializer.Serialize(dtos, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_customSizesFilePath, json);
        }
        catch (Exception ex)
        {
        }
    }

    private void LoadModifiedBuiltInSizes()
    {
        try
        {
            if (File.Exists(_modifiedBuiltInSizesFilePath))
            {
                var json = File.ReadAllText(_modifiedBuiltInSizesFilePath);
                var dict = JsonSerializer.Deserialize<Dictionary<string, LabelSizeDto>>(json);
                if (dict != null)
                {
                    _modifiedBuiltInSizes = dict;
                }
            }
        }
        catch (Exception ex)
        {
            _modifiedBuiltInSizes = new Dictionary<string, LabelSizeDto>();
        }
    }

    private void SaveModifiedBuiltInSizes()
    {
        try
        {
            var json = JsonSerializer.Serialize(_modifiedBuiltInSizes, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_modifiedBuiltInSizesFilePath, json);
        }
        catch (Exception ex)
        {
        }
    }
}
