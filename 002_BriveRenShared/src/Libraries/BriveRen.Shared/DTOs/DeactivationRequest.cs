/*
 * Key and machine code, without the session token a release sends.
 */
namespace BriveRen.Shared.DTOs;

public class DeactivationRequest
{
    public string LicenseKey { get; set; } = string.Empty;
    public string MachineCode { get; set; } = string.Empty;
}
