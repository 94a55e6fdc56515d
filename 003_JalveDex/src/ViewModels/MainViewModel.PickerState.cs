/*
 * Holds selection state for the main view model as observable fields, grouped by role: a text
 * field and an index field for most selections, plus a few selected-item values. The
 * CommunityToolkit.Mvvm source generator turns each field into a public property (for example,
 * selectedPrinterIndex becomes SelectedPrinterIndex) that raises PropertyChanged when set to a
 * different value. This part of the class declares no link between a text field and its index.
 */
using CommunityToolkit.Mvvm.ComponentModel;


namespace JalveDex.ViewModels
{
	public partial class MainViewModel : ObservableObject
	{
		/// <summary>
		/// The generator builds HasLabelSizeChanges from this field. It starts false and notifies
		/// only when its value actually changes.
		/// </summary>
		[ObservableProperty]
		bool hasLabelSizeChanges;

		[ObservableProperty]
		string selectedAddressItemText;

		[ObservableProperty]
		string selectedFontItemText;

		[ObservableProperty]
		string selectedShapeItemText;

		[ObservableProperty]
		string selectedFontSizeItemText;

		[ObservableProperty]
		string selectedAddressFontFamilyItemText;

		[ObservableProperty]
		string selectedAddressFontSizeItemText;

		[ObservableProperty]
		string selectedAddressLineSpacingText;

		[ObservableProperty]
		string counterLabelsPerNumberText;

		[ObservableProperty]
		string counterFormatText;

		[ObservableProperty]
		string dateFormatText;

		[ObservableProperty]
		string unitText;

		[ObservableProperty]
		string selectedPrinterText;

		[ObservableProperty]
		string selectedAvailableLabelSizeText;

		/// <summary>
		/// Index fields start at 0, not -1, so before any assignment they read as 0.
		/// </summary>
		[ObservableProperty]
		int addressSelectedItemIndex;

		[ObservableProperty]
		int shapeSelectedItemIndex;

		[ObservableProperty]
		int fontSelectedItemIndex;

		[ObservableProperty]
		int fontSelectedItemSizeIndex;

		[ObservableProperty]
		int fontSelectedAddressFontFamilyIndex;

		[ObservableProperty]
		int fontSelectedAddressFontSizeIndex;

		[ObservableProperty]
		int fontSelectedAddressLineSpacingIndex;

		[ObservableProperty]
		int counterLabelsPerNumberIndex;

		[ObservableProperty]
		int counterFormatIndex;

		[ObservableProperty]
		int dateFormatIndex;

		[ObservableProperty]
		int unitIndex;

		[ObservableProperty]
		int selectedPrinterIndex;

		[ObservableProperty]
		int selectedAvailableLabelSizeIndex;

		/// <summary>
		/// String fields like this one are null until something assigns them.
		/// </summary>
		[ObservableProperty]
		string selectedAddressItem;

		[ObservableProperty]
		string selectedShapeItem;

		[ObservableProperty]
		string selectedFontItem;

		/// <summary>
		/// Unlike the other selected-item fields, this one is an int and defaults to 0.
		/// </summary>
		[ObservableProperty]
		int selectedFontSizeItem;

		[ObservableProperty]
		string selectedAddressFontFamilyItem;


	}
}
