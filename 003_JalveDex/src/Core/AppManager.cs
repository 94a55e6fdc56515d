/*
 * Reads a key=value update manifest into static properties, checks in CheckAppUpdate whether its
 * version is newer than a fixed one, and if so prompts the user and downloads the package with
 * resume and retry. GetAppData has to run first, because CheckAppUpdate offers nothing while any
 * update value is blank. DownloadFile and the progress handler in AppUpdateMac share the
 * DownloadFailed flag, and that handler quits the app after a successful download. AppUninstallMac
 * separately deletes the installed folder through sudo and then exits.
 */
using JalveDex.Utilities;
using LanreviaLogHandler;
using System.Diagnostics;

namespace JalveDex.Core;

public class AppManager
{
    public static string UpdateVersion { get; private set; } = string.Empty;

    public static string UpdateUrl { get; private set; } = string.Empty;

    public static string UpdateNotes { get; private set; } = string.Empty;

    /// <summary>
    /// DownloadFile sets this once its attempts end without a finished file, and the progress
    /// handler in AppUpdateMac reads it to hold back the success message. No method in this class
    /// sets it back to false.
    /// </summary>
    public static bool DownloadFailed { get; set; } = false;

    /// <summary>
    /// Fetches update information from a remote text file
    /// </summary>
    public static async Task GetAppData()
    {
        try
        {
            // First check internet connection
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                LogHandler.LogInfo("Please connect to the internet and try again.");
                return;
            }

            using var client = new HttpClient();
            // The address comes from the JALVEDEX_UPDATE_URL environment variable or a built-in
            // default. Appending the current UTC tick count makes every request string distinct,
            // so caches don't return an old manifest.
            string noCacheUrl = $"{Environment.GetEnvironmentVariable("JALVEDEX_UPDATE_URL") ?? "https://downloads.example/label_update.txt"}?t={DateTime.UtcNow.Ticks}";
            string content = await client.GetStringAsync(noCacheUrl);

            // Split content into lines
            string[] lines = content.Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries);

            if (lines.Length == 0) return;

            // Parse the key-value pairs
            Dictionary<string, string> data = [];

            foreach (var line in lines)
            {
                string[] parts = line.Split('=');
                // A line with no '=' or with more than one is ignored. For example, MacNotes=a=b
                // splits into three parts and is dropped.
                if (parts.Length == 2)
                {
                    // Where Environment.NewLine is \n, CRLF lines keep a trailing \r, which is
                    // stripped from the value here. A repeated key makes Add throw; the catch logs
                    // it, and none of the properties is set, because they are assigned only after
                    // parsing.
                    data.Add(parts[0], parts[1].Replace("\r", string.Empty));
                }
            }

            if (data.TryGetValue("MacVersion", out string version))
            {
                UpdateVersion = version;
            }

            if (data.TryGetValue("MacUrl", out string url))
            {
                UpdateUrl = url;
            }

