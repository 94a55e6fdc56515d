/*
 * Activation request that names a product code instead of a license key.
 */
namespace BriveRen.Shared.DTOs;

public class AutoActivateRequest
{
    public string ProductCode { get; set; } = string.Empty;
    public string MachineCode { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
}
