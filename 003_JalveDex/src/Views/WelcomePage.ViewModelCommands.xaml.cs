/*
 * Code-behind for the welcome page that forwards taps and recent-file selections to view model
 * commands. When the binding context is a WelcomeViewModel, label-file validation is queued on the
 * thread pool. On appearing, the page hides its layout and fills the navigation picker from the
 * shared navigation service. It then awaits navigation mode detection and shows the layout again.
 */
using System.Threading;
using JalveDex.Models;
using JalveDex.Services;
using JalveDex.ViewModels;
using Microsoft.Maui.Storage;

namespace JalveDex.Views;

public partial class WelcomePage : ContentPage
{
    public WelcomePage()
    {
        LoadContent();
    }

    public WelcomePage(WelcomeViewModel viewModel) : this()
    {
        BindingContext = viewModel;
        // This check runs again after the binding context is set, because the call made during the
        // parameterless constructor ran before the view model was assigned.
        TaskInitialization();
    }

    private void LoadContent()
    {
        InitializeComponent();
        TaskInitialization();
    }

    private void TaskInitialization()
    {
        if (BindingContext is WelcomeViewModel viewModel)
        {
            // The validation runs on a pool thread, so page construction does not wait for it.
            ThreadPool.QueueUserWorkItem(LabelValidationService.ValidateLabelsFileIfEnabled);
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is WelcomeViewModel viewModel)
        {
            // The layout stays hidden until navigation mode detection finishes, so the page does
            // not appear before the mode is set.
            viewModel.LayoutVisible = false;
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                ScreenNavigationPicker.ItemsSource = ScreenNavigationService.Instance.DisplayModes;
                if (BindingContext is WelcomeViewModel viewModel)
                {
                    await viewModel.DetectAndSetNavigationModeAsync();
                }
                // This uses the view model captured when OnAppearing ran, not the one checked
                // inside the delegate.
                viewModel.LayoutVisible = true;
            });
        }
    }

    private void OnNewLabelTapped(object? sender, TappedEventArgs e)
    {
        if (BindingContext is WelcomeViewModel viewModel)
        {
            viewModel.NewLabelCommand.Execute(null);
        }
    }

    private void OnFromTemplateTapped(object? sender, TappedEventArgs e)
    {
        if (BindingContext is WelcomeViewModel viewModel)
        {
            viewModel.NewLabelFromTemplateCommand.Execute(null);
        }
    }

    private void OnOpenExistingTapped(object? sender, TappedEventArgs e)
    {
        if (BindingContext is WelcomeViewModel viewModel)
        {
            viewModel.OpenExistingCommand.Execute(null);
        }
    }

    private void OnRecentFileSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Only the first selected item is used, and only when it is a RecentFile.
        if (e.CurrentSelection.FirstOrDefault() is RecentFile recentFile &&
            BindingContext is WelcomeViewModel viewModel)
        {
            viewModel.SelectRecentFileCommand.Execute(recentFile);
        }
    }
}
