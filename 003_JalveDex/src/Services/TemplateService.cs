/*
 * Lists, loads, saves and deletes label templates, and turns templates into labels and labels into
 * templates. Built-in templates come from LabelTemplate. User templates are indented camelCase
 * JSON files named "*.template.json" in the folder the file service reports. Each template's
 * FilePath links it to its file: saving uses it to remove the file left by a rename, and deleting
 * uses it to find the file. Lookups re-read the folder on every call, so a file written by a save
 * is seen by the next lookup.
 */
using System.Text.Json;
using JalveDex.Models;

namespace JalveDex.Services;

/// <summary>
/// Service for managing label templates
/// </summary>
public class TemplateService : ITemplateService
{
    /// <summary>
    /// Supplies the templates folder path that saving and loading both use.
    /// </summary>
    private readonly IFileService _fileService;
    private List<LabelTemplate>? _cachedTemplates;
    
    public TemplateService(IFileService fileService)
    {
        _fileService = fileService;
    }
    
    /// <summary>
    /// Built-ins come first, so when a user template shares an id with a built-in, the
    /// FirstOrDefault in GetTemplateAsync returns the built-in.
    /// </summary>
    public async Task<List<LabelTemplate>> GetTemplatesAsync()
    {
        var builtIn = await GetBuiltInTemplatesAsync();
        var userTemplates = await GetUserTemplatesAsync();
        
        return builtIn.Concat(userTemplates).ToList();
    }
    
    public Task<List<LabelTemplate>> GetBuiltInTemplatesAsync()
    {
        return Task.FromResult(LabelTemplate.GetBuiltInTemplates());
    }
    
    /// <summary>
    /// A missing folder is created and yields an empty list. A file that fails to read or parse, or
    /// that deserializes to null, is skipped, so one bad file doesn't fail the whole load.
    /// </summary>
    public async Task<List<LabelTemplate>> GetUserTemplatesAsync()
    {
        var templates = new List<LabelTemplate>();
        var templatesPath = _fileService.GetTemplatesPath();
        
        if (!Directory.Exists(templatesPath))
        {
            Directory.CreateDirectory(templatesPath);
            return templates;
        }
        
        var files = Directory.GetFiles(templatesPath, "*.template.json");
        
        foreach (var file in files)
        {
            try
            {
                var json = await File.ReadAllTextAsync(file);
                var template = JsonSerializer.Deserialize<LabelTemplate>(json, GetJsonOptions());
                if (template != null)
                {
                    // Only loaded user templates get a path here; DeleteTemplateAsync needs it to
                    // find the file to remove.
                    template.FilePath = file;
                    templates.Add(template);
                }
            }
            catch (Exception)
            {
                // Skip invalid template files
            }
        }
        
        return templates;
    }
    
    /// <summary>
    /// Returns null when no template matches the id.
    /// </summary>
    public async Task<LabelTemplate?> GetTemplateAsync(string id)
    {
        var templates = await GetTemplatesAsync();
        return templates.FirstOrDefault(t => t.Id == id);
    }
    
