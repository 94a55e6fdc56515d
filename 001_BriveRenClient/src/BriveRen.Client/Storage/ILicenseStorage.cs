namespace BriveRen.Client.Storage;

/// <summary>
/// Encrypted local storage for license data.
/// </summary>
public interface ILicenseStorage
{
    /// <summary>Saves license data to encrypted storage.</summary>
    void Save(StoredLicenseData data);

    /// <summary>Loads license data from encrypted storage. Returns null if not found.</summary>
    StoredLicenseData? Load();

    /// <summary>Deletes the stored license data.</summary>
    void Delete();
}
