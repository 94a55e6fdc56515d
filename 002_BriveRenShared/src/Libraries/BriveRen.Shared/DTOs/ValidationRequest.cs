/*
 * Input to license validation: a license key paired with a machine code, both starting empty.
 */
namespace BriveRen.Shared.DTOs;

public class ValidationRequest
{
    public string LicenseKey { get; set; } = string.Empty;
    public string MachineCode { get; set; } = string.Empty;
}
