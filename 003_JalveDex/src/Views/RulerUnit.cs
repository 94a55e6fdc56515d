namespace JalveDex.Views;

/// <summary>
/// Unit of the side rulers
/// </summary>
public enum RulerUnit
{
    /// <summary>
    /// Inches is the first member, so default(RulerUnit) is Inches.
    /// </summary>
    Inches,
    Centimeters
}
