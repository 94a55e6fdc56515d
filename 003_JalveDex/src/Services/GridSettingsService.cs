/*
 * Keeps one process-wide set of grid and snapping preferences, which is loaded from
 * GridSettings.json once when the Instance singleton is built. UpdateSettings changes the shared
 * object under a lock, writes it straight to disk and then raises SettingsChanged outside the lock
 * so listeners can read Settings again. Load and save errors are logged, not thrown, and a missing
 * or unreadable file falls back to the GridSettings defaults.
 */
using LanreviaLogHandler;
using System.Text.Json;

namespace JalveDex.Services;

public class GridSettingsService
{
private readonly string _settingsFilePath;
    private readonly object _lock = new object();
    private GridSettings _settings;

    public GridSettings Settings => _settings;

    public event EventHandler? SettingsChanged;

    // Singleton instance
    public static GridSettingsService Instance { get; } = new GridSettingsService();

    private GridSettingsService()
    {
        var appDataPath = GetAppDataPath();
        Directory.CreateDirectory(appDataPath);
        _settingsFilePath = Path.Combine(appDataPath, "GridSettings.json");
        _settings = LoadSettings();
    }

    private string GetAppDataPath()
    {
        // The path is built from the user profile plus Library/Application Support, which is the
        // macOS layout, and it is used as is on every platform.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "JalveDex");
    }

    private GridSettings LoadSettings()
    {
        try
        {
            if (File.Exists(_settingsFilePath))
            {
                var json = File.ReadAllText(_settingsFilePath);
                // If the JSON is "null", the result is null and falls through to the defaults,
                // just as a parse error does.
                var settings = JsonSerializer.Deserialize<GridSettings>(json);
                if (settings != null)
                    return settings;
            }
        }
        catch (Exception ex)
        {
            LogHandler.LogError(ex);
        }

        return new GridSettings();
    }

    public void SaveSettings()
    {
        try
        {
            var json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_settingsFilePath, json);
        }
        catch (Exception ex)
        {
            LogHandler.LogError(ex);
        }
    }

    public void UpdateSettings(bool showGrid, bool snapToGrid, double gridSizeInches, bool snapToSnaplines)
    {
        lock (_lock)
        {
            _settings.ShowGrid = showGrid;
            _settings.SnapToGrid = snapToGrid;
            _settings.SnapToSnaplines = snapToSnaplines;
            _settings.GridSizeInches = gridSizeInches;
            SaveSettings();
        }
        // The event is raised after the lock is released, so a handler that calls UpdateSettings
        // again does not run inside the lock.
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }
}

public class GridSettings
{
    public bool ShowGrid { get; set; } = false;
    public bool SnapToGrid { get; set; } = false;
    public bool SnapToSnaplines { get; set; } = true;
    public double GridSizeInches { get; set; } = 0.1;
    /// <summary>
    /// Assumes 96 pixels per inch, so the default of 0.1 inch gives 9.6 pixels.
    /// </summary>
    public double GridSizePixels => GridSizeInches * 96.0;
}
