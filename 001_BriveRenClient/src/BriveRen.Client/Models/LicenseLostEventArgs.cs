namespace BriveRen.Client.Models;

/// <summary>The server dropped this device's network seat.</summary>
public class LicenseLostEventArgs : EventArgs
{
    public LicenseLostEventArgs(string? message) => Message = message;

    public string? Message { get; }
}
