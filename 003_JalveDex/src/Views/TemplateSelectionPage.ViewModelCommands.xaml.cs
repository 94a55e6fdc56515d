/*
 * Code-behind for the template selection page. It forwards UI events to its view model: back,
 * template picks and search text become view model commands or properties. While the page is
 * visible, it listens for the view model's screen-navigation change event. When that event fires,
 * it resyncs the navigation picker with the shared navigation service's current value on the main
 * thread.
 */
using JalveDex.Models;
using JalveDex.Services;
using JalveDex.ViewModels;
using Microsoft.Maui.Storage;

namespace JalveDex.Views;

public partial class TemplateSelectionPage : ContentPage
{
    public TemplateSelectionPage()
    {
        InitializeComponent();
    }

    public TemplateSelectionPage(TemplateSelectionViewModel viewModel) : this()
    {
        BindingContext = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is TemplateSelectionViewModel viewModel)
        {
            // Subscribing here and unsubscribing in OnDisappearing means the page only listens
            // while it is shown, and it never adds the handler twice.
            viewModel.ScreenNavigationChanged += OnScreenNavigationChanged;
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        if (BindingContext is TemplateSelectionViewModel viewModel)
        {
            viewModel.ScreenNavigationChanged -= OnScreenNavigationChanged;
        }
    }

    private void OnScreenNavigationChanged(object? sender, EventArgs e) =>
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Clearing the selection first means assigning Current re-applies it even when Current
            // equals the item already selected.
            ScreenNavigationPicker.SelectedItem = null;
            ScreenNavigationPicker.SelectedItem = ScreenNavigationService.Instance.Current;
        });

    private void OnBackClicked(object? sender, EventArgs e)
    {
        if (BindingContext is TemplateSelectionViewModel viewModel)
        {
            viewModel.GoBackCommand.Execute(null);
        }
    }

    private void OnTemplateSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Only the first selected item is used, and only when it is a LabelTemplate and the
        // binding context is the expected view model.
        if (e.CurrentSelection.FirstOrDefault() is LabelTemplate template &&
            BindingContext is TemplateSelectionViewModel viewModel)
        {
            viewModel.SelectTemplateCommand.Execute(template);
        }
    }

    private void SearchBarTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (BindingContext is TemplateSelectionViewModel viewModel)
        {
            // A null new text is stored as an empty string, so the view model never receives null
            // as search text.
            viewModel.SearchText = e.NewTextValue ?? string.Empty;
        }
    }
}
