using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BriveRen.Client.MachineCode;

/// <summary>
/// Machine code from the OS machine id: Windows MachineGuid, /etc/machine-id on Linux,
/// IOPlatformUUID on macOS (the machine name where none can be read), hashed with SHA-256.
/// </summary>
public class DefaultMachineCodeProvider : IMachineCodeProvider
{
    public string GetMachineCode()
    {
        string? id = null;
        if (OperatingSystem.IsWindows())
            id = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
        else if (OperatingSystem.IsMacOS())
            id = Regex.Match(Run("ioreg", "-rd1 -c IOPlatformExpertDevice"), "\"IOPlatformUUID\" = \"([^\"]+)\"").Groups[1].Value;
        else
            id = new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }.Where(File.Exists).Select(File.ReadAllText).FirstOrDefault();

        if (string.IsNullOrWhiteSpace(id))
            id = Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id.Trim())));
    }

    private static string Run(string file, string args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true })!;
        return process.StandardOutput.ReadToEnd();
    }
}
