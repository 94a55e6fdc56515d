namespace BriveRen.Shared.DTOs;

/// <summary>
/// Declares no members, so it serializes as an empty object.
/// </summary>
public class StripePriceInfo
{
}