    /// <summary>
    /// Any exception, whether I/O or serialization, is turned into a false result instead of being
    /// thrown.
    /// </summary>
    public async Task<bool> SaveTemplateAsync(LabelTemplate template)
    {
        try
        {
            var templatesPath = _fileService.GetTemplatesPath();
            
            if (!Directory.Exists(templatesPath))
            {
                Directory.CreateDirectory(templatesPath);
            }
            
            // Create filename from template name and id, so templates of the same name keep their own files
            var fileName = SanitizeFileName(template.Name) + "." + template.Id + ".template.json";
            // With Name "Ship/Return" and Id "7", the file becomes "Ship_Return.7.template.json".
            var filePath = Path.Combine(templatesPath, fileName);
            var oldFilePath = template.FilePath;
            
            // The caller's object is updated in place, so after a successful save its FilePath
            // names the file just written.
            template.FilePath = filePath;
            template.ModifiedAt = DateTime.Now;
            
            var json = JsonSerializer.Serialize(template, GetJsonOptions());
            // The new file is written before the old one is deleted. If the write throws, the
            // catch returns false and the old file stays in place.
            await File.WriteAllTextAsync(filePath, json);
            
            // A renamed template leaves no file under its old name
            if (!string.IsNullOrEmpty(oldFilePath) && oldFilePath != filePath && File.Exists(oldFilePath))
                File.Delete(oldFilePath);
            
            _cachedTemplates = null;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
    
    /// <summary>
    /// Returns false for unknown ids, for built-ins, and for templates without a path or whose file
    /// no longer exists.
    /// </summary>
    public async Task<bool> DeleteTemplateAsync(string id)
    {
        try
        {
            var template = await GetTemplateAsync(id);
            
            if (template == null || template.IsBuiltIn)
                return false;
            
            if (!string.IsNullOrEmpty(template.FilePath) && File.Exists(template.FilePath))
            {
                File.Delete(template.FilePath);
                _cachedTemplates = null;
                return true;
            }
            
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }
    
    /// <summary>
    /// If stored LabelData fails to deserialize, the label keeps only its name and size, because
    /// default objects are added only when there is no LabelData at all.
    /// </summary>
    public async Task<LabelDocument> CreateLabelFromTemplateAsync(LabelTemplate template)
    {
        // Create a new label based on template
        var label = new LabelDocument
        {
            Name = "New " + template.Name,
            Size = template.Size
        };
        
        // If template has saved label data, deserialize and clone it
        if (!string.IsNullOrEmpty(template.LabelData))
        {
            try
            {
                var templateLabel = JsonSerializer.Deserialize<LabelDocument>(template.LabelData, GetJsonOptions());
                if (templateLabel != null)
                {
                    // The stored label carries the name of the label the template was made from,
                    // so the name is reset after cloning.
                    label = templateLabel.Clone();
                    label.Name = "New " + template.Name;
                }
            }
            catch (Exception)
            {
                // Fall back to default
            }
        }
        else
        {
            // Create default label based on template category
            CreateDefaultObjectsForTemplate(label, template);
        }
        
        // No real asynchronous work happens here; the await only keeps the method's async form.
        await Task.CompletedTask;
        return label;
    }
    
    /// <summary>
    /// The label is serialized with the same options CreateLabelFromTemplateAsync uses to read
    /// LabelData back. The result is null when the save fails.
    /// </summary>
    public async Task<LabelTemplate?> CreateTemplateFromLabelAsync(LabelDocument label, string name, string? description = null)
    {
        var template = new LabelTemplate
        {
            Name = name,
            Description = description,
            Category = "Custom",
            Size = label.Size,
            LabelData = JsonSerializer.Serialize(label, GetJsonOptions()),
            IsBuiltIn = false
        };
        
        // Null when the template could not be saved
        return await SaveTemplateAsync(template) ? template : null;
    }
    
    /// <summary>
    /// Objects sit at a 20-pixel inset from the label edges, with widths derived from the label
    /// size. For a 400×300 label, widths are 360. A Shipping label gets an address 180 high and a
    /// barcode at Y 195. Unknown categories get a single text object.
    /// </summary>
    private void CreateDefaultObjectsForTemplate(LabelDocument label, LabelTemplate template)
    {
        // Create appropriate default objects based on template type
        switch (template.Category)
        {
            case "Address":
                label.AddObject(new AddressLabelObject
                {
                    X = 20, Y = 20,
                    Width = label.Size.WidthPixels - 40,
                    Height = label.Size.HeightPixels - 40
                });
                break;
                
            case "Shipping":
                label.AddObject(new AddressLabelObject
                {
                    X = 20, Y = 20,
                    Width = label.Size.WidthPixels - 40,
                    Height = label.Size.HeightPixels * 0.6
                });
                label.AddObject(new BarcodeLabelObject
                {
                    X = 20, Y = label.Size.HeightPixels * 0.65,
                    Width = label.Size.WidthPixels - 40
                });
                break;
                
            case "Barcode":
                label.AddObject(new TextLabelObject
                {
                    X = 20, Y = 10,
                    Width = label.Size.WidthPixels - 40,
                    Content = "Product Name"
                });
                label.AddObject(new BarcodeLabelObject
                {
                    X = 20, Y = 50,
                    Width = label.Size.WidthPixels - 40
                });
                break;
                
            case "Name Badge":
                label.AddObject(new TextLabelObject
                {
                    X = 20, Y = 60,
                    Width = label.Size.WidthPixels - 40,
                    Content = "Your Name",
                    FontSize = 28,
                    IsBold = true,
                    TextAlignment = TextAlignmentOption.Center
                });
                label.AddObject(new TextLabelObject
                {
                    X = 20, Y = 110,
                    Width = label.Size.WidthPixels - 40,
                    Content = "Job Title",
                    FontSize = 18,
                    TextAlignment = TextAlignmentOption.Center
                });
                break;
                
            default:
                label.AddObject(new TextLabelObject
                {
                    X = 20, Y = 20,
                    Width = label.Size.WidthPixels - 40,
                    Content = "New Text"
                });
                break;
        }
    }
    
    private string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // RemoveEmptyEntries collapses runs of invalid characters into one underscore, so "a//b"
        // becomes "a_b". The set of invalid characters depends on the platform.
        return string.Join("_", name.Split(invalid, StringSplitOptions.RemoveEmptyEntries));
    }
    
    private JsonSerializerOptions GetJsonOptions()
    {
        // A new options object is built on each call. Reading and writing share the same naming
        // policy and ColorJsonConverter, so saved files load back with the same property names.
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        options.Converters.Add(new ColorJsonConverter());
        return options;
    }
}