            if (data.TryGetValue("MacNotes", out string notes))
            {
                UpdateNotes = notes;
            }
        }
        catch (Exception ex)
        {
            LogHandler.LogError(ex);
        }
    }

    public static async Task<bool> CheckAppUpdate()
    {
        try
        {
            // All three values must be present. Otherwise no update is offered, which is also the
            // result when GetAppData hasn't run or has failed.
            if (string.IsNullOrWhiteSpace(UpdateVersion) || string.IsNullOrWhiteSpace(UpdateUrl) || string.IsNullOrWhiteSpace(UpdateNotes))
                return false;

            Version appUpdateVersion = new(UpdateVersion);
            Version appVersion = new("1.0.0.10");

            if (appUpdateVersion.CompareTo(appVersion) > 0)
            {
                // AppUpdateMac is async void and isn't awaited, so true means the prompt was
                // started, not that the update finished.
                AppUpdateMac();

                return true;
            }
        }
        catch (Exception ex)
        {
            LogHandler.LogError(ex);
        }

        return false;
    }

    public static async void AppUpdateWin()
    {
    }

    public static async void AppUpdateMac()
    {
        // The callback casts its sender to a progress updater. It saves the package in a Downloads
        // folder under the current user name, using the last segment of UpdateUrl as the file
        // name.
        await UIUtility.ShowMessageUpdate(LanguageResourceManager.MSG_APP_UPDATE, async sender =>
        {
            try
            {
                string downloadsPath = $"/users/{Environment.UserName}/Downloads";
                string zipFileName = Path.GetFileName(UpdateUrl);
                string zipFilePath = Path.Combine(downloadsPath, zipFileName);
                var progressAction = sender as Action<object>;

                var progress = new Progress<double>(async value =>
                {
                    progressAction?.Invoke(value);

                    // A value of 1 ends the flow. Only when the download didn't fail and the app
                    // isn't minimized does it wait a second, show the success message and quit.
                    // DownloadFile sets DownloadFailed before its final Report(1.0), so a failed
                    // download skips this branch.
                    if (value == 1 && DownloadFailed == false && App.AppIsMinimized == false)
                    {
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            await Task.Delay(1000);
                            await UIUtility.ShowMessage(LanguageResourceManager.MSG_APP_UPDATE_SUCCESS);

                            Application.Current.Quit();
                        });
                    }
                });

                await DownloadFile(UpdateUrl, zipFilePath, progress);
            }
            catch (Exception ex)
            {
                LogHandler.LogError(ex);
            }
        });
    }

    public static async Task DownloadFile(string url, string filePath, IProgress<double> progress)
    {
        // countRetry counts consecutive HTTP failures, with a 3 s wait after each. It is reset
        // after every chunk written, so the loop gives up only after 10 failures in a row with no
        // data between them.
        var countRetry = 0;
        long existingFileLength = 0;

        while (countRetry < 10)
        {
            try
            {
                if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
                {
                    LogHandler.LogInfo("No internet connection available for update check");
                    break;
                }

                using (var client = new HttpClient())
                {
                    // A partial file from an earlier attempt is resumed by requesting only the
                    // bytes from its current length onward. Each attempt creates a new client, so
                    // an old Range header never carries over.
                    if (File.Exists(filePath))
                    {
                        var fileInfo = new FileInfo(filePath);
                        existingFileLength = fileInfo.Length;
                    }

                    if (existingFileLength > 0)
                    {
                        client.DefaultRequestHeaders.Range = new System.Net.Http.Headers.RangeHeaderValue(existingFileLength, null);
                    }

                    using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // 416 means the requested start is at or past the end of the resource.
                        // This is treated as an already complete download and reported as
                        // finished.
                        if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                        {
                            progress.Report(1.0);

                            return;
                        }

                        response.EnsureSuccessStatusCode();

                        // A server that ignores the range sends the whole file again: start it over
                        if (response.StatusCode != System.Net.HttpStatusCode.PartialContent)
                            existingFileLength = 0;

                        var contentLength = response.Content.Headers.ContentLength;
                        // On a 206 response, Content-Length counts only the remaining bytes, so
                        // the bytes already on disk are added back. Example: 4 MB on disk plus 6
                        // MB remaining gives 10 MB; after a first 1 MB chunk, progress is 5/10 =
                        // 0.5. With no length and nothing on disk, the total is 0 and per-chunk
                        // progress is skipped.
                        long totalBytesToDownload = contentLength.HasValue ? contentLength.Value + existingFileLength : existingFileLength;
                        byte[] buffer = new byte[1048576]; // 1 MB

                        using (var fileStream = new FileStream(filePath, existingFileLength > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        {
                            var totalReadBytes = existingFileLength;
                            int readBytes;

                            while ((readBytes = await contentStream.ReadAsync(buffer)) > 0)
                            {
                                await fileStream.WriteAsync(buffer.AsMemory(0, readBytes));

                                totalReadBytes += readBytes;

                                if (totalBytesToDownload > 0)
                                {
                                    double progressValue = (double)totalReadBytes / totalBytesToDownload;
                                    progress.Report(progressValue);
                                }

                                countRetry = 0;
                            }

                            // Without a length no progress was reported: the download is complete
                            if (totalBytesToDownload <= 0)
                                progress.Report(1.0);

                            return;
                        }
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                countRetry++;
                LogHandler.LogError(ex);

                await Task.Delay(3000);
            }
            catch (Exception ex)
            {
                LogHandler.LogError(ex);

                break;
            }
        }

        // This point is reached on no connection, exhausted retries or any non-HTTP error. The
        // pause lets the final report reach the UI before the failure message appears.
        LogHandler.LogInfo("Max Retries failed");
        DownloadFailed = true;

        progress.Report(1.0);
        await Task.Delay(1000);

        await UIUtility.ShowMessage(LanguageResourceManager.MSG_DOWNLOAD_FAILED);
    }

    public static async void AppUninstallMac(string password)
    {
        try
        {
            var appFolder = "/Applications/JalveDex";

            if (Directory.Exists(appFolder))
            {
                // The shell command runs on a thread-pool thread so the wait below doesn't block
                // the caller. sudo -S reads the password from standard input, which is written
                // once and then closed.
                var uninstalled = await Task.Run(() =>
                {
                    using var process = new Process();
                    process.StartInfo.FileName = "/bin/bash";
                    process.StartInfo.Arguments = $"-c \"sudo -S rm -rf '{appFolder}'\"";
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardInput = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;

                    process.Start();

                    process.StandardInput.WriteLine(password);
                    process.StandardInput.Close();

                    // The removal gets 30 s. On timeout the process is killed and false is
                    // returned; on a non-zero exit code its error output is logged.
                    if (!process.WaitForExit(30000))
                    {
                        process.Kill();

                        LogHandler.LogInfo("Uninstall: Timed out");

                        return false;
                    }
                    else if (process.ExitCode == 0)
                    {
                        LogHandler.LogInfo("Uninstall: Successful");

                        return true;
                    }
                    else
                    {
                        var error = process.StandardError.ReadToEnd();

                        LogHandler.LogInfo($"Uninstall error: {error}");
                    }

                    return false;
                });

                if (uninstalled)
                {
                    await Task.Delay(1000);

                    Environment.Exit(0);
                }
            }
            else
            {
                LogHandler.LogInfo("Uninstall: Application folder doesn't exists");
            }
        }
        catch (Exception ex)
        {
            LogHandler.LogError(ex);
        }
    }
}
