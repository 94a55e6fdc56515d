/*
 * Shows a popup with a title, a prompt and a text entry prefilled with an initial value. OK closes
 * it and hands the entered text to the callback, and Cancel only closes it.
 */
using CommunityToolkit.Maui.Views;

namespace JalveDex.Views.Popups;

public partial class AddLabelPopup : Popup
{
    private readonly Action<string> _onConfirmed;

    public AddLabelPopup(string title, string prompt, string placeholder, string initialValue, Action<string> onConfirmed)
    {
        InitializeComponent();
        TitleLabel.Text = title;
        PromptLabel.Text = prompt;
        NameEntry.Placeholder = placeholder;
        NameEntry.Text = initialValue;
        _onConfirmed = onConfirmed;
    }

    private void OnOkClicked(object? sender, EventArgs e)
    {
        CloseAsync();
        // CloseAsync is not awaited, so the callback can run while the popup is still closing. A
        // null entry text reaches the callback as an empty string.
        _onConfirmed?.Invoke(NameEntry.Text ?? string.Empty);
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        CloseAsync();
    }
}
