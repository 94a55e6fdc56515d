namespace BriveRen.Client.MachineCode;

/// <summary>
/// Generates a stable hardware fingerprint for the current machine.
/// </summary>
public interface IMachineCodeProvider
{
    /// <summary>Returns the machine code.</summary>
    string GetMachineCode();
}
