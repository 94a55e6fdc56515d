/*
 * Wraps the MAUI file picker, prompt dialogs and System.IO so that callers get null or false
 * instead of exceptions, for both label documents and app settings files. Opening uses the
 * platform picker. Saving never shows a native save dialog: PickSaveFileAsync cleans up the
 * default name and passes it to a prompt that builds a .lbl path under Documents/JalveDex/Labels,
 * asking before it replaces a file. The recent-files list is a JSON file in the app data folder;
 * every add reads it back through GetRecentFilesAsync, so paths whose files are gone are dropped
 * on each rewrite. ReadExcelRows is static and uses no instance state.
 */
using JalveDex.Models;
using Microsoft.Maui.Storage;
using System.Globalization;
using System.Text;
using System.Text.Json;
using ExcelDataReader;

namespace JalveDex.Services;

public class FileService : IFileService
{
    private const string AppFolderName = "JalveDex";
    private const string TemplatesFolderName = "Templates";
    private const string RecentFilesName = "recent.json";

    /// <summary>
    /// Returns the full path of the picked file, or null when the user cancels or the picker
    /// throws. Extensions are given without a dot, for example "png", which becomes ".png".
    /// </summary>
    public async Task<string?> PickOpenFileAsync(string[] allowedTypes)
    {
        try
        {
            // On Windows each type becomes a dotted extension. On macOS and Mac Catalyst, "lbl" is
            // mapped to the generic "public.data" type, so any data file can be picked there,
            // while other types keep the dotted form.
            var fileTypes = new FilePickerFileType(
                new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, allowedTypes.Select(t => $".{t}").ToArray() },
                    { DevicePlatform.macOS, allowedTypes.Select(t => t == "lbl" ? "public.data" : $".{t}").ToArray() },
                    { DevicePlatform.MacCatalyst, allowedTypes.Select(t => t == "lbl" ? "public.data" : $".{t}").ToArray() }
                });

            var options = new PickOptions
            {
                PickerTitle = "Open Label File",
                FileTypes = fileTypes
            };

