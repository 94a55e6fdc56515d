/*
 * Implements a dropdown picker for the UIKit platform. The closed control is a rounded border
 * holding a one-line label with the current item's text. Tapping it shows a list overlay that is
 * inserted into the outermost StackLayout, Grid or AbsoluteLayout above the control. The list, its
 * select-all header and the overlay are built only in the Loaded handler, so selection changes
 * made before then are replayed once the control loads. In single-select mode, choices flow
 * through SelectedItem, SelectedIndex and LabelText. In multi-select mode, each row's checkbox
 * edits SelectedIndexes and invokes the shared ActionSingleton callbacks. The flags
 * _isBulkUpdatingItems and _isUpdatingSelectAll stop checkbox writes made by code from running
 * those handlers again.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using JalveDex.Core;
using JalveDex.Models;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Platform;
using CoreGraphics;
using UIKit;

namespace JalveDex.CustomViews
{
	public class PickerPopup : Border
	{
		/// <summary>
		/// Created in PickerPopup_Loaded and null until then, which is why most methods below
		/// return early when it is missing.
		/// </summary>
		private ListView _listView;
		private Label _selectedLabel;
		private Border _containerBorder;
		ContentView _contentView;
		AbsoluteLayout _absoluteLayoutMain;
		/// <summary>
		/// The layout the overlay was added to while the popup is open; ClosePopup removes the
		/// overlay from it and clears it, so a second close only hides the overlay.
		/// </summary>
		View _assignPickerView;
		Border _pickerViewContent;
		CheckBox _selectAllCheckBox;

		/// <summary>
		/// Raised while code writes the select-all checkbox, so its CheckedChanged handler ignores
		/// that write instead of rebuilding SelectedIndexes.
		/// </summary>
		bool _isUpdatingSelectAll;
		/// <summary>
		/// Raised while code checks or unchecks rows in bulk; the row and select-all handlers
		/// return at once while it is set, leaving SelectedIndexes and the callbacks untouched.
		/// </summary>
		bool _isBulkUpdatingItems;

		public Entry? EntryRef { get; set; }
		/// <summary>
		/// When this is Address, every change to the checked rows also calls
		/// MapSelectedAddressesToAddressDataAction.
		/// </summary>
		public LabelObjectType? LabelObjectType { get; set; }

		/// <summary>
		/// Used both as the overlay's width and, with IsCenter, to centre the overlay on the tapped
		/// control.
		/// </summary>
		public static readonly BindableProperty PopupWidthProperty =
			BindableProperty.Create(
				nameof(PopupWidth),
				typeof(double),
				typeof(PickerPopup),
				200.0,
				BindingMode.TwoWay);

		public double PopupWidth
		{
			get => (double)GetValue(PopupWidthProperty);
			set => SetValue(PopupWidthProperty, value);
		}

		public static readonly BindableProperty IsMultiSelectProperty =
			BindableProperty.Create(
				nameof(IsMultiSelect),
				typeof(bool),
				typeof(PickerPopup),
				false,
				BindingMode.TwoWay);

		public bool IsMultiSelect
		{
			get => (bool)GetValue(IsMultiSelectProperty);
			set => SetValue(IsMultiSelectProperty, value);
		}

		/// <summary>
		/// The defaultValueCreator gives each instance its own collection. Entries are positions in
		/// ItemsSource as found by GetItemIndex.
		/// </summary>
		public static readonly BindableProperty SelectedIndexesProperty =
			BindableProperty.Create(
				nameof(SelectedIndexes),
				typeof(ObservableCollection<int>),
				typeof(PickerPopup),
				null,
				BindingMode.TwoWay,
				defaultValueCreator: _ => new ObservableCollection<int>());

		public ObservableCollection<int> SelectedIndexes
		{
			get => (ObservableCollection<int>)GetValue(SelectedIndexesProperty);
			set => SetValue(SelectedIndexesProperty, value);
		}

		public static readonly BindableProperty SelectedIndexProperty =
			BindableProperty.Create(
				nameof(SelectedIndex),
				typeof(int),
				typeof(PickerPopup),
				-1,                // ✅ default fallback
				BindingMode.TwoWay);

		public int SelectedIndex
		{
			get => (int)GetValue(SelectedIndexProperty);
			set => SetValue(SelectedIndexProperty, value);
		}

		/// <summary>
		/// Only an IList source lets GetItemIndex find positions. With any other enumerable, rows
		/// can show items, but their checkboxes add nothing to SelectedIndexes.
		/// </summary>
		public static readonly BindableProperty ItemsSourceProperty =
		BindableProperty.Create(
			nameof(ItemsSource),
			typeof(System.Collections.IEnumerable),
			typeof(PickerPopup),
			null,
			BindingMode.OneWay);

		public System.Collections.IEnumerable ItemsSource
		{
			get => (System.Collections.IEnumerable)GetValue(ItemsSourceProperty);
			set => SetValue(ItemsSourceProperty, value);
		}

		public static readonly BindableProperty LabelTextProperty =
			BindableProperty.Create(
				nameof(LabelText),
				typeof(string),
				typeof(PickerPopup),
				null,
				BindingMode.TwoWay);

		public string LabelText
		{
			get => (string)GetValue(LabelTextProperty);
			set => SetValue(LabelTextProperty, value);
		}

		public static readonly BindableProperty SelectedItemProperty =
			BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(PickerPopup), null, BindingMode.TwoWay, propertyChanged: OnSelectedItemChanged);

		public object SelectedItem
		{
			get => GetValue(SelectedItemProperty);
			set => SetValue(SelectedItemProperty, value);
		}

		public static readonly BindableProperty ItemTappedCommandProperty =
			BindableProperty.Create(
				nameof(ItemTappedCommand),
				typeof(ICommand),
				typeof(PickerPopup),
				null,
				BindingMode.OneWay);

		public ICommand ItemTappedCommand
		{
			get => (ICommand)GetValue(ItemTappedCommandProperty);
			set => SetValue(ItemTappedCommandProperty, value);
		}

		/// <summary>
		/// Shifts the popup a further 10 units upward; see the y calculation in PickerClicked.
		/// </summary>
		public static readonly BindableProperty IsTopProperty =
			BindableProperty.Create(
				nameof(IsTop),
				typeof(bool),
				typeof(PickerPopup),
				false,
				BindingMode.TwoWay);

		public bool IsTop
		{
			get => (bool)GetValue(IsTopProperty);
			set => SetValue(IsTopProperty, value);
		}

		public static readonly BindableProperty IsCenterProperty =
		BindableProperty.Create(
			nameof(IsCenter),
			typeof(bool),
			typeof(PickerPopup),
			false,
			BindingMode.TwoWay);

		public bool IsCenter
		{
			get => (bool)GetValue(IsCenterProperty);
			set => SetValue(IsCenterProperty, value);
		}

		/// <summary>
		/// Bound one way to the closed label and to every row label, so it overrides the rows'
		/// initial size of 18.
		/// </summary>
		public static readonly BindableProperty FontSizeProperty =
		BindableProperty.Create(
			nameof(FontSize),
			typeof(double),
			typeof(PickerPopup),
			16.0,
			BindingMode.OneWay);

		public double FontSize
		{
			get => (double)GetValue(FontSizeProperty);
			set => SetValue(FontSizeProperty, value);
		}

		/// <summary>
		/// Once loaded, it highlights and checks the matching row and rewrites LabelText. Each
		/// change made before loading adds its own Loaded handler, but every handler reads the
		/// current SelectedItem, so they all apply the same final value.
		/// </summary>
		private static void OnSelectedItemChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var control = (PickerPopup)bindable;

			// Always apply - ListView might not be loaded yet
			if (control.IsLoaded)
			{
				control.UpdateSelectedItemByValue(newValue);
				control.UpdateLabelFromItem(newValue);
			}
			else
			{
				// Wait until loaded, then apply the value selected by then, once
				EventHandler? applyOnLoaded = null;
				applyOnLoaded = (_, _) =>
								  {
									  control.Loaded -= applyOnLoaded;
									  control.UpdateSelectedItemByValue(control.SelectedItem);
									  control.UpdateLabelFromItem(control.SelectedItem);
								  };
				control.Loaded += applyOnLoaded;
			}
		}

		/// <summary>
		/// Applied to _contentView both on change and again in PickerPopup_Loaded.
		/// </summary>
		public static readonly BindableProperty ContentBackgroundColorProperty =
			BindableProperty.Create(
				nameof(ContentBackgroundColor),
				typeof(Microsoft.Maui.Graphics.Color),
				typeof(PickerPopup),
				Colors.White,
				BindingMode.OneWay,
				propertyChanged: OnContentBackgroundColorChanged);

			public Microsoft.Maui.Graphics.Color ContentBackgroundColor
		{
			get => (Microsoft.Maui.Graphics.Color)GetValue(ContentBackgroundColorProperty);
			set => SetValue(ContentBackgroundColorProperty, value);
		}
		/// <summary>
		/// Values that are not Color, such as null, leave the background as it is.
		/// </summary>
		private static void OnContentBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var control = (PickerPopup)bindable;

			if (control._contentView != null)
			{
				if (newValue is Microsoft.Maui.Graphics.Color color)
					control._contentView.BackgroundColor = color;
			}
		}

		/// <summary>
		/// Builds only the closed state: border, then content view, then label. The popup parts are
		/// added later in PickerPopup_Loaded.
		/// </summary>
		public PickerPopup()
		{
			_containerBorder = new Border
			{
				StrokeShape = new RoundRectangle
				{
					CornerRadius = new CornerRadius(4)
				},
				StrokeThickness = 0,
				VerticalOptions = LayoutOptions.Fill,
				HorizontalOptions = LayoutOptions.Fill,
			};

			_contentView = new ContentView
			{
				BackgroundColor = Colors.White,
				HorizontalOptions = LayoutOptions.Fill,
				VerticalOptions = LayoutOptions.Fill,
			};

			_selectedLabel = new Label()
			{
				TextColor = Colors.Black,
				Padding = new Thickness(20, 0, 20, 0),
				MaxLines = 1,
				LineBreakMode = LineBreakMode.TailTruncation,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Start,
				BackgroundColor = Colors.Transparent,
				FontFamily = "PromptRegular",
			};

			_selectedLabel.SetBinding(
				Label.FontSizeProperty,
				new Binding
				{
					Source = this,
					Path = nameof(FontSize),
					Mode = BindingMode.OneWay
				});

			// Two-way, so assigning LabelText is how every method here changes the displayed text.
			Binding labelTextBinding = new()
			{
				Source = this,
				Path = nameof(LabelText),
				Mode = BindingMode.TwoWay
			};
			_selectedLabel.SetBinding(Label.TextProperty, labelTextBinding);

			
			_contentView.Content = _selectedLabel;
			_containerBorder.Content = _contentView;

			// The recognizer sits on the outer border, so a tap anywhere on it opens the popup and
			// PickerClicked receives that border as sender.
			var selectedLabelGesture = new TapGestureRecognizer();
			selectedLabelGesture.Tapped += PickerClicked;
			_containerBorder.GestureRecognizers.Add(selectedLabelGesture);

			Content = _containerBorder;
			Loaded += PickerPopup_Loaded;
		}

		/// <summary>
		/// IList.IndexOf compares with Equals and returns the first match. Example: for
		/// ["A","B","A"], the item "A" always maps to 0.
		/// </summary>
		int GetItemIndex(object item)
		{
			if (ItemsSource is System.Collections.IList list)
				return list.IndexOf(item);
			return -1;
		}

		/// <summary>
		/// Text is chosen in order: empty for null, the string itself, a public Key property read
		/// by reflection, then ToString. Example: an object whose Key is "Home" shows "Home".
		/// </summary>
		void UpdateLabelFromItem(object item)
		{
			if (item == null)
			{
				LabelText = string.Empty;
				return;
			}

			if (item is string str)
			{
				LabelText = str;
				return;
			}

			var property = item.GetType().GetProperty("Key");
			if (property != null)
			{
				LabelText = property.GetValue(item)?.ToString() ?? string.Empty;
			}
			else
			{
				LabelText = item.ToString() ?? string.Empty;
			}
		}

		/// <summary>
		/// Builds the header, the list and the hidden overlay, then applies any SelectedItem
		/// already set.
		/// </summary>
		void PickerPopup_Loaded(object? sender, EventArgs e)
		{
			if (_contentView != null)
			{
				_contentView.BackgroundColor = ContentBackgroundColor;
			}

			// Serves as both the header height and the list RowHeight, and matches the 50 per row
			// that PickerClicked uses when sizing the popup.
			var headerItemHeightRequest = 50;

			var selectAllCheckBox = new CheckBox
			{
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Start,
				Color = Colors.Black,
				MinimumWidthRequest = 10,
			};

			_selectAllCheckBox = selectAllCheckBox;

			var selectAllText = new Label
			{
				Text = LanguageResourceManager.LBL_SELECT_ALL,
				FontSize = 16,
				TextColor = Colors.Black,
				FontAttributes = FontAttributes.Bold,
				VerticalTextAlignment = TextAlignment.Center
			};

			var headerStack = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Spacing = 10,
				Padding = new Thickness(12, 10),
				BackgroundColor = Colors.White,
				Children = { selectAllCheckBox, selectAllText },
				HeightRequest = headerItemHeightRequest
			};

			// Each row is a CustomViewCell whose CheckBoxRef exposes the row checkbox, so bulk
			// methods can set it without searching the visual tree.
			_listView = new ListView
			{
				ItemsSource = ItemsSource,
				ItemTemplate = new DataTemplate(() =>
				{
					var contentView = new ContentView
					{
						Padding = new Thickness(5),
						BackgroundColor = Colors.Transparent,
					};

					var checkBox = new CheckBox
					{
						VerticalOptions = LayoutOptions.Center,
						Color = Colors.Black,
						IsVisible = true,
						MinimumWidthRequest = 10,
						BackgroundColor = Colors.Transparent,
					};

					var label = new Label
					{
						FontSize = 18,
						TextColor = Colors.Black,
						BackgroundColor = Colors.Transparent,
						MaxLines = 1,
						VerticalTextAlignment = TextAlignment.Center,
						HorizontalTextAlignment = TextAlignment.Start,
						LineBreakMode = LineBreakMode.TailTruncation,
					};

					label.SetBinding(
						Label.FontSizeProperty,
						new Binding
						{
							Source = this,
							Path = nameof(FontSize),
							Mode = BindingMode.OneWay
						});

					var stack = new StackLayout
					{
						Orientation = StackOrientation.Horizontal,
						Spacing = 10,
						Padding = new Thickness(10, 5),
						BackgroundColor = Colors.Transparent,
						VerticalOptions = LayoutOptions.Center,
						Children = { checkBox, label }
					};

					contentView.Content = stack;
					
					// Keeps SelectedIndexes in step with a row checkbox that the user toggles.
					checkBox.CheckedChanged += (s, e) =>
					{
						if (_isBulkUpdatingItems)
							return;

						object? currentItem = contentView.BindingContext;
						if (currentItem == null)
						{
							return;
						}

						// Unchecking the row that is the list's SelectedItem is refused by
						// checking it again. That write runs this handler with true, where the
						// index is already present, so only UpdatePrintCopiesAction and the header
						// sync run.
						if (!e.Value)
						{
							if (Equals(_listView?.SelectedItem, currentItem))
							{
								checkBox.IsChecked = true;
								return;
							}
						}

						int index = GetItemIndex(currentItem);

						if (e.Value)
						{
							// Items with no position (index -1) are never added, yet
							// UpdatePrintCopiesAction below still runs.
							if (index >= 0 && !SelectedIndexes.Contains(index))
							{
								SelectedIndexes.Add(index);

								if (LabelObjectType == JalveDex.Models.LabelObjectType.Address)
									ActionSingleton.Instance.MapSelectedAddressesToAddressDataAction?.Invoke(index, -1, true, false, false);
							}

							ActionSingleton.Instance.UpdatePrintCopiesAction?.Invoke();
						}
						else
						{
							if (SelectedIndexes.Contains(index))
							{
								SelectedIndexes.Remove(index);
								if (LabelObjectType == JalveDex.Models.LabelObjectType.Address)
									ActionSingleton.Instance.MapSelectedAddressesToAddressDataAction?.Invoke(index, -1, false, false, false);
							}
							
							ActionSingleton.Instance.UpdatePrintCopiesAction?.Invoke();
						}
						// Keeps the header checkbox in line after each single-row change.
						UpdateSelectAllCheckboxState();
					};

					// A cell's binding context can change after the cell is created, so the text
					// and checkbox are rebuilt from the new item every time.
					contentView.BindingContextChanged += (s, _) =>
					{
						var item = contentView.BindingContext;
						if (item == null) return;

						// Cleared first so that text from a previous item never remains.
						label.Text = string.Empty;

						checkBox.IsVisible = IsMultiSelect;

						if (item is string v)
						{
							label.Text = v;
						}
						else
						{
							var property = item.GetType().GetProperty("Key");
							if (property != null)
							{
								label.Text = property.GetValue(item)?.ToString() ?? string.Empty;
							}
							else
							{
								label.Text = item.ToString();
							}
						}

						// No flag is raised here, so this write runs the CheckedChanged handler
						// above.
						if (IsMultiSelect)
						{

							var index = GetItemIndex(item);
							if (index < 0)
							{
								return;
							}

							var isChecked = SelectedIndexes?.Contains(index) ?? false;
							checkBox.IsChecked = isChecked;
						}
					};

					// PickerItemClicked receives this ContentView as sender and reads the item
					// from its BindingContext.
					var gesture = new TapGestureRecognizer();
					gesture.Tapped += PickerItemClicked;
					contentView.GestureRecognizers.Add(gesture);

					return new CustomViewCell
					{
						View = contentView,
						CheckBoxRef = checkBox,

					};
				}),

				BackgroundColor = Colors.White,
				VerticalOptions = LayoutOptions.Fill,
				HorizontalOptions = LayoutOptions.Fill,
				VerticalScrollBarVisibility = ScrollBarVisibility.Always,
				RowHeight = headerItemHeightRequest,
			};

			// The binding lets an ItemsSource replaced after loading reach the list.
			_listView.SetBinding(
				ListView.ItemsSourceProperty,
				new Binding(nameof(this.ItemsSource), source: this));

			// Rebuilds SelectedIndexes from the header checkbox, updates the visible rows, fires
			// the callbacks and closes the popup.
			_selectAllCheckBox.CheckedChanged += (s, e) =>
			{
				if (_isUpdatingSelectAll || _isBulkUpdatingItems) return;
				if (!IsMultiSelect) return;
				var items = ItemsSource;
				if (items is null || _listView is null) return;

				try
				{
					_isBulkUpdatingItems = true;

					// Checking gives every position (3 items give {0,1,2}). Unchecking keeps only
					// {0}, so the first item stays selected.
					SelectedIndexes.Clear();

					var itemCount = 0;
					if (e.Value)
					{
						foreach (var item in items)
						{
							SelectedIndexes.Add(itemCount);
							itemCount++;
						}
					}
					else
					{
						foreach (var item in items)
						{
							if (itemCount == 0)
								SelectedIndexes.Add(0);
							itemCount++;
						}
					}

					// Only cells already in TemplatedItems are updated. The write is ignored by
					// the row handlers because _isBulkUpdatingItems is set, and index 0 is kept
					// checked to match SelectedIndexes.
					var cells = _listView.TemplatedItems
						.OfType<CustomViewCell>()
						.ToList();

					foreach (var c in cells)
					{
						var index = GetItemIndex(c.BindingContext);
						c.CheckBoxRef.IsChecked = e.Value
													 || index == 0;
					}

					// When clearing, the previous SelectedIndex cell, taken by its position in
					// TemplatedItems, loses its highlight. The first row is then highlighted and
					// becomes SelectedItem.
					if (cells.Count > 0 && e.Value == false)
					{
						if (SelectedIndex >= 0 && SelectedIndex < cells.Count)
						{
							cells[SelectedIndex].CheckBoxRef.IsChecked = false;
							cells[SelectedIndex].UpdateBackground(false);
						}
						cells[0].CheckBoxRef.IsChecked = true;
						cells[0].UpdateBackground(true);
						SelectedItem = cells[0].BindingContext;
					}

					// Checking passes SelectedIndex as the first two arguments and true as the
					// last. Unchecking passes 0, 0 and true as the fourth argument.
					if (LabelObjectType == JalveDex.Models.LabelObjectType.Address)
						ActionSingleton.Instance.MapSelectedAddressesToAddressDataAction?.Invoke(e.Value ? SelectedIndex : 0, e.Value ? SelectedIndex : 0, false, !e.Value, e.Value);

					ActionSingleton.Instance.UpdatePrintCopiesAction?.Invoke();
				
				}
				finally
				{
					// The bulk flag is lowered before the header sync and the close, so choosing
					// select-all or clearing it also dismisses the popup.
					_isBulkUpdatingItems = false;
					_isUpdatingSelectAll = true;
					UpdateSelectAllCheckboxState();
					_isUpdatingSelectAll = false;
					ClosePopup();
				}
			};

			var stackLayout = new VerticalStackLayout
			{
				Spacing = 0,
				Children = { headerStack, _listView }
			};

			// Header visibility is decided once, at load time, from IsMultiSelect.
			headerStack.IsVisible = IsMultiSelect;

			_pickerViewContent = new Border
			{
				Content = stackLayout,
				BackgroundColor = Colors.Transparent,
				Stroke = Colors.LightGray,
				StrokeShape = new RoundRectangle
				{
					CornerRadius = new CornerRadius(5)
				}
			};

			// A transparent layer that fills the host layout, with a high ZIndex to draw over its
			// siblings; a tap on the layer outside the content closes the popup.
			_absoluteLayoutMain = new AbsoluteLayout
			{
				IsClippedToBounds = false,
				ZIndex = 99999,
				HorizontalOptions = LayoutOptions.Fill,
				VerticalOptions = LayoutOptions.Fill,
				BackgroundColor = Colors.Transparent,
			};

			_absoluteLayoutMain.Add(_pickerViewContent);

			_absoluteLayoutMain.IsVisible = false;

			var gestureLocation = new TapGestureRecognizer();
			gestureLocation.Tapped += (sender, e) =>
			{
				ClosePopup();
			};
			_absoluteLayoutMain.GestureRecognizers.Add(gestureLocation);

			// Applies a SelectedItem that was set before the list existed.
			UpdateSelectedItemByValue(SelectedItem);
		}

		/// <summary>
		/// The header is checked only when every item is selected. Example: with 4 items, 4 indexes
		/// check it and 3 leave it unchecked. An empty source always leaves it unchecked.
		/// </summary>
		void UpdateSelectAllCheckboxState()
		{
			if (_selectAllCheckBox is null || _listView is null || ItemsSource is null)
				return;

			try
			{
				_isUpdatingSelectAll = true;
				var totalCount = ItemsSource.Cast<object>().Count();
				_selectAllCheckBox.IsChecked = totalCount > 0 && SelectedIndexes.Count == totalCount;
			}
			finally
			{
				_isUpdatingSelectAll = false;
			}
		}

		/// <summary>
		/// Reads the parent's frame origin as a point in the anchor's UIView coordinates and
		/// converts it to window coordinates (a null target view). The size is taken from the
		/// anchor. The result is Rect.Zero when either view or the handler's MauiContext is
		/// missing.
		/// </summary>
		Microsoft.Maui.Graphics.Rect CalculatePositions(View anchorView, View parent)
		{
			if (anchorView is null || parent is null)
				return Microsoft.Maui.Graphics.Rect.Zero;

			var handler = anchorView.Handler;
			var mauiContext = handler?.MauiContext;
			if (mauiContext is null) return Microsoft.Maui.Graphics.Rect.Zero;
			var uiView = anchorView.ToPlatform(mauiContext);
			var uiParent = parent.ToPlatform(mauiContext);
			var point = uiView.ConvertPointToView(uiParent.Frame.Location, null);
			return new Microsoft.Maui.Graphics.Rect(point.X, point.Y, anchorView.Width, anchorView.Height);
		}

		/// <summary>
		/// Opens the popup. It does nothing when the list is not built yet or has no items.
		/// </summary>
		void PickerClicked(object? sender, EventArgs e)
		{
			try
			{
				if (_absoluteLayoutMain is null || _listView is null || _listView.ItemsSource is null || !_listView.ItemsSource.Cast<object>().Any())
				{
					return;
				}

				Task.Delay(1000);
				EntryRef?.Unfocus();
				_absoluteLayoutMain.IsVisible = true;
				_absoluteLayoutMain.InputTransparent = false;
				_pickerViewContent.InputTransparent = false;

				int itemHeightRequest = 50;
				int maxHeight = 200;

				// Example: 3 items in multi-select give a 150 list plus a 50 header, 200 in all.
				// 10 items cap the list at 200, 250 in all. A source that is not an ICollection is
				// sized at 200.
				int multiSelectHeaderHeight = IsMultiSelect ? itemHeightRequest : 0;

				int listViewItemHeight = ItemsSource is System.Collections.ICollection collection
					? Math.Min(collection.Count * itemHeightRequest, maxHeight)
					: maxHeight;

				var pickerHeight = listViewItemHeight + multiSelectHeaderHeight;

				// Later matches overwrite earlier ones, so foundView ends as the outermost
				// StackLayout, Grid or AbsoluteLayout below the page.
				Microsoft.Maui.IElement? parent = this;
				View? foundView = null;

				while (parent?.Parent is Page || parent?.Parent is View)
				{
					if (parent.Parent is View view)
					{
						if (view is StackLayout stack) foundView = stack;
						if (view is Grid grid) foundView = grid;
						if (view is AbsoluteLayout abs) foundView = abs;
					}
					parent = parent.Parent;
				}

				// ✅ Attach to the found view (StackLayout, Grid, AbsoluteLayout)
				if (foundView is StackLayout layout)
				{
					_assignPickerView = layout;
					layout.Add(_absoluteLayoutMain);
				}

				// Spanning every row and column makes the overlay cover the whole grid. Counts of
				// zero are raised to 1.
				if (foundView is Grid grid2)
				{
					_assignPickerView = grid2;
					grid2.Add(_absoluteLayoutMain);
					int rowCount = Math.Max(grid2.RowDefinitions.Count, 1);
					int columnCount = Math.Max(grid2.ColumnDefinitions.Count, 1);
					grid2.SetRowSpan(_absoluteLayoutMain, rowCount);
					grid2.SetColumnSpan(_absoluteLayoutMain, columnCount);
				}

				if (foundView is AbsoluteLayout abs2)
				{
					_assignPickerView = abs2;
					abs2.Add(_absoluteLayoutMain);
				}

				// Calculate X/Y position
				var position = CalculatePositions((View)sender, foundView);

				// Example: an anchor at Y = 300 puts the popup at 240, or at 230 with IsTop.
				double y = (IsTop)
					? position.Y - (itemHeightRequest + 20)
					: position.Y - (itemHeightRequest + 10);

				// Example: anchor X = 100, width 200 and PopupWidth 200 give 100 + 100 - 100 = 100
				// when centred.
				double x = (IsCenter)
					? (position.X + (position.Width / 2)) - (PopupWidth / 2)
					: position.X;


				// 🔥 If preferred position overflows left or top → clamp to zero
				if (y < 0) y = 0;
				if (x < 0) x = 0;

				if (_listView is not null)
				{
					_listView.HeightRequest = listViewItemHeight;

					if (_pickerViewContent is not null)
						_pickerViewContent.HeightRequest = pickerHeight;
				}

				// With AbsoluteLayoutFlags.None, all four values are absolute units within the
				// overlay layer.
				AbsoluteLayout.SetLayoutBounds(
					_pickerViewContent,
					new Microsoft.Maui.Graphics.Rect(x, y, PopupWidth, pickerHeight));

				AbsoluteLayout.SetLayoutFlags(_pickerViewContent, AbsoluteLayoutFlags.None);

				UpdateSelectAllCheckboxState();
			}
			catch (Exception ex)
			{
				LanreviaLogHandler.LogHandler.LogError(ex);
			}
		}

		/// <summary>
		/// Matches cell position i to item index i. It writes only checkboxes whose state differs
		/// and highlights the SelectedIndex row, leaving other highlights as they are.
		/// </summary>
		private void SyncCheckboxStatesWithSelectedIndexes()
		{
			if (_listView == null || SelectedIndexes == null) return;

			var cells = _listView.TemplatedItems.OfType<CustomViewCell>().ToList();

			_isBulkUpdatingItems = true;
			try
			{
				for (var i = 0; i < cells.Count; i++)
				{
					var cell = cells[i];
					var shouldBeChecked = SelectedIndexes.Contains(i);
					if (cell.CheckBoxRef.IsChecked != shouldBeChecked)
						cell.CheckBoxRef.IsChecked = shouldBeChecked;

					if (i == SelectedIndex)
						cell.UpdateBackground(true);
				}
			}
			finally
			{
				_isBulkUpdatingItems = false;
			}
		}

		/// <summary>
		/// Sets the list selection, then highlights and checks the first cell equal to data,
		/// clearing the others. In single-select mode the flag stays false, so these writes do run
		/// the row handlers.
		/// </summary>
		private void UpdateSelectedItemByValue(object data)
		{
			if (_listView is null || data is null) return;

			_listView.SelectedItem = data;

			bool selectedSet = false;

			// In multi-select mode, checking and unchecking cells here changes no selected indexes
			_isBulkUpdatingItems = IsMultiSelect;
			foreach (var cell in _listView.TemplatedItems.OfType<CustomViewCell>())
			{
				if (!selectedSet && Equals(cell.BindingContext, data))
				{
					cell.UpdateBackground(true);
					if (!cell.CheckBoxRef.IsChecked)
					{
						cell.CheckBoxRef.IsChecked = true;
					}
					selectedSet = true;
				}
				else
				{
					cell.UpdateBackground(false);
					if (cell.CheckBoxRef.IsChecked)
					{
						cell.CheckBoxRef.IsChecked = false;
					}
				}
			}
			_isBulkUpdatingItems = false;
		}


		/// <summary>
		/// Highlights the tapped row by reference, and then sets SelectedIndex and the label.
		/// SelectedItem is assigned last, which runs UpdateSelectedItemByValue through
		/// OnSelectedItemChanged.
		/// </summary>
		void PickerItemClicked(object? sender, EventArgs e)
		{
			if (sender is not ContentView contentView || _listView is null)
				return;
			var tappedItem = contentView.BindingContext;
			if (tappedItem is null) return;

			var index = GetItemIndex(tappedItem);

			foreach (var cell in _listView.TemplatedItems.OfType<CustomViewCell>())
			{
				var isSame = ReferenceEquals(cell.BindingContext, tappedItem);
				cell.UpdateBackground(isSame);
			}

			SelectedIndex = index;
			UpdateLabelFromItem(tappedItem);

			if (IsMultiSelect)
			{
				var cells = _listView.TemplatedItems.OfType<CustomViewCell>().ToList();
				if (cells is null) return;
				var cellsCount = cells is not null ? cells.Count() : -1;
				int i = 0;
				while (i < cellsCount)
				{
					if (cells[i].BindingContext.Equals(tappedItem))
					{
						cells[i].UpdateBackground(true);

						// The flag keeps the row handler from adding the index a second time. The
						// index is added just below, using the cell position i for both callback
						// arguments.
						_isBulkUpdatingItems = true;
						cells[i].CheckBoxRef.IsChecked = true;
						_isBulkUpdatingItems = false;

						if (i >= 0 && i < cellsCount)
						{
							if (!SelectedIndexes.Contains(i))
							{
								SelectedIndexes.Add(i);
								if (LabelObjectType == JalveDex.Models.LabelObjectType.Address)
									ActionSingleton.Instance.MapSelectedAddressesToAddressDataAction?.Invoke(i, i, true, false, false);
							}
						}

						ActionSingleton.Instance.UpdatePrintCopiesAction?.Invoke();
						break;
					}
					i++;
				}

				UpdateSelectAllCheckboxState();
			}

			SelectedItem = tappedItem;
			// The command runs only when CanExecute returns true, and the popup closes either way.
			if (ItemTappedCommand?.CanExecute(tappedItem) ?? false)
			{
				ItemTappedCommand.Execute(tappedItem);
			}
			ClosePopup();
		}

		/// <summary>
		/// Hides the overlay and detaches it from its host. PickerClicked attaches it again on the
		/// next open.
		/// </summary>
		void ClosePopup()
		{
			if (_absoluteLayoutMain is null)
				return;

			_absoluteLayoutMain.IsVisible = false;
			if (_assignPickerView is StackLayout stack)
			{
				_assignPickerView = null!;
				stack.Remove(_absoluteLayoutMain);
			}
			if (_assignPickerView is Grid grid)
			{
				_assignPickerView = null!;
				grid.Remove(_absoluteLayoutMain);
			}
			if (_assignPickerView is AbsoluteLayout abs)
			{
				_assignPickerView = null!;
				abs.Remove(_absoluteLayoutMain);
			}
		}

		/// <summary>
		/// Clears every selection and then, if any item exists, selects the first one: list
		/// selection, SelectedItem, index 0, label, highlight and SelectedIndexes {0}. The text
		/// passed in stays visible only when there are no items or the list is not built yet.
		/// </summary>
		public void ResetPickerState(string? defaultLabelText = null)
		{
			// Raised before the checkbox writes below, so the row handlers ignore them.
			_isBulkUpdatingItems = true;
			// Clear selection data
			SelectedIndexes?.Clear();
			SelectedItem = null;
			SelectedIndex = -1;
			LabelText = defaultLabelText ?? string.Empty;

			// Clear selection from ListView and uncheck all cells
			if (_listView is not null)
			{
				// Clear ListView's selected item
				_listView.SelectedItem = null;

				// Iterate through all cells and uncheck them
				var cells = _listView.TemplatedItems.OfType<CustomViewCell>().ToList();

				foreach (var cell in cells)
				{
					cell.CheckBoxRef.IsChecked = false;
					cell.UpdateBackground(false); // Remove highlight
				}

				// Force reset by clearing, then optionally selecting first item
				var itemsSource = _listView.ItemsSource;
				if (itemsSource is not null)
				{
					var firstItem = itemsSource.Cast<object>().FirstOrDefault();
					if (firstItem is not null)
					{
						_listView.SelectedItem = firstItem;
						SelectedItem = firstItem;
						SelectedIndex = 0;
						UpdateLabelFromItem(firstItem);
						cells[0].UpdateBackground(true);

						if (SelectedIndexes is not null && !SelectedIndexes.Contains(0))
						{
							SelectedIndexes.Add(0);
						}
					}
				}
			}
			// Runs exactly once per reset, whether or not an item was selected.
			ActionSingleton.Instance.UpdatePrintCopiesAction?.Invoke();

			ClosePopup();
			_isBulkUpdatingItems = false;
		}

		/// <summary>
		/// Restores state whose SelectedIndexes were set from outside. It makes no changes when the
		/// list is missing or no indexes are stored, and SelectedIndexes itself is never modified
		/// here.
		/// </summary>
		public void InitializeOldPickerState(int currentlySelectedIndex)
		{
			_isBulkUpdatingItems = true;
			
			// Return early if no indexes are persisted
			if (_listView is null || SelectedIndexes is null || SelectedIndexes.Count == 0)
			{
				_isBulkUpdatingItems = false;
				return;
			}

			// Clear ListView selection first
			_listView.SelectedItem = null;

			// First pass: uncheck all cells and update backgrounds
			var cells = _listView.TemplatedItems.OfType<CustomViewCell>().ToList();

			foreach (var cell in cells)
			{
				cell.CheckBoxRef.IsChecked = false;
				cell.UpdateBackground(false);
			}

			// Second pass: restore checkbox states for all persisted indexes
			foreach (var index in SelectedIndexes)
			{
				// Stored indexes at or beyond the number of built cells are skipped.
				if (index >= 0 && index < cells.Count)
				{
					cells[index].CheckBoxRef.IsChecked = true;
				}
			}

			// Get the item at the currently selected index and set the label
			var itemsSource = _listView.ItemsSource;
			if (itemsSource is not null)
			{
				// Get the single item at currentlySelectedIndex
				var selectedItem = itemsSource.Cast<object>().ElementAtOrDefault(currentlySelectedIndex);

				if (selectedItem is not null)
				{
					_listView.SelectedItem = selectedItem;

					SelectedItem = selectedItem;
					SelectedIndex = currentlySelectedIndex;
					UpdateLabelFromItem(selectedItem);
					cells[currentlySelectedIndex].UpdateBackground(true);	
				}
			}
			_isBulkUpdatingItems = false;
		}
	}
}
