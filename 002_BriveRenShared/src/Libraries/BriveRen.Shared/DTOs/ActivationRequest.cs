/*
 * Key, machine code and machine name sent to activate a license.
 */
namespace BriveRen.Shared.DTOs;

public class ActivationRequest
{
    public string LicenseKey { get; set; } = string.Empty;
    public string MachineCode { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
}
