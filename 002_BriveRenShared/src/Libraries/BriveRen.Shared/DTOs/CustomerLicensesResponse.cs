/*
 * Carries only a success flag and a message.
 */
namespace BriveRen.Shared.DTOs;

public class CustomerLicensesResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}
