/*
 * Holds one shared instance whose public delegate fields other components assign and invoke, so
 * they can call into each other without holding direct references.
 */
namespace JalveDex.Core
{
    public sealed class ActionSingleton
    {
        private static readonly ActionSingleton _instance = new();
        public static ActionSingleton Instance => _instance;

        /// <summary>
        /// Only ProcessFileAction starts as a no-op; every other field is null until assigned, and
        /// invoking an unassigned one throws NullReferenceException.
        /// </summary>
        public ActionSingleton() => ProcessFileAction = _ => { };

        public Action<FileResult> ProcessFileAction;
        public Action UpdateSelectedAddressAction;
        public Action UpdatePrintCopiesAction;
        public Action<int, int, bool, bool, bool> MapSelectedAddressesToAddressDataAction;
        public Action<bool> UpdatePickerListAction;
        public Action DeleteLabelObjectAction;
        public Action UnfocusBarcodeManualEditorAction;
        public Action DeselectAllObjectsWhileUndoRedoAction;
        public Action<bool> UpdatePrintCopiesEntryDisabilityAction;
        public Action UpdateSettingsUIAction;
    }
}
