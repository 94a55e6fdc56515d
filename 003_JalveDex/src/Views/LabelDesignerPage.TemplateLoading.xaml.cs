/*
 * Loads a label template chosen by a Shell navigation query into the designer's view model. The
 * template service comes from the app's service container, and the view model update is sent to
 * the main thread. The canvas size is view model dimensions times Scale, recomputed when width or
 * height changes.
 */
using JalveDex.Helpers;
using JalveDex.Models;
using JalveDex.ViewModels;

namespace JalveDex.Views;

[QueryProperty(nameof(TemplateId), "templateId")]
public partial class LabelDesignerPage : ContentPage
{
    public string TemplateId { set => LoadTemplate(value); }

    public LabelDesignerPage(LabelDesignerViewModel viewModel)
    {

        InitializeComponent();
        BindingContext = viewModel;

        // For example, CanvasWidth 100 at Scale 2 gives a 200 WidthRequest.
        LabelCanvas.WidthRequest = viewModel.CanvasWidth * viewModel.Scale;
        LabelCanvas.HeightRequest = viewModel.CanvasHeight * viewModel.Scale;

        // Only width and height changes resize the canvas, and a change to Scale alone does not.
        viewModel.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(LabelDesignerViewModel.CanvasWidth))
                LabelCanvas.WidthRequest = viewModel.CanvasWidth * viewModel.Scale;
            if (e.PropertyName == nameof(LabelDesignerViewModel.CanvasHeight))
                LabelCanvas.HeightRequest = viewModel.CanvasHeight * viewModel.Scale;
        };
    }

    private async void LoadTemplate(string templateId)
    {
        // An empty id or a page without this view model loads nothing.
        if (string.IsNullOrEmpty(templateId) || BindingContext is not LabelDesignerViewModel vm) return;

        var templateSvc = MauiProgram.Services.GetRequiredService<TemplateService>();
        var template = await templateSvc.LoadTemplateAsync(templateId);
        if (template is null) return;

        // The view model update runs on the UI thread whichever thread the await resumed on.
        MainThread.BeginInvokeOnMainThread(() => vm.LoadTemplate(template));
    }
}
