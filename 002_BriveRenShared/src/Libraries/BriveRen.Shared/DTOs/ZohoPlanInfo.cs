/*
 * Describes one plan: code, name, price and currency, and billing interval with a unit count that
 * defaults to 1.
 */
namespace BriveRen.Shared.DTOs;

public class ZohoPlanInfo
{
    public string PlanCode { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public string Currency { get; set; } = "";
    public string Interval { get; set; } = "";
    public int IntervalUnit { get; set; } = 1;
}
