namespace JalveDex.Models;

/// <summary>
/// Picker entry: the text shown and the value behind it
/// </summary>
public class PickerOption<TKey, TValue>
{
    public TKey Key { get; set; } = default!;
    public TValue Value { get; set; } = default!;

    public override string ToString() => Key?.ToString() ?? string.Empty;
}
