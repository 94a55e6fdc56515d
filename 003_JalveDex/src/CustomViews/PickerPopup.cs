/*
 * Implements the picker with MAUI views alone. A grid with the current item's text and a down
 * arrow, and a hidden container with a close arrow, an optional select-all header and a scrollable
 * list, share one grid cell, and only one of them is visible at a time. Each open rebuilds the
 * rows from ItemsSource: single-select rows are buttons that set SelectedItem and SelectedIndex
 * and then close, while multi-select rows are checkbox rows that edit SelectedIndexes and invoke
 * the ActionSingleton callbacks. KeyOf turns items into text. In multi-select mode, the closed
 * label is recomputed as a summary of the checked items whenever the popup closes.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Maui.Controls.Shapes;
using JalveDex.Core;

namespace JalveDex.CustomViews;

public class PickerPopup : Border
{
    /// <summary>
    /// A new source recomputes the label from the current SelectedItem.
    /// </summary>
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(PickerPopup), propertyChanged: (obj, o, n) => ((PickerPopup)obj).UpdateLabelFromItem(((PickerPopup)obj).SelectedItem));
    /// <summary>
    /// Values flow one way only, from LabelText to the label; the direct writes to
    /// mSelectedLabel.Text below leave LabelText unchanged.
    /// </summary>
    public static readonly BindableProperty LabelTextProperty = BindableProperty.Create(nameof(LabelText), typeof(string), typeof(PickerPopup), "", propertyChanged: (obj, o, n) => ((PickerPopup)obj).mSelectedLabel.Text = (string)n);
    public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(PickerPopup), defaultBindingMode: BindingMode.TwoWay, propertyChanged: OnSelectedItemChanged);
    public static readonly BindableProperty ItemTappedCommandProperty = BindableProperty.Create(nameof(ItemTappedCommand), typeof(ICommand), typeof(PickerPopup));
    /// <summary>
    /// In single-select mode, the label shows the item at the new index. For -1 or an index out of
    /// range, ElementAtOrDefault yields null and the label is left as it is.
    /// </summary>
    public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(PickerPopup), -1, BindingMode.TwoWay, propertyChanged: (obj, o, n) =>
    {
        var popup = (PickerPopup)obj;
        var option = popup.ItemsSource?.Cast<object>().ElementAtOrDefault((int)n);
        if (option != null && !popup.IsMultiSelect)
        {
            popup.mSelectedLabel.Text = KeyOf(option);
        }
    });
    public static readonly BindableProperty IsCenterProperty = BindableProperty.Create(nameof(IsCenter), typeof(bool), typeof(PickerPopup), false);
    public static readonly BindableProperty IsTopProperty = BindableProperty.Create(nameof(IsTop), typeof(bool), typeof(PickerPopup), false);
    /// <summary>
    /// In multi-select mode, UpdateLabelFromItem sets its own size of 15 or 13. Rows take this
    /// value only when they are built.
    /// </summary>
    public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(PickerPopup), 15.0, propertyChanged: (obj, o, n) => ((PickerPopup)obj).mSelectedLabel.FontSize = (double)n);
    public static readonly BindableProperty IsMultiSelectProperty = BindableProperty.Create(nameof(IsMultiSelect), typeof(bool), typeof(PickerPopup), false);
    /// <summary>
    /// The defaultValueCreator gives each instance its own collection.
    /// </summary>
    public static readonly BindableProperty SelectedIndexesProperty = BindableProperty.Create(nameof(SelectedIndexes), typeof(ObservableCollection<int>), typeof(PickerPopup), defaultBindingMode: BindingMode.TwoWay, defaultValueCreator: _ => new ObservableCollection<int>());
    public static readonly BindableProperty LabelObjectTypeProperty = BindableProperty.Create(nameof(LabelObjectType), typeof(JalveDex.Models.LabelObjectType?), typeof(PickerPopup), null);
    /// <summary>
    /// The default is null, so the list background stays unset until a color is assigned.
    /// </summary>
    public static readonly BindableProperty ContentBackgroundColorProperty = BindableProperty.Create(nameof(ContentBackgroundColor), typeof(Color), typeof(PickerPopup), null, propertyChanged: OnContentBackgroundColorChanged);

    private Entry? entryPicker;
    private readonly Label mSelectedLabel = new Label { FontSize = 15, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation };
    private readonly Grid mPickerLabel;
    private readonly VerticalStackLayout mPickerContainer;
    private readonly Border PopupContentBorder;
    private readonly VerticalStackLayout ItemsContainer;
    private readonly HorizontalStackLayout mSelectAllHeader;
    private readonly CheckBox mSelectAllCheckBox;
    private bool mIsSyncingSelectAll;
    private int OldSelectedIndex = -1;

    /// <summary>
    /// Write-only; the value is stored and not read back by anything shown here.
    /// </summary>
    public Entry EntryRef { set => entryPicker = value; }

    public JalveDex.Models.LabelObjectType? LabelObjectType
    {
        get => (JalveDex.Models.LabelObjectType?)GetValue(LabelObjectTypeProperty);
        set => SetValue(LabelObjectTypeProperty, value);
    }

    /// <summary>
    /// Write-only; it goes straight to the list border's WidthRequest.
    /// </summary>
    public double PopupWidth { set => PopupContentBorder.WidthRequest = value; }

    public bool IsMultiSelect
    {
        get => (bool)GetValue(IsMultiSelectProperty);
        set => SetValue(IsMultiSelectProperty, value);
    }

    public ObservableCollection<int> SelectedIndexes
    {
        get => (ObservableCollection<int>)GetValue(SelectedIndexesProperty);
        set => SetValue(SelectedIndexesProperty, value);
    }

    public int SelectedIndex
    {
        get => (int)GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    public IEnumerable ItemsSource
    {
        get => (IEnumerable)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public string LabelText
    {
        get => (string)GetValue(LabelTextProperty);
        set => SetValue(LabelTextProperty, value);
    }

    public object SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public ICommand ItemTappedCommand
    {
        get => (ICommand)GetValue(ItemTappedCommandProperty);
        set => SetValue(ItemTappedCommandProperty, value);
    }

    public bool IsTop
    {
        get => (bool)GetValue(IsTopProperty);
        set => SetValue(IsTopProperty, value);
    }

    public bool IsCenter
    {
        get => (bool)GetValue(IsCenterProperty);
        set => SetValue(IsCenterProperty, value);
    }

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    /// <summary>
    /// Multi-select labels are left alone here and are recomputed in ClosePopup.
    /// </summary>
    private static void OnSelectedItemChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var popup = (PickerPopup)bindable;

        if(!popup.IsMultiSelect)
        {
            popup.UpdateLabelFromItem(newValue);
        }
    }

    public Color ContentBackgroundColor
    {
        get => (Color)GetValue(ContentBackgroundColorProperty);
        set => SetValue(ContentBackgroundColorProperty, value);
    }

    private static void OnContentBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var popup = (PickerPopup)bindable;
        if (newValue is Color color && popup.PopupContentBorder != null)
        {
            popup.PopupContentBorder.BackgroundColor = color;
        }
    }

    /// <summary>
    /// The outer border frames both states.
    /// </summary>
    public PickerPopup()
    {
        StrokeThickness = 1;
        Stroke = Colors.LightGray;
        StrokeShape = new RoundRectangle { CornerRadius = 4 };
        Padding = new Thickness(8, 4);

        var arrow = new Label { Text = "▾", VerticalOptions = LayoutOptions.Center };
        mPickerLabel = new Grid
        {
            ColumnSpacing = 6,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        mPickerLabel.Add(mSelectedLabel, 0, 0);
        mPickerLabel.Add(arrow, 1, 0);
        var pickerTap = new TapGestureRecognizer();
        pickerTap.Tapped += PickerClicked;
        mPickerLabel.GestureRecognizers.Add(pickerTap);

        // The handler is attached before any row exists. The header stays hidden until
        // PickerClicked shows it for multi-select.
        mSelectAllCheckBox = new CheckBox();
        mSelectAllCheckBox.CheckedChanged += OnSelectAllCheckedChanged;
        mSelectAllHeader = new HorizontalStackLayout
        {
            Spacing = 6,
            IsVisible = false,
            Children = { mSelectAllCheckBox, new Label { Text = "Select all", VerticalOptions = LayoutOptions.Center } }
        };

        ItemsContainer = new VerticalStackLayout { Spacing = 2 };
        // The ScrollView caps the visible list at a height of 300.
        PopupContentBorder = new Border
        {
            StrokeThickness = 0,
            Content = new ScrollView { MaximumHeightRequest = 300, Content = ItemsContainer }
        };

        var closeArrow = new Label { Text = "▴", HorizontalOptions = LayoutOptions.End };
        var closeTap = new TapGestureRecognizer();
        closeTap.Tapped += OnPickerHeaderTapped;
        closeArrow.GestureRecognizers.Add(closeTap);

        mPickerContainer = new VerticalStackLayout
        {
            Spacing = 4,
            IsVisible = false,
            Children = { closeArrow, mSelectAllHeader, PopupContentBorder }
        };

        // Both children sit in the same grid cell; PickerClicked and ClosePopup switch which one
        // is visible.
        Content = new Grid { Children = { mPickerLabel, mPickerContainer } };

        try
        {
            this.Loaded += PickerPopup_Loaded;
        }
        catch
        {
            // Ignore
        }
    }

    // Text of an item: its Key (PickerOption), else the item itself (plain strings, numbers), as the Mac version shows them
    static string KeyOf(object item) => item.GetType().GetProperty("Key") is { } key ? key.GetValue(item)?.ToString() ?? "" : item.ToString() ?? "";

    /// <summary>
    /// In multi-select mode, the label lists up to two checked keys, for example {0,2} over A, B, C
    /// gives "A, C", while {0,1,2} gives "3 items". Indexes out of range are left out of the list
    /// but still counted. The font is 15 for up to 4 checked and 13 from 5. In single-select mode
    /// it finds the first item equal to item and sets SelectedIndex and the text.
    /// </summary>
    void UpdateLabelFromItem(object item)
    {
        var items = ItemsSource?.Cast<object>().ToList();
        if (items != null)
        {
            if (IsMultiSelect)
            {
                var selected = SelectedIndexes ?? new ObservableCollection<int>();
                mSelectedLabel.Text = selected.Count switch
                {
                    <= 2 => string.Join(", ", selected.Where(i => i >= 0 && i < items.Count).Select(i => KeyOf(items[i]))),
                    _ => $"{selected.Count} items",
                };

                mSelectedLabel.FontSize = selected.Count switch
                 {
                    <= 4 => 15,
                    >= 5 => 13
                 } ;
            }
            else if (item != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    object value = items[i];
                    if (Equals(value, item))
                    {
                        SelectedIndex = i;
                        mSelectedLabel.Text = KeyOf(items[i]);
                        break;
                    }
                }
            }
        }
        // A multi-select picker with nothing checked shows no item
        if(!IsMultiSelect && string.IsNullOrEmpty(mSelectedLabel.Text) && items != null && items.Count > 0)
        {
            // Shows the first item and sets index 0 so an empty label never remains while items
            // exist; SelectedItem itself is not changed.
            mSelectedLabel.Text = KeyOf(items[0]);
            SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Rows exist only after PickerClicked has built them, so on the first load this syncs nothing.
    /// </summary>
    private void PickerPopup_Loaded(object? sender, EventArgs e)
    {
        SyncCheckboxStatesWithSelectedIndexes();
    }

    /// <summary>
    /// Uses &gt;=, so 3 items with {0,1,2} check the header. The flag makes
    /// OnSelectAllCheckedChanged ignore this write.
    /// </summary>
    private void UpdateSelectAllCheckboxState()
    {
        if (!IsMultiSelect)
            return;

        var count = ItemsSource?.Cast<object>().Count() ?? 0;
        mIsSyncingSelectAll = true;
        mSelectAllCheckBox.IsChecked = count > 0 && SelectedIndexes != null && SelectedIndexes.Count >= count;
        mIsSyncingSelectAll = false;
    }

    /// <summary>
    /// Rows are rebuilt on every open, so they always reflect the current ItemsSource,
    /// SelectedIndexes and SelectedIndex.
    /// </summary>
    private void PickerClicked(object? sender, EventArgs e)
    {
        ItemsContainer.Clear();
        var items = ItemsSource?.Cast<object>().ToList() ?? new List<object>();
        mSelectAllHeader.IsVisible = IsMultiSelect;

        for (int i = 0; i < items.Count; i++)
        {
            var option = items[i];
            string key = KeyOf(option);

            if (IsMultiSelect)
            {
                // Each row captures its own copy of the loop position, so every handler below
                // refers to its own row.
                var index = i;
                // IsChecked is set before the handler is attached, so building the rows fires no
                // callbacks.
                var checkBox = new CheckBox { BindingContext = option, IsChecked = SelectedIndexes?.Contains(index) == true };
                var row = new HorizontalStackLayout
                {
                    Spacing = 6,
                    Children = { checkBox, new Label { Text = key, FontSize = FontSize, VerticalOptions = LayoutOptions.Center } }
                };

                // Nothing suppresses this handler, so it also runs for writes made by
                // SyncCheckboxStatesWithSelectedIndexes and by the select-all handler.
                checkBox.CheckedChanged += (s, args) =>
                {
                    var selected = SelectedIndexes;
                    if (selected == null) return;
                    if (args.Value)
                    {
                        if (!selected.Contains(index))
                            selected.Add(index);
                    }
                    else
                    {
                        selected.Remove(index);
                    }
                    if (LabelObjectType == JalveDex.Models.LabelObjectType.Address)
                        ActionSingleton.Instance.MapSelectedAddressesToAddressDataAction?.Invoke(index, -1, args.Value, false, false);
                    ActionSingleton.Instance.UpdatePrintCopiesAction?.Invoke();
                    UpdateSelectAllCheckboxState();
                };

                var rowTap = new TapGestureRecognizer();
                rowTap.Tapped += (s, a) =>
                {
                    // As the Mac version: a tapped item becomes the current one, is checked and is reported
                    SelectedIndex = index;
                    checkBox.IsChecked = true;
                    ItemTappedCommand?.Execute(option);
                };
                row.GestureRecognizers.Add(rowTap);

                ItemsContainer.Add(row);
            }
            else
            {
                // The row at SelectedIndex is shown with a light grey background.
                var button = new Button
                {
                    Text = key,
                    BindingContext = option,
                    FontSize = FontSize,
                    TextColor = Colors.Black,
                    BackgroundColor = i == SelectedIndex ? Colors.LightGray : Colors.Transparent,
                    HorizontalOptions = LayoutOptions.Fill
                };
                button.Clicked += PickerItemClicked;
                ItemsContainer.Add(button);
            }
        }

        this.mPickerLabel.IsVisible = false;
        this.mPickerContainer.IsVisible = true;
        UpdateSelectAllCheckboxState();
    }

    /// <summary>
    /// Positions are counted over every child. Each write that changes a box runs that row's
    /// handler, so the callbacks fire once per changed row.
    /// </summary>
    void SyncCheckboxStatesWithSelectedIndexes()
    {
        if (ItemsContainer == null || ItemsSource == null || !IsMultiSelect)
            return;

        var selected = SelectedIndexes ?? new ObservableCollection<int>();

        var idx = 0;
        foreach (var child in ItemsContainer.Children)
        {
            if (child is HorizontalStackLayout row && row.Children.FirstOrDefault() is CheckBox item)
            {
                item.IsChecked = selected.Contains(idx);
            }
            idx++;
        }
        UpdateSelectAllCheckboxState();
    }

    /// <summary>
    /// Single-select only: it finds the first item equal to data and shows it.
    /// </summary>
    void UpdateSelectedItemByValue(object data)
    {
        if (data != null && !IsMultiSelect && ItemsSource != null)
        {
            var items = ItemsSource.Cast<object>().ToList();
            for (int i = 0; i < items.Count; i++)
            {
                object value = items[i];
                if (Equals(value, data))
                {
                    SelectedIndex = i;
                    mSelectedLabel.Text = KeyOf(items[i]);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// SelectedItem is set first, which updates the label through OnSelectedItemChanged;
    /// SelectedIndex then comes from IndexOf.
    /// </summary>
    private void PickerItemClicked(object? sender, EventArgs e)
    {
        if (sender is Button b && b.BindingContext is { } item && ItemsSource != null)
        {
            var items = ItemsSource.Cast<object>().ToList();
            SelectedItem = item;
            SelectedIndex = items.IndexOf(item);

            if (ItemTappedCommand?.CanExecute(item) == true)
            {
                ItemTappedCommand.Execute(item);
            }

            ClosePopup();
        }
    }

    /// <summary>
    /// In multi-select mode, the summary text is computed here, once the user has finished checking
    /// rows.
    /// </summary>
    private void ClosePopup()
    {
        mPickerContainer.IsVisible = false;
        mPickerLabel.IsVisible = true;
        if (IsMultiSelect)
        {
            UpdateLabelFromItem(SelectedItem);
        }
    }

    /// <summary>
    /// With items present, it stores {0}, sets index 0 and selects the first item, so the label
    /// shows the first key. The text passed in stays only when the source is null or empty. The row
    /// checkboxes catch up on the next open.
    /// </summary>
    public void ResetPickerState(string? defaultLabelText = null)
    {
        SelectedIndexes?.Clear();
        SelectedIndex = -1;
        mSelectedLabel.Text = defaultLabelText;
        // As the Mac version: start again from the first item
        if (ItemsSource?.Cast<object>().Any() == true)
        {
            SelectedIndexes?.Add(0);
            SelectedIndex = 0;
            SelectedItem = ItemsSource.Cast<object>().First();
            UpdateLabelFromItem(SelectedItem);
        }
        ActionSingleton.Instance.UpdatePrintCopiesAction?.Invoke();
    }

    /// <summary>
    /// ElementAtOrDefault gives null for an index that is negative or out of range, so such an
    /// index leaves the selection unchanged.
    /// </summary>
    public void InitializeOldPickerState(int currentlySelectedIndex)
    {
        this.OldSelectedIndex = currentlySelectedIndex;
        // As the Mac version: the persisted rows are checked and the item at that index becomes the current one
        if (SelectedIndexes is null || SelectedIndexes.Count == 0)
            return;

        // Affects only rows built by an earlier open.
        SyncCheckboxStatesWithSelectedIndexes();
        var selectedItem = ItemsSource?.Cast<object>().ElementAtOrDefault(currentlySelectedIndex);
        if (selectedItem is not null)
        {
            SelectedItem = selectedItem;
            SelectedIndex = currentlySelectedIndex;
            UpdateLabelFromItem(selectedItem);
        }
    }

    /// <summary>
    /// Rows already in the target state raise nothing. Example: 3 rows with one checked, choosing
    /// select-all runs the row handler twice, which updates SelectedIndexes and the callbacks.
    /// </summary>
    private void OnSelectAllCheckedChanged(object? s, CheckedChangedEventArgs e)
    {
        if (mIsSyncingSelectAll)
            return;

        foreach (var child in ItemsContainer.Children)
        {
            if (child is HorizontalStackLayout row && row.Children.FirstOrDefault() is CheckBox item)
            {
                item.IsChecked = e.Value;
            }
        }
    }

    /// <summary>
    /// The close arrow above the list calls this handler.
    /// </summary>
    private void OnPickerHeaderTapped(object? sender, TappedEventArgs e)
    {
        ClosePopup();
    }
}
