/*
 * Contract for label templates: listing all, built-in or user templates, fetching one by id (null
 * when none), saving or deleting with a success flag, and converting between templates and label
 * documents.
 */
using JalveDex.Models;

namespace JalveDex.Services
{
    public interface ITemplateService
    {
        Task<List<LabelTemplate>> GetTemplatesAsync();
        Task<List<LabelTemplate>> GetBuiltInTemplatesAsync();
        Task<List<LabelTemplate>> GetUserTemplatesAsync();
        Task<LabelTemplate?> GetTemplateAsync(string id);
        Task<bool> SaveTemplateAsync(LabelTemplate template);
        Task<bool> DeleteTemplateAsync(string id);
        Task<LabelDocument> CreateLabelFromTemplateAsync(LabelTemplate template);
        Task<LabelTemplate?> CreateTemplateFromLabelAsync(LabelDocument label, string name, string? description = null);
    }
}
