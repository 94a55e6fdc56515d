namespace BriveRen.Shared.Enums;

/// <summary>
/// Subscription is 0, the default for any unset LicenseType.
/// </summary>
public enum LicenseType
{
    Subscription,
    SafeWin
}
