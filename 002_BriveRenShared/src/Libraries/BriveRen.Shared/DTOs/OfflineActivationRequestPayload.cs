/*
 * The key and machine pair sent out to request an unlock code.
 */
namespace BriveRen.Shared.DTOs;

public class OfflineActivationRequestPayload
{
    public string LicenseKey { get; set; } = string.Empty;
    public string MachineCode { get; set; } = string.Empty;
}
