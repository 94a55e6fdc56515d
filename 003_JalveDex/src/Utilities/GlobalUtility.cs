/*
 * Reads key=value settings from settings.inf in a per-user JalveDex folder under Pictures, and
 * creates that folder and any requested subfolder when asked for a path. Both settings readers
 * find the file through GetRootFolderPath, so calling either one can create the root folder. If
 * the file is missing, they return an empty string or the timer default rather than failing.
 */
using LanreviaLogHandler;

namespace JalveDex.Utilities
{
    public class GlobalUtility
    {
        public static string GetSettingsValue(string key)
        {
            string filePath = Path.Combine(GetRootFolderPath(string.Empty), "settings.inf");

            if (File.Exists(filePath))
            {
                string[] lines = File.ReadAllLines(filePath);
                foreach (string line in lines)
                {
                    // Removing every space lets "key = value" match, but it also strips spaces
                    // inside values. A line such as "a=b=c" splits into three parts and is
                    // skipped, so the first line with one '=' and a case-sensitive key match wins.
                    string setting = line.Replace(" ", "");
                    string[] parts = setting.Split('=');

                    if (parts.Length == 2 && parts[0].Equals(key)) return parts[1];
                }
            }

            return string.Empty;
        }

        public static string GetRootFolderPath(string folderName)
        {
            string rootFolderPath = string.Empty;
            try
            {
                rootFolderPath = "/users/" + Environment.UserName + "/Pictures";
                rootFolderPath = Path.Combine(rootFolderPath, "JalveDex");

                if (!(Directory.Exists(rootFolderPath)))
                {
                    Directory.CreateDirectory(rootFolderPath);
                }

                if (!string.IsNullOrWhiteSpace(folderName))
                {
                    rootFolderPath = Path.Combine(rootFolderPath, folderName);

                    if (!(Directory.Exists(rootFolderPath)))
                    {
                        Directory.CreateDirectory(rootFolderPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the caller still gets the path built so far
                // even if a directory was not created.
                LogHandler.LogError(ex);
            }

            return rootFolderPath;
        }

        public static int? GetAnalyticsTimer(string settingKey)
        {
            int defaultValue = 10080;

            string basePath = GetRootFolderPath(string.Empty);
            string filePath = Path.Combine(basePath, "settings.inf");

            if (!File.Exists(filePath))
            {
                return defaultValue;
            }

            string[] lines = File.ReadAllLines(filePath);

            foreach (string line in lines)
            {
                string setting = line.Replace(" ", "");

                // Unlike GetSettingsValue, this match ignores case: with key "timer", the line
                // "Timer = 30" becomes "Timer=30" and returns 30. If the first matching line has a
                // non-numeric value or extra '=', the default comes back and later lines are never
                // checked.
                if (setting.StartsWith(settingKey + "=", StringComparison.OrdinalIgnoreCase))
                {
                    string[] parts = setting.Split('=');

                    if (parts.Length == 2 && int.TryParse(parts[1], out int value))
                    {
                        return value;
                    }

                    return defaultValue;
                }
            }

            return defaultValue;
        }
    }
}
