/*
 * File access contract: open, save and folder pickers, text and binary reads and writes whose
 * writes report success as a bool, a recent-files list recorded with path, name and label size,
 * and the app-data and templates paths.
 */
using JalveDex.Models;

namespace JalveDex.Services
{
    public interface IFileService
    {
        Task<string?> PickOpenFileAsync(string[] allowedTypes);
        Task<string?> PickSaveFileAsync(string defaultName, string[] allowedTypes);
        Task<string?> PickFolderAsync();
        Task<string?> ReadTextFileAsync(string filePath);
        Task<bool> WriteTextFileAsync(string filePath, string content);
        Task<byte[]?> ReadBinaryFileAsync(string filePath);
        Task<bool> WriteBinaryFileAsync(string filePath, byte[] data);
        Task<List<RecentFile>> GetRecentFilesAsync();
        Task AddRecentFileAsync(string filePath, string name, LabelSize size);
        Task ClearRecentFilesAsync();
        string GetAppDataPath();
        string GetTemplatesPath();
    }
}
