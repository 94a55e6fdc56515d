/*
 * Lets the user pick a label template, passes the choice to the main view model and returns to the
 * main page, and also switches screens through a picker. The view model comes from the constructor
 * or from the app's service provider, and templates are reloaded every time the page appears.
 * Going to the main page first pops to the root of the bottom stack page's navigation, then pushes
 * a MainPage taken from the service provider.
 */
using JalveDex.Models;
using JalveDex.ViewModels;
using JalveDex.Services;

namespace JalveDex.Views;

public partial class TemplateSelectionPage : ContentPage
{
    private readonly TemplateSelectionViewModel _viewModel;
    
    public TemplateSelectionPage()
    {
        InitializeComponent();
        // Throws if the provider is null or has no registered view model, so the page never runs
        // without a binding context.
        _viewModel = MauiProgram.Services?.GetService<TemplateSelectionViewModel>()
                   ?? throw new InvalidOperationException("TemplateSelectionViewModel not registered");
        BindingContext = _viewModel;
    }
    
    public TemplateSelectionPage(TemplateSelectionViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = _viewModel;
    }
    
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // This is awaited first, so the picker is set to index 2 only after the templates have
        // loaded.
        await _viewModel.LoadTemplatesAsync();
        
        // Set navigation selection to Templates (index 2)
        ScreenNavigationPicker.SelectedIndex = 2;
    }
    
    private async void OnScreenNavigationChanged(object sender, EventArgs e)
    {
        if (ScreenNavigationPicker.SelectedIndex == 0) // Go to Main
        {
            await NavigateToMainPage();
        }
        else if (ScreenNavigationPicker.SelectedIndex == 1) // Go to Options
        {
            await Navigation.PopToRootAsync();
        }
        // Templates (index 2) is already current, so no action needed
    }
    
    private async void OnBackClicked(object sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }
    
    private async void OnTemplateSelected(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is LabelTemplate selectedTemplate)
        {
            // If MainViewModel cannot be resolved, the template is dropped without notice, but
            // navigation still goes ahead.
            MauiProgram.Services?.GetService<MainViewModel>()?.ApplyTemplate(selectedTemplate);
            
            // Navigate to Main tab and show MainPage
            await NavigateToMainPage();
        }
    }
    
    /// <summary>
    /// Navigate to MainPage
    /// </summary>
    private async Task NavigateToMainPage()
    {
        // Uses the navigation of the bottom page in the stack, so both the pop and the push act on
        // the root stack.
        var navigation = Navigation.NavigationStack[0].Navigation;
        await navigation.PopToRootAsync();
        var mainPage = MauiProgram.Services?.GetService<MainPage>();
        if (mainPage != null)
        {
            NavigationPage.SetHasNavigationBar(mainPage, false);
            await navigation.PushAsync(mainPage);
        }
    }
    
    private void SearchBarTextChanged(object sender, TextChangedEventArgs e)
    {
        // Track search bar usage in Zoho Analytics
        var analyticsService = MauiProgram.Services?.GetService<ZohoAnalyticsService>();
        // Each call adds one usage, so repeated text changes are counted separately.
        analyticsService?.IncrementFeatureUsage(FeatureUsageType.SearchBar);
    }
}
