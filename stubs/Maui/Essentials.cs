// Stand-in for .NET MAUI Essentials (Microsoft.Maui.ApplicationModel, .Storage, .Devices, .Networking).
// Plain host behaviour: MainThread runs the action; Launcher records the URI (StandInHost.LaunchedUris);
// Preferences persist to preferences.json in FileSystem.AppDataDirectory (under $HOME, read on each use);
// FilePicker answers from StandInHost.FilePicks; Connectivity reports the machine's network interfaces.
using System.Globalization;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace Microsoft.Maui.ApplicationModel
{
    /// <summary>There is one thread of control here: every call is already "on the main thread".</summary>
    public static class MainThread
    {
        /// <summary>
        /// The action runs at once on the calling thread, whatever that thread is. MAUI instead
        /// posts it to the UI thread when it is called from another thread.
        /// </summary>
        public static void BeginInvokeOnMainThread(Action action) => action();
        public static Task InvokeOnMainThreadAsync(Action action) { action(); return Task.CompletedTask; }
        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func) => Task.FromResult(func());
        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => funcTask();
        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) => funcTask();
    }

    public interface ILauncher
    {
        Task<bool> OpenAsync(Uri uri);
    }

    public static class Launcher
    {
        public static ILauncher Default { get; } = new HostLauncher();
        public static Task<bool> OpenAsync(string uri) => Default.OpenAsync(new Uri(uri));
        public static Task<bool> OpenAsync(Uri uri) => Default.OpenAsync(uri);

        sealed class HostLauncher : ILauncher
        {
            /// <summary>
            /// Nothing is opened and the result is always true. MAUI opens the URI with the
            /// system's handler.
            /// </summary>
            public Task<bool> OpenAsync(Uri uri) { StandInHost.Launch(uri); return Task.FromResult(true); }
        }
    }

    /// <summary>The app's identity, taken from the assembly of the running Application (else the entry assembly).</summary>
    public static class AppInfo
    {
        static Assembly App => Application.Current?.GetType().Assembly ?? Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly;
        public static string PackageName => App.GetName().Name!;
        public static string Name => App.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? PackageName;
        public static Version Version => App.GetName().Version ?? new Version(1, 0);
        public static string VersionString => Version.ToString(3);
    }
}

namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        static string Ensure(string path) { Directory.CreateDirectory(path); return path; }
        static string Home => Environment.GetEnvironmentVariable("HOME") is { Length: > 0 } h ? h : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        /// <summary>$HOME/.local/share/&lt;app&gt; (created on use).</summary>
        public static string AppDataDirectory => Ensure(Path.Combine(Home, ".local", "share", ApplicationModel.AppInfo.PackageName));
        /// <summary>$HOME/.cache/&lt;app&gt; (created on use).</summary>
        public static string CacheDirectory => Ensure(Path.Combine(Home, ".cache", ApplicationModel.AppInfo.PackageName));
        /// <summary>Opens a file the app ships next to its assembly.</summary>
        public static Task<Stream> OpenAppPackageFileAsync(string filename)
            => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    public interface IPreferences
    {
        bool ContainsKey(string key, string? sharedName = null);
        void Remove(string key, string? sharedName = null);
        void Clear(string? sharedName = null);
        void Set<T>(string key, T value, string? sharedName = null);
        T Get<T>(string key, T defaultValue, string? sharedName = null);
    }

    public static class Preferences
    {
        public static IPreferences Default { get; } = new JsonPreferences();
        public static bool ContainsKey(string key) => Default.ContainsKey(key);
        public static void Remove(string key) => Default.Remove(key);
        public static void Clear() => Default.Clear();
        public static void Set<T>(string key, T value) => Default.Set(key, value);
        public static T Get<T>(string key, T defaultValue) => Default.Get(key, defaultValue);

        /// <summary>Values kept as invariant strings in {AppDataDirectory}/preferences.json (one object per shared name).</summary>
        sealed class JsonPreferences : IPreferences
        {
            static readonly object Gate = new();
            static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "preferences.json");

            static Dictionary<string, Dictionary<string, string>> Load()
                => File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(FilePath)) ?? new() : new();

            static void Update(string? sharedName, Action<Dictionary<string, string>> change)
            {
                lock (Gate)
                {
                    var all = Load();
                    var name = sharedName ?? "";
                    if (!all.TryGetValue(name, out var values)) all[name] = values = new();
                    change(values);
                    File.WriteAllText(FilePath, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
                }
            }

            static bool TryRead(string key, string? sharedName, out string value)
            {
                lock (Gate)
                {
                    value = "";
                    return Load().TryGetValue(sharedName ?? "", out var values) && values.TryGetValue(key, out value!);
                }
            }

            public bool ContainsKey(string key, string? sharedName = null) => TryRead(key, sharedName, out _);
            public void Remove(string key, string? sharedName = null) => Update(sharedName, v => v.Remove(key));
            public void Clear(string? sharedName = null) => Update(sharedName, v => v.Clear());

            /// <summary>
            /// Any T is accepted and stored as an invariant string, with a DateTime stored as its
            /// ToBinary value. MAUI throws NotSupportedException for types that Preferences does
            /// not support.
            /// </summary>
            public void Set<T>(string key, T value, string? sharedName = null) => Update(sharedName, v =>
            {
                if (value == null) v.Remove(key);
                else v[key] = value is DateTime d ? d.ToBinary().ToString(CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture)!;
            });

            public T Get<T>(string key, T defaultValue, string? sharedName = null)
            {
                if (!TryRead(key, sharedName, out var s)) return defaultValue;
                try
                {
                    if (typeof(T) == typeof(DateTime)) return (T)(object)DateTime.FromBinary(long.Parse(s, CultureInfo.InvariantCulture));
                    return (T)Convert.ChangeType(s, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException) { return defaultValue; }
            }
        }
    }

    public class FileResult
    {
        public FileResult(string fullPath) { FullPath = fullPath; FileName = Path.GetFileName(fullPath); }
        public FileResult(string fullPath, string contentType) : this(fullPath) => ContentType = contentType;
        public string FullPath { get; }
        public string FileName { get; set; }
        public string? ContentType { get; set; }
        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class FilePickerFileType
    {
        readonly IDictionary<DevicePlatform, IEnumerable<string>>? _fileTypes;
        protected FilePickerFileType() { }
        public FilePickerFileType(IDictionary<DevicePlatform, IEnumerable<string>> fileTypes) => _fileTypes = fileTypes;
        public static readonly FilePickerFileType Images = new(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            [DeviceInfo.Current.Platform] = new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" },
        });
        public IEnumerable<string> Value => _fileTypes != null && _fileTypes.TryGetValue(DeviceInfo.Current.Platform, out var v) ? v : Array.Empty<string>();
    }

    public class PickOptions
    {
        public string? PickerTitle { get; set; }
        public FilePickerFileType? FileTypes { get; set; }
    }

    public interface IFilePicker
    {
        Task<FileResult?> PickAsync(PickOptions? options = null);
    }

    public static class FilePicker
    {
        public static IFilePicker Default { get; } = new HostFilePicker();
        public static Task<FileResult?> PickAsync(PickOptions? options = null) => Default.PickAsync(options);

        sealed class HostFilePicker : IFilePicker
        {
            public Task<FileResult?> PickAsync(PickOptions? options = null)
                => Task.FromResult(StandInHost.PickFile(options?.PickerTitle) is { } path ? new FileResult(path) : null);
        }
    }
}

