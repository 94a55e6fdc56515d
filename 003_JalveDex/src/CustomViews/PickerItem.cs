using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JalveDex.CustomViews;

/// <summary>
/// Wraps a display text and a typed value, so bindings can show Text while reading Value.
/// </summary>
public class PickerItem<T> : INotifyPropertyChanged
{
    private string _text = string.Empty;

    private T _value;

    /// <summary>
    /// Friendly text representation of the item
    /// </summary>
    public string Text
    {
        get => _text;
        set
        {
            _text = value;
            // PropertyChanged is raised on every assignment, even when the new value equals the
            // old one.
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The actual value behind the picker item (string, int, enum, etc.)
    /// </summary>
    public T Value
    {
        get => _value;
        set
        {
            _value = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name when no name is passed.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
