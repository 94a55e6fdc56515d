/*
 * Editing contract around one current label: creating, opening, saving and exporting labels, plus
 * adding, removing and duplicating objects. LabelChanged and ObjectSelected tell listeners about
 * changes. SaveUndoState records states that Undo and Redo move between, and CanUndo and CanRedo
 * report whether a move is possible.
 */
using JalveDex.Models;

namespace JalveDex.Services
{
    public interface ILabelService
    {
        LabelDocument? CurrentLabel { get; }
        bool CanUndo { get; }
        bool CanRedo { get; }
        event EventHandler<LabelDocument?>? LabelChanged;
        event EventHandler<LabelObject?>? ObjectSelected;
        LabelDocument CreateNewLabel(LabelSize? size = null);
        void SetCurrentLabel(LabelDocument label);
        Task<LabelDocument?> OpenLabelAsync(string filePath);
        Task<bool> SaveLabelAsync(LabelDocument label, string? filePath = null);
        Task<bool> ExportLabelAsync(LabelDocument label, string filePath, string format);
        void AddObject(LabelObject obj);
        void RemoveObject(LabelObject obj);
        void DuplicateObject(LabelObject obj);
        void Undo();
        void Redo();
        void SaveUndoState();
    }
}
