/*
 * Editable list of label sizes: custom sizes can be added, changed, copied, renamed or deleted,
 * and a built-in size can be reset by its id.
 */
using System.Collections.ObjectModel;
using JalveDex.Models;

namespace JalveDex.Services
{
    public interface ILabelSizeService
    {
        ObservableCollection<LabelSize> GetAllLabelSizes();
        void AddCustomSize(LabelSize size);
        void UpdateSize(LabelSize size);
        void DeleteSize(LabelSize size);
        LabelSize CopySize(LabelSize size);
        void RenameSize(LabelSize size, string newName);
        void ResetBuiltInSize(string id);
    }
}
