/*
 * Keeps the injected view model as the binding context and records the navigation template id,
 * starting a load for every non-empty value.
 */
using JalveDex.ViewModels;

namespace JalveDex.Views;

[QueryProperty(nameof(TemplateId), "templateId")]
public partial class LabelDesignerPage : ContentPage
{
    private readonly LabelDesignerViewModel _viewModel;
    private string? _templateId;

    public string? TemplateId
    {
        get => _templateId;
        set
        {
            // The id is stored even when empty, but only a non-empty id triggers a load.
            _templateId = value;
            if (!string.IsNullOrEmpty(value))
            {
                LoadTemplate(value);
            }
        }
    }

    public LabelDesignerPage(LabelDesignerViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = _viewModel;
    }

    private async void LoadTemplate(string templateId)
    {
        await Task.CompletedTask;
    }
}
