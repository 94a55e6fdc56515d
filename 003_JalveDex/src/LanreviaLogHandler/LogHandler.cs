namespace LanreviaLogHandler;

/// <summary>
/// Writes errors and messages to JalveDex.log in the app-data folder
/// </summary>
public static class LogHandler
{
    private static readonly object _lock = new();

    /// <summary>
    /// ToString includes the exception type, message and stack trace.
    /// </summary>
    public static void LogError(this Exception ex) => Write("ERROR", ex.ToString());

    public static void LogInfo(string message) => Write("INFO", message);

    private static void Write(string level, string message)
    {
        try
        {
            // The lock keeps writers in this process from interleaving lines in the shared file.
            lock (_lock)
            {
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(FileSystem.AppDataDirectory);
                File.AppendAllText(Path.Combine(FileSystem.AppDataDirectory, "JalveDex.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // Logging must never break the caller
        }
    }
}
