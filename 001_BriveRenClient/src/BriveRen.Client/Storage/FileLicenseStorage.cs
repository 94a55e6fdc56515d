using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BriveRen.Client.Storage;

/// <summary>
/// Keeps the license in an AES-encrypted file whose key is derived from this machine's code,
/// so the file cannot be read on another machine.
/// </summary>
public class FileLicenseStorage : ILicenseStorage
{
    private readonly string _path;
    private readonly byte[] _key;

    public FileLicenseStorage(string directory, string machineCode)
    {
        _path = Path.Combine(directory, "license.dat");
        _key = SHA256.HashData(Encoding.UTF8.GetBytes(machineCode + "|storage"));
    }

    public void Save(StoredLicenseData data)
    {
        using var aes = Aes.Create();
        aes.Key = _key;
        var iv = RandomNumberGenerator.GetBytes(16);
        var cipher = aes.EncryptCbc(JsonSerializer.SerializeToUtf8Bytes(data), iv);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllBytes(_path, [.. iv, .. cipher]);
    }

    public StoredLicenseData? Load()
    {
        if (!File.Exists(_path))
            return null;

        try
        {
            var bytes = File.ReadAllBytes(_path);
            using var aes = Aes.Create();
            aes.Key = _key;
            return JsonSerializer.Deserialize<StoredLicenseData>(aes.DecryptCbc(bytes[16..], bytes[..16]));
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null; // unreadable or from another machine
        }
    }

    public void Delete() => File.Delete(_path);
}
