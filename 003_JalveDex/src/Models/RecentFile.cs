/*
 * A recent-file entry; DisplayDate shows LastOpened in the current culture's short date and time
 * ("g").
 */
namespace JalveDex.Models;

public class RecentFile
{
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public DateTime LastOpened { get; set; }
    public LabelSize? LabelSize { get; set; }

    public string DisplayDate => LastOpened.ToString("g");
}