            var result = await FilePicker.Default.PickAsync(options);
            return result?.FullPath;
        }
        catch (Exception ex)
        {
            return null;
        }
    }

    /// <summary>
    /// Only defaultName is used here. "Shelf.lbl" becomes "Shelf", and an empty or extension-only
    /// name becomes "Untitled Label" before the prompt appears.
    /// </summary>
    public async Task<string?> PickSaveFileAsync(string defaultName, string[] allowedTypes)
    {
        try
        {
            var nameWithoutExtension = Path.GetFileNameWithoutExtension(defaultName);
            if (string.IsNullOrEmpty(nameWithoutExtension))
            {
                nameWithoutExtension = "Untitled Label";
            }

            return await PickSaveFileFallbackAsync(nameWithoutExtension);
        }
        catch (Exception ex)
        {
            return null;
        }
    }
    
    /// <summary>
    /// Returns null if the user cancels, leaves the prompt empty, or declines to replace an
    /// existing file. Otherwise it returns the path, and the caller does the writing.
    /// </summary>
    private async Task<string?> PickSaveFileFallbackAsync(string defaultName)
    {
        // Fallback: Save to default location with name prompt
        // Use JalveDex/Labels subfolder in Documents for organized storage
        var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var labelsFolder = Path.Combine(documentsPath, AppFolderName, "Labels");
        
        // Ensure folder exists
        if (!Directory.Exists(labelsFolder))
        {
            Directory.CreateDirectory(labelsFolder);
        }
        
        // Strip any extension from the default name
        var nameWithoutExtension = Path.GetFileNameWithoutExtension(defaultName);
        if (string.IsNullOrEmpty(nameWithoutExtension))
        {
            nameWithoutExtension = "Untitled Label";
        }
        
        // Prompt for name
        var fileName = await Application.Current!.MainPage!.DisplayPromptAsync(
            "Save Label",
            $"Enter a name for your label:\n(Will be saved to: {labelsFolder})",
            "OK",
            "Cancel",
            maxLength: 100,
            keyboard: Keyboard.Text,
            initialValue: nameWithoutExtension);
        
        if (string.IsNullOrEmpty(fileName))
        {
            return null;
        }
        
        // Sanitize file name
        fileName = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
        // The .lbl extension is always appended, so a typed "Shelf.txt" becomes "Shelf.txt.lbl".
        var fullFileName = fileName + ".lbl";
        string fileSavePath = Path.Combine(labelsFolder, fullFileName);
        
        // Check if file exists - ask to overwrite
        if (File.Exists(fileSavePath))
        {
            var overwrite = await Application.Current!.MainPage!.DisplayAlert(
                "File Exists",
                $"A file named '{fullFileName}' already exists. Do you want to replace it?",
                "Replace",
                "Cancel");
            
            if (!overwrite)
            {
                return null;
            }
        }

        return fileSavePath;
    }

    /// <summary>
    /// This does not show any UI. It always returns the user's Documents folder.
    /// </summary>
    public async Task<string?> PickFolderAsync()
    {
        // Note: .NET MAUI doesn't have a built-in folder picker
        // This would need platform-specific implementation
        await Task.CompletedTask;
        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    public async Task<string?> ReadTextFileAsync(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
                return null;

            return await File.ReadAllTextAsync(filePath);
        }
        catch (Exception ex)
        {
            return null;
        }
    }

    /// <summary>
    /// Creates any missing parent folders first. A bare file name has no directory part, so it is
    /// written relative to the current working directory.
    /// </summary>
    public async Task<bool> WriteTextFileAsync(string filePath, string content)
    {
        try
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            await File.WriteAllTextAsync(filePath, content);
            return true;
        }
        catch (Exception ex)
        {
            return false;
        }
    }

    public async Task<byte[]?> ReadBinaryFileAsync(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
                return null;

            return await File.ReadAllBytesAsync(filePath);
        }
        catch (Exception ex)
        {
            return null;
        }
    }

    public async Task<bool> WriteBinaryFileAsync(string filePath, byte[] data)
    {
        try
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            await File.WriteAllBytesAsync(filePath, data);
            return true;
        }
        catch (Exception ex)
        {
            return false;
        }
    }

    /// <summary>
    /// A missing, corrupt or unreadable file all give an empty list. Entries whose FilePath no
    /// longer exists are filtered out of the result, but the file itself is not rewritten here.
    /// </summary>
    public async Task<List<RecentFile>> GetRecentFilesAsync()
    {
        try
        {
            var recentPath = Path.Combine(GetAppDataPath(), RecentFilesName);
            if (!File.Exists(recentPath))
                return new List<RecentFile>();

            var json = await File.ReadAllTextAsync(recentPath);
            var files = JsonSerializer.Deserialize<List<RecentFile>>(json) ?? new List<RecentFile>();
            
            // Filter out files that no longer exist
            return files.Where(f => File.Exists(f.FilePath)).ToList();
        }
        catch (Exception ex)
        {
            return new List<RecentFile>();
        }
    }

    /// <summary>
    /// The file path works as a case-insensitive key. Re-adding "C:\A.lbl" as "c:\a.lbl" moves the
    /// entry to the front instead of duplicating it. The list is newest first and capped at 10. Any
    /// failure is swallowed, which leaves the previous file as it was.
    /// </summary>
    public async Task AddRecentFileAsync(string filePath, string name, LabelSize size)
    {
        try
        {
            var recentFiles = await GetRecentFilesAsync();
            
            // Remove if already exists
            recentFiles.RemoveAll(f => f.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase));
            
            // Add to beginning
            recentFiles.Insert(0, new RecentFile
            {
                Name = name,
                FilePath = filePath,
                LastOpened = DateTime.Now,
                LabelSize = size
            });

            // Keep only last 10
            if (recentFiles.Count > 10)
                recentFiles = recentFiles.Take(10).ToList();

            var recentPath = Path.Combine(GetAppDataPath(), RecentFilesName);
            var json = JsonSerializer.Serialize(recentFiles, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(recentPath, json);
        }
        catch (Exception ex)
        {
        }
    }

    public async Task ClearRecentFilesAsync()
    {
        try
        {
            var recentPath = Path.Combine(GetAppDataPath(), RecentFilesName);
            if (File.Exists(recentPath))
                File.Delete(recentPath);
                
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Creates the JalveDex folder under the platform's application-data folder the first time it
    /// is asked for. This lets later reads and writes skip their own folder checks.
    /// </summary>
    public string GetAppDataPath()
    {
        var basePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        var appPath = Path.Combine(basePath, AppFolderName);
        
        if (!Directory.Exists(appPath))
            Directory.CreateDirectory(appPath);
            
        return appPath;
    }

    public string GetTemplatesPath()
    {
        var appPath = GetAppDataPath();
        var templatesPath = Path.Combine(appPath, TemplatesFolderName);
        
        if (!Directory.Exists(templatesPath))
            Directory.CreateDirectory(templatesPath);
            
        return templatesPath;
    }

    /// <summary>
    /// Rows of the first sheet of an Excel file (.xlsx, .xls) as cell texts, header row first, as the CSV import
    /// splits a .csv file; null for any other file
    /// </summary>
    public static List<string[]>? ReadExcelRows(Stream stream, string fileName)
    {
        // The extension check ignores case, so "Data.XLSX" is read, while ".csv" and anything else
        // return null for the caller to handle.
        if (Path.GetExtension(fileName).ToLowerInvariant() is not (".xlsx" or ".xls"))
            return null;

        // The provider must be registered before the reader is created, or legacy .xls files
        // cannot decode their text.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // .xls text is in Windows code pages
        using var reader = ExcelReaderFactory.CreateReader(stream);
        var rows = new List<string[]>();
        while (reader.Read())
        {
            // Each cell is formatted with the invariant culture, so 1.5 reads as "1.5" under any
            // locale. Null cells become "". The row width follows each row's FieldCount.
            var row = Enumerable.Range(0, reader.FieldCount)
                .Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty).ToArray();
            // Rows in which every cell is blank after trimming are left out, so the row indexes do
            // not match the sheet's row numbers.
            if (row.Any(cell => cell.Length > 0))
                rows.Add(row);
        }
        return rows;
    }
}
