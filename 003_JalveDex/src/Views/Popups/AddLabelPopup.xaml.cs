/*
 * Popup that asks for a short text value and passes the entered text to the supplied callback only
 * when OK is pressed; Cancel closes without calling it.
 */
using CommunityToolkit.Maui.Views;

namespace JalveDex.Views.Popups;

public partial class AddLabelPopup : Popup
{
    private Action<string> OnConfirmed { get; }

    public AddLabelPopup(string title, string prompt, string placeholder, string initialValue, Action<string> onConfirmed)
    {
        InitializeComponent();

        TitleLabel.Text = title;
        PromptLabel.Text = prompt;
        NameEntry.Placeholder = placeholder;
        NameEntry.Text = initialValue;
        // Typing stops at 50 characters.
        NameEntry.MaxLength = 50;
        OnConfirmed = onConfirmed;
    }

    private void OnOkClicked(object? sender, EventArgs e)
    {
        // The text goes to the callback unchecked, so it may be empty.
        OnConfirmed?.Invoke(NameEntry.Text);
        // Not awaited, so the callback runs before the popup starts closing.
        CloseAsync();
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        CloseAsync();
    }
}
