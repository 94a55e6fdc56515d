/*
 * Loads the welcome screen's recent-files list from the file service. It replaces the bound
 * collection and sets HasRecentFiles, so the view can tell when the list is empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JalveDex.Models;
using JalveDex.Services;
using System.Collections.ObjectModel;

namespace JalveDex.ViewModels
{
    public partial class WelcomeViewModel : ObservableObject
    {
        private readonly IFileService _fileService;
        private readonly ITemplateService _templateService;

        [ObservableProperty]
        private ObservableCollection<RecentFile> recentFiles = new();

        [ObservableProperty]
        private bool hasRecentFiles;

        public WelcomeViewModel(IFileService fileService, ITemplateService templateService)
        {
            _fileService = fileService;
            _templateService = templateService;
        }

        public async Task LoadRecentFilesAsync()
        {
            var files = await _fileService.GetRecentFilesAsync();
            RecentFiles = new ObservableCollection<RecentFile>(files);
            // The flag is computed from the fetched list and set on every load, so it stays in
            // step with RecentFiles.
            HasRecentFiles = files.Count > 0;
        }
    }
}
