/*
 * Holds the template picker's state: it loads the label templates from the template service,
 * builds a sorted category list, and exposes a view filtered by category and search text.
 * FilterTemplates rebuilds FilteredTemplates whenever SelectedCategory or SearchText changes
 * through the toolkit-generated setters. It also runs once more at the end of loading.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JalveDex.Models;
using JalveDex.Services;
using System.Collections.ObjectModel;

namespace JalveDex.ViewModels
{
    public partial class TemplateSelectionViewModel : ObservableObject
    {
        private readonly ITemplateService _templateService;

        [ObservableProperty]
        private ObservableCollection<LabelTemplate> allTemplates = new();

        [ObservableProperty]
        private ObservableCollection<LabelTemplate> filteredTemplates = new();

        [ObservableProperty]
        private ObservableCollection<string> categories = new();

        [ObservableProperty]
        private string selectedCategory;

        [ObservableProperty]
        private string searchText = "";

        [ObservableProperty]
        private bool isLoading;

        public TemplateSelectionViewModel(ITemplateService templateService)
        {
            _templateService = templateService;
        }

        public async Task LoadTemplatesAsync()
        {
            IsLoading = true;
            var templates = await _templateService.GetTemplatesAsync();
            AllTemplates = new ObservableCollection<LabelTemplate>(templates);
            
            // For example, categories Shipping, Address, Shipping become All, Address, Shipping.
            // "All" is a sentinel that FilterTemplates treats as no category filter.
            var cats = templates.Select(t => t.Category).Distinct().OrderBy(c => c).ToList();
            cats.Insert(0, "All");
            Categories = new ObservableCollection<string>(cats);
            SelectedCategory = "All";
            
            // This call is needed on a reload where SelectedCategory was already "All", because
            // setting an unchanged value does not fire the change hook.
            FilterTemplates();
            IsLoading = false;
        }

        private void FilterTemplates()
        {
            var filtered = AllTemplates.AsEnumerable();

            if (!string.IsNullOrEmpty(SelectedCategory) && SelectedCategory != "All")
            {
                filtered = filtered.Where(t => t.Category == SelectedCategory);
            }

            if (!string.IsNullOrEmpty(SearchText))
            {
                // The search is a case-insensitive substring match on Name or Description, and a
                // null Description counts as no match.
                var search = SearchText.ToLowerInvariant();
                filtered = filtered.Where(t => 
                    t.Name.ToLowerInvariant().Contains(search) || 
                    (t.Description?.ToLowerInvariant().Contains(search) ?? false));
            }

            // A new collection is assigned instead of changing the old one, so bindings see a
            // property change.
            FilteredTemplates = new ObservableCollection<LabelTemplate>(filtered);
        }

        partial void OnSelectedCategoryChanged(string value) => FilterTemplates();
        partial void OnSearchTextChanged(string value) => FilterTemplates();
    }
}