namespace Microsoft.Maui.Devices
{
    public readonly record struct DevicePlatform(string Platform)
    {
        public static DevicePlatform Android { get; } = new("Android");
        public static DevicePlatform iOS { get; } = new("iOS");
        public static DevicePlatform macOS { get; } = new("macOS");
        public static DevicePlatform MacCatalyst { get; } = new("MacCatalyst");
        public static DevicePlatform WinUI { get; } = new("WinUI");
        public static DevicePlatform Create(string platform) => new(platform);
        public override string ToString() => Platform;
    }

    public interface IDeviceInfo
    {
        string Model { get; }
        string Manufacturer { get; }
        string Name { get; }
        string VersionString { get; }
        Version Version { get; }
        DevicePlatform Platform { get; }
    }

    /// <summary>The machine the stand-in runs on (a plain .NET platform: Linux, Windows or macOS).</summary>
    public static class DeviceInfo
    {
        public static IDeviceInfo Current { get; } = new HostDeviceInfo();
        public static string Model => Current.Model;
        public static string Manufacturer => Current.Manufacturer;
        public static string Name => Current.Name;
        public static string VersionString => Current.VersionString;
        public static Version Version => Current.Version;
        public static DevicePlatform Platform => Current.Platform;

        sealed class HostDeviceInfo : IDeviceInfo
        {
            /// <summary>
            /// This gives the OS architecture, not a device model as in MAUI.
            /// </summary>
            public string Model => RuntimeInformation.OSArchitecture.ToString();
            /// <summary>
            /// This is a fixed value, unlike MAUI, which reports the device maker.
            /// </summary>
            public string Manufacturer => "Unknown";
            public string Name => Environment.MachineName;
            public string VersionString => Version.ToString();
            public Version Version => Environment.OSVersion.Version;
            /// <summary>
            /// Windows is reported as "Windows", not as DevicePlatform.WinUI as in MAUI. On Windows
            /// it therefore compares unequal to WinUI and to any map keyed by WinUI.
            /// </summary>
            public DevicePlatform Platform => DevicePlatform.Create(OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux");
        }
    }
}

namespace Microsoft.Maui.Networking
{
    public enum NetworkAccess { Unknown = 0, None = 1, Local = 2, ConstrainedInternet = 3, Internet = 4 }

    public interface IConnectivity
    {
        NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        public static IConnectivity Current { get; } = new HostConnectivity();
        public static NetworkAccess NetworkAccess => Current.NetworkAccess;

        /// <summary>Internet when a non-loopback interface is up and has a gateway; Local without a gateway; else None.</summary>
        sealed class HostConnectivity : IConnectivity
        {
            public NetworkAccess NetworkAccess
            {
                get
                {
                    var up = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToList();
                    if (up.Count == 0) return NetworkAccess.None;
                    return up.Any(n => n.GetIPProperties().GatewayAddresses.Count > 0) ? NetworkAccess.Internet : NetworkAccess.Local;
                }
            }
        }
    }
}
