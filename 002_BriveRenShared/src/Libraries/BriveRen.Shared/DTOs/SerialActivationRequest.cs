namespace BriveRen.Shared.DTOs;

/// <summary>
/// Activation by serial number; the product code and customer details may be null.
/// </summary>
public class SerialActivationRequest
{
    public string SerialNumber { get; set; } = string.Empty;
    public string? ProductCode { get; set; }
    public string MachineCode { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public string? CustomerEmail { get; set; }
    public string? CustomerName { get; set; }
}
