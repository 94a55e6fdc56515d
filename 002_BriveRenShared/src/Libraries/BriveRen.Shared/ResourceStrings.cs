namespace BriveRen.Shared;

public static class ResourceStrings
{
    /// <summary>
    /// Maps two fixed ids to texts, and any other id throws ArgumentOutOfRangeException.
    /// </summary>
    public static string LookupString(int id) => id switch
    {
        11913 => "stripe",
        12072 => "No local license found.",
        _ => throw new ArgumentOutOfRangeException(nameof(id))
    };
}
