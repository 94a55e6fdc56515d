// Stand-in for .NET MAUI (Microsoft.Maui.Controls + .Shapes): the leaf controls, images, gestures, brushes,
// shapes and templates. Properties are stored; events are raised when code acting as the user changes a value
// or calls a Send* method (Button.SendClicked, TapGestureRecognizer.SendTapped, Entry.Text = ..., ...).
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls
{
    /// <summary>
    /// Each control declares static BindableProperty fields through BindableProperty.P or Create
    /// and exposes them as CLR properties over GetValue and SetValue. Change events come from the
    /// properties' propertyChanged callbacks (Text, IsToggled, IsChecked, Value, SelectedItem,
    /// SelectedIndex). The Send* methods drive those same setters or raise the events directly, and
    /// all of them except WebView's first check StandInHost.Reaches on the view. Gestures, brushes
    /// and shapes only store what they are given.
    /// </summary>
    [Flags] public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
    public enum SelectionMode { None, Single, Multiple }
    public enum ItemsLayoutOrientation { Vertical, Horizontal }

    [ContentProperty(nameof(Text))]
    public class Label : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.P<string, Label>(nameof(Text));
        public static readonly BindableProperty FormattedTextProperty = BindableProperty.P<FormattedString, Label>(nameof(FormattedText));
        public static readonly BindableProperty TextColorProperty = BindableProperty.P<Color, Label>(nameof(TextColor));
        public static readonly BindableProperty FontSizeProperty = BindableProperty.P<double, Label>(nameof(FontSize), 14.0);
        public static readonly BindableProperty FontFamilyProperty = BindableProperty.P<string, Label>(nameof(FontFamily));
        public static readonly BindableProperty FontAttributesProperty = BindableProperty.P<FontAttributes, Label>(nameof(FontAttributes));
        public static readonly BindableProperty TextDecorationsProperty = BindableProperty.P<TextDecorations, Label>(nameof(TextDecorations));
        public static readonly BindableProperty CharacterSpacingProperty = BindableProperty.P<double, Label>(nameof(CharacterSpacing));
        public static readonly BindableProperty LineHeightProperty = BindableProperty.P<double, Label>(nameof(LineHeight), -1.0);
        public static readonly BindableProperty MaxLinesProperty = BindableProperty.P<int, Label>(nameof(MaxLines), -1);
        public static readonly BindableProperty LineBreakModeProperty = BindableProperty.P<LineBreakMode, Label>(nameof(LineBreakMode), LineBreakMode.WordWrap);
        public static readonly BindableProperty HorizontalTextAlignmentProperty = BindableProperty.P<TextAlignment, Label>(nameof(HorizontalTextAlignment));
        public static readonly BindableProperty VerticalTextAlignmentProperty = BindableProperty.P<TextAlignment, Label>(nameof(VerticalTextAlignment));
        public static readonly BindableProperty PaddingProperty = BindableProperty.P<Thickness, Label>(nameof(Padding));
        public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public FormattedString? FormattedText { get => (FormattedString?)GetValue(FormattedTextProperty); set => SetValue(FormattedTextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public string? FontFamily { get => (string?)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public TextDecorations TextDecorations { get => (TextDecorations)GetValue(TextDecorationsProperty); set => SetValue(TextDecorationsProperty, value); }
        public double CharacterSpacing { get => (double)GetValue(CharacterSpacingProperty); set => SetValue(CharacterSpacingProperty, value); }
        public double LineHeight { get => (double)GetValue(LineHeightProperty); set => SetValue(LineHeightProperty, value); }
        public int MaxLines { get => (int)GetValue(MaxLinesProperty); set => SetValue(MaxLinesProperty, value); }
        public LineBreakMode LineBreakMode { get => (LineBreakMode)GetValue(LineBreakModeProperty); set => SetValue(LineBreakModeProperty, value); }
        public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
        public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
    }

    [ContentProperty(nameof(Spans))]
    public class FormattedString : Element
    {
        public FormattedString() => Spans = new ElementCollection<Span>(this);
        public IList<Span> Spans { get; }
        public override string ToString() => string.Concat(Spans.Select(s => s.Text));
        internal override IEnumerable<Element> LogicalChildrenCore => Spans;
    }

    [ContentProperty(nameof(Text))]
    public class Span : Element
    {
        public static readonly BindableProperty TextProperty = BindableProperty.P<string, Span>(nameof(Text));
        public static readonly BindableProperty TextColorProperty = BindableProperty.P<Color, Span>(nameof(TextColor));
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.P<Color, Span>(nameof(BackgroundColor));
        public static readonly BindableProperty FontSizeProperty = BindableProperty.P<double, Span>(nameof(FontSize), 14.0);
        public static readonly BindableProperty FontAttributesProperty = BindableProperty.P<FontAttributes, Span>(nameof(FontAttributes));
        public static readonly BindableProperty TextDecorationsProperty = BindableProperty.P<TextDecorations, Span>(nameof(TextDecorations));
        public Span() => GestureRecognizers = new ElementCollection<IGestureRecognizer>(this);
        public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public TextDecorations TextDecorations { get => (TextDecorations)GetValue(TextDecorationsProperty); set => SetValue(TextDecorationsProperty, value); }
        public IList<IGestureRecognizer> GestureRecognizers { get; }
        internal override IEnumerable<Element> LogicalChildrenCore => GestureRecognizers.OfType<Element>();
    }

    public class Button : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.P<string, Button>(nameof(Text));
        public static readonly BindableProperty TextColorProperty = BindableProperty.P<Color, Button>(nameof(TextColor));
        public static readonly BindableProperty FontSizeProperty = BindableProperty.P<double, Button>(nameof(FontSize), 14.0);
        public static readonly BindableProperty FontFamilyProperty = BindableProperty.P<string, Button>(nameof(FontFamily));
        public static readonly BindableProperty FontAttributesProperty = BindableProperty.P<FontAttributes, Button>(nameof(FontAttributes));
        public static readonly BindableProperty BorderColorProperty = BindableProperty.P<Color, Button>(nameof(BorderColor));
        public static readonly BindableProperty BorderWidthProperty = BindableProperty.P<double, Button>(nameof(BorderWidth), -1.0);
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.P<int, Button>(nameof(CornerRadius), -1);
        public static readonly BindableProperty PaddingProperty = BindableProperty.P<Thickness, Button>(nameof(Padding));
        public static readonly BindableProperty LineBreakModeProperty = BindableProperty.P<LineBreakMode, Button>(nameof(LineBreakMode), LineBreakMode.NoWrap);
        public static readonly BindableProperty CommandProperty = BindableProperty.P<ICommand, Button>(nameof(Command));
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.P<object, Button>(nameof(CommandParameter));
        public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public string? FontFamily { get => (string?)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        public double BorderWidth { get => (double)GetValue(BorderWidthProperty); set => SetValue(BorderWidthProperty, value); }
        public int CornerRadius { get => (int)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public LineBreakMode LineBreakMode { get => (LineBreakMode)GetValue(LineBreakModeProperty); set => SetValue(LineBreakModeProperty, value); }
        public ICommand? Command { get => (ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object? CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public event EventHandler? Clicked;

        /// <summary>A user's click: runs Command, then raises Clicked, as MAUI does (nothing happens while disabled).</summary>
        public void SendClicked()
        {
            if (!IsEnabled || !StandInHost.Reaches(this)) return;
            if (Command?.CanExecute(CommandParameter) == true) Command.Execute(CommandParameter);
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class InputView : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.P<string, InputView>(nameof(Text), null, BindingMode.TwoWay,
            (b, o, n) => ((InputView)b).TextChanged?.Invoke(b, new TextChangedEventArgs((string?)o, (string?)n)));
        public static readonly BindableProperty PlaceholderProperty = BindableProperty.P<string, InputView>(nameof(Placeholder));
        public static readonly BindableProperty PlaceholderColorProperty = BindableProperty.P<Color, InputView>(nameof(PlaceholderColor));
        public static readonly BindableProperty TextColorProperty = BindableProperty.P<Color, InputView>(nameof(TextColor));
        public static readonly BindableProperty FontSizeProperty = BindableProperty.P<double, InputView>(nameof(FontSize), 14.0);
        public static readonly BindableProperty FontFamilyProperty = BindableProperty.P<string, InputView>(nameof(FontFamily));
        public static readonly BindableProperty FontAttributesProperty = BindableProperty.P<FontAttributes, InputView>(nameof(FontAttributes));
        public static readonly BindableProperty MaxLengthProperty = BindableProperty.P<int, InputView>(nameof(MaxLength), int.MaxValue);
        public static readonly BindableProperty KeyboardProperty = BindableProperty.P<Keyboard, InputView>(nameof(Keyboard), Keyboard.Default);
        public static readonly BindableProperty CursorPositionProperty = BindableProperty.P<int, InputView>(nameof(CursorPosition));
        public static readonly BindableProperty HorizontalTextAlignmentProperty = BindableProperty.P<TextAlignment, InputView>(nameof(HorizontalTextAlignment));
        public static readonly BindableProperty VerticalTextAlignmentProperty = BindableProperty.P<TextAlignment, InputView>(nameof(VerticalTextAlignment));
        public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public string? Placeholder { get => (string?)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
        public Color PlaceholderColor { get => (Color)GetValue(PlaceholderColorProperty); set => SetValue(PlaceholderColorProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public string? FontFamily { get => (string?)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public int MaxLength { get => (int)GetValue(MaxLengthProperty); set => SetValue(MaxLengthProperty, value); }
        public Keyboard Keyboard { get => (Keyboard)GetValue(KeyboardProperty); set => SetValue(KeyboardProperty, value); }
        public int CursorPosition { get => (int)GetValue(CursorPositionProperty); set => SetValue(CursorPositionProperty, value); }
        public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
        public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
        public event EventHandler<TextChangedEventArgs>? TextChanged;
        public event EventHandler? Completed;

        /// <summary>A user pressing Return.</summary>
        public void SendCompleted() { if (StandInHost.Reaches(this)) Completed?.Invoke(this, EventArgs.Empty); }
    }

    public class Entry : InputView { }
    public class Editor : InputView { }
    public class SearchBar : InputView { }

    public class Switch : View
    {
        public static readonly BindableProperty IsToggledProperty = BindableProperty.P<bool, Switch>(nameof(IsToggled), false, BindingMode.TwoWay,
            (b, _, n) => ((Switch)b).Toggled?.Invoke(b, new ToggledEventArgs((bool)n)));
        public static readonly BindableProperty OnColorProperty = BindableProperty.P<Color, Switch>(nameof(OnColor));
        public static readonly BindableProperty ThumbColorProperty = BindableProperty.P<Color, Switch>(nameof(ThumbColor));
        public bool IsToggled { get => (bool)GetValue(IsToggledProperty); set => SetValue(IsToggledProperty, value); }
        public Color OnColor { get => (Color)GetValue(OnColorProperty); set => SetValue(OnColorProperty, value); }
        public Color ThumbColor { get => (Color)GetValue(ThumbColorProperty); set => SetValue(ThumbColorProperty, value); }
        public event EventHandler<ToggledEventArgs>? Toggled;
    }

    public class CheckBox : View
    {
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.P<bool, CheckBox>(nameof(IsChecked), false, BindingMode.TwoWay,
            (b, _, n) => ((CheckBox)b).CheckedChanged?.Invoke(b, new CheckedChangedEventArgs((bool)n)));
        public static readonly BindableProperty ColorProperty = BindableProperty.P<Color, CheckBox>(nameof(Color));
        public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
        public event EventHandler<CheckedChangedEventArgs>? CheckedChanged;
    }

    public class RadioButton : View
    {
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.P<bool, RadioButton>(nameof(IsChecked), false, BindingMode.TwoWay,
            (b, _, n) => ((RadioButton)b).OnCheckedChanged((bool)n));
        public static readonly BindableProperty GroupNameProperty = BindableProperty.P<string, RadioButton>(nameof(GroupName));
        public static readonly BindableProperty ContentProperty = BindableProperty.P<object, RadioButton>(nameof(Content));
        public static readonly BindableProperty TextColorProperty = BindableProperty.P<Color, RadioButton>(nameof(TextColor));
        public static readonly BindableProperty FontSizeProperty = BindableProperty.P<double, RadioButton>(nameof(FontSize), 14.0);
        public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
        public string? GroupName { get => (string?)GetValue(GroupNameProperty); set => SetValue(GroupNameProperty, value); }
        public object? Content { get => GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public event EventHandler<CheckedChangedEventArgs>? CheckedChanged;

        void OnCheckedChanged(bool isChecked)
        {
            // Without a GroupName nothing is unchecked here, whereas MAUI also makes radio buttons
            // that share a parent mutually exclusive. Only named groups are enforced, searched
            // across the whole root reached through Parent.
            if (isChecked && GroupName != null)
            {
                // Only one button of a group (within the same root) stays checked.
                Element root = this;
                while (root.Parent != null) root = root.Parent;
                foreach (var other in Descendants(root).OfType<RadioButton>())
                    if (other != this && other.GroupName == GroupName) other.IsChecked = false;
            }
            CheckedChanged?.Invoke(this, new CheckedChangedEventArgs(isChecked));
        }

        static IEnumerable<Element> Descendants(Element e) => e.LogicalChildrenCore.SelectMany(c => Descendants(c).Prepend(c));
    }

    public class Slider : View
    {
        /// <summary>
        /// Changing Minimum or Maximum leaves Value as it is, unlike MAUI, which re-clamps Value
        /// into the new range. Here only a later set of Value is coerced.
        /// </summary>
        public static readonly BindableProperty MinimumProperty = BindableProperty.P<double, Slider>(nameof(Minimum));
        public static readonly BindableProperty MaximumProperty = BindableProperty.P<double, Slider>(nameof(Maximum), 1.0);
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(double), typeof(Slider), 0.0, BindingMode.TwoWay,
            coerceValue: (b, v) => Math.Clamp((double)v, ((Slider)b).Minimum, Math.Max(((Slider)b).Minimum, ((Slider)b).Maximum)),
            propertyChanged: (b, o, n) => ((Slider)b).ValueChanged?.Invoke(b, new ValueChangedEventArgs((double)o, (double)n)));
        public static readonly BindableProperty MinimumTrackColorProperty = BindableProperty.P<Color, Slider>(nameof(MinimumTrackColor));
        public static readonly BindableProperty MaximumTrackColorProperty = BindableProperty.P<Color, Slider>(nameof(MaximumTrackColor));
        public static readonly BindableProperty ThumbColorProperty = BindableProperty.P<Color, Slider>(nameof(ThumbColor));
        public Slider() { }
        /// <summary>
        /// Unlike MAUI, which throws ArgumentOutOfRangeException when min is not below max, this
        /// constructor accepts any pair. With min above max the coercion pins Value to min:
        /// Slider(5, 2, 3) sets Maximum 2, then Minimum 5, then coerces 3 into 5 through 5, giving
        /// 5.
        /// </summary>
        public Slider(double min, double max, double val) { Maximum = max; Minimum = min; Value = val; }
        public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
        public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public Color MinimumTrackColor { get => (Color)GetValue(MinimumTrackColorProperty); set => SetValue(MinimumTrackColorProperty, value); }
        public Color MaximumTrackColor { get => (Color)GetValue(MaximumTrackColorProperty); set => SetValue(MaximumTrackColorProperty, value); }
        public Color ThumbColor { get => (Color)GetValue(ThumbColorProperty); set => SetValue(ThumbColorProperty, value); }
        public event EventHandler<ValueChangedEventArgs>? ValueChanged;
        public event EventHandler? DragCompleted;

        /// <summary>A user's drag of the thumb through the values given, then its release.</summary>
        public void SendDrag(params double[] values)
        {
            if (!StandInHost.Reaches(this)) return;
            foreach (var value in values) Value = value;
            DragCompleted?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ProgressBar : View
    {
        public static readonly BindableProperty ProgressProperty = BindableProperty.P<double, ProgressBar>(nameof(Progress));
        public static readonly BindableProperty ProgressColorProperty = BindableProperty.P<Color, ProgressBar>(nameof(ProgressColor));
        /// <summary>
        /// Clamping happens only in this setter, so SetValue(ProgressProperty, 2) stores 2, whereas
        /// MAUI clamps to 0 through 1 through the property's coercion on every path.
        /// </summary>
        public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, Math.Clamp(value, 0, 1)); }
        public Color ProgressColor { get => (Color)GetValue(ProgressColorProperty); set => SetValue(ProgressColorProperty, value); }
    }

    public class ActivityIndicator : View
    {
        public static readonly BindableProperty IsRunningProperty = BindableProperty.P<bool, ActivityIndicator>(nameof(IsRunning));
        public static readonly BindableProperty ColorProperty = BindableProperty.P<Color, ActivityIndicator>(nameof(Color));
        public bool IsRunning { get => (bool)GetValue(IsRunningProperty); set => SetValue(IsRunningProperty, value); }
        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    }

    public class BoxView : View
    {
        public static readonly BindableProperty ColorProperty = BindableProperty.P<Color, BoxView>(nameof(Color));
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.P<CornerRadius, BoxView>(nameof(CornerRadius));
        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
        public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    }

    public class Image : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.P<ImageSource, Image>(nameof(Source));
        public static readonly BindableProperty AspectProperty = BindableProperty.P<Aspect, Image>(nameof(Aspect));
        public ImageSource? Source { get => (ImageSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
        public Aspect Aspect { get => (Aspect)GetValue(AspectProperty); set => SetValue(AspectProperty, value); }
    }

    public abstract class ImageSource : Element
    {
        public virtual bool IsEmpty => false;
        public static ImageSource FromFile(string file) => new FileImageSource { File = file };
        public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Stream = _ => Task.FromResult(stream()) };
        /// <summary>
        /// Every string becomes a FileImageSource here, whereas MAUI turns an absolute URI whose
        /// scheme is not file into a UriImageSource.
        /// </summary>
        public static implicit operator ImageSource(string source) => FromFile(source);
    }

    public sealed class FileImageSource : ImageSource
    {
        public string? File { get; set; }
        public override bool IsEmpty => string.IsNullOrEmpty(File);
        public override string ToString() => $"File: {File}";
    }

    public sealed class StreamImageSource : ImageSource
    {
        public Func<CancellationToken, Task<Stream>>? Stream { get; set; }
        public override bool IsEmpty => Stream == null;
    }

    public class GraphicsView : View
    {
        public static readonly BindableProperty DrawableProperty = BindableProperty.P<IDrawable, GraphicsView>(nameof(Drawable));
        public IDrawable? Drawable { get => (IDrawable?)GetValue(DrawableProperty); set => SetValue(DrawableProperty, value); }
        /// <summary>Nothing is drawn here; a host can count the requests.</summary>
        public int InvalidateCount { get; private set; }
        public void Invalidate() => InvalidateCount++;
    }

    public abstract class WebViewSource : BindableObject
    {
        public static implicit operator WebViewSource(Uri url) => new UrlWebViewSource { Url = url.AbsoluteUri };
    }

    public sealed class UrlWebViewSource : WebViewSource
    {
        public string? Url { get; set; }
    }

    public enum WebNavigationEvent { Back = 1, Forward, NewPage, Refresh }
    public enum WebNavigationResult { Success = 1, Cancel, Timeout, Failure }

    public class WebNavigationEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url) : EventArgs
    {
        public WebNavigationEvent NavigationEvent { get; } = navigationEvent;
        public WebViewSource Source { get; } = source;
        public string Url { get; } = url;
    }

    public class WebNavigatingEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url)
        : WebNavigationEventArgs(navigationEvent, source, url)
    {
        public bool Cancel { get; set; }
    }

    public class WebNavigatedEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url, WebNavigationResult result)
        : WebNavigationEventArgs(navigationEvent, source, url)
    {
        public WebNavigationResult Result { get; } = result;
    }

    /// <summary>Loads nothing; a host acting as the browser reports pages with SendNavigating / SendNavigated.</summary>
    public class WebView : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.P<WebViewSource, WebView>(nameof(Source));
        public WebViewSource? Source { get => (WebViewSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
        public event EventHandler<WebNavigatingEventArgs>? Navigating;
        public event EventHandler<WebNavigatedEventArgs>? Navigated;
        public void SendNavigating(WebNavigatingEventArgs args) => Navigating?.Invoke(this, args);
        public void SendNavigated(WebNavigatedEventArgs args) => Navigated?.Invoke(this, args);
    }

    public class Picker : View
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.P<string, Picker>(nameof(Title));
        public static readonly BindableProperty TextColorProperty = BindableProperty.P<Color, Picker>(nameof(TextColor));
        public static readonly BindableProperty FontSizeProperty = BindableProperty.P<double, Picker>(nameof(FontSize), 14.0);
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.P<IList, Picker>(nameof(ItemsSource), null, BindingMode.OneWay, (b, _, _) => ((Picker)b).ItemsChanged());
        /// <summary>
        /// SelectedIndex is not coerced here. Setting 7 on a three-item picker keeps 7, and
        /// IndexChanged sets SelectedItem to null, whereas MAUI clamps the index to -1 through
        /// Count - 1. Only assigning ItemsSource re-clamps it, through ItemsChanged.
        /// </summary>
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.P<int, Picker>(nameof(SelectedIndex), -1, BindingMode.TwoWay, (b, _, _) => ((Picker)b).IndexChanged());
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.P<object, Picker>(nameof(SelectedItem), null, BindingMode.TwoWay,
            (b, _, n) => { var p = (Picker)b; if (!Equals(p.ItemAt(p.SelectedIndex), n)) p.SelectedIndex = p.ItemsSource?.IndexOf(n) ?? p.Items.IndexOf(n as string ?? ""); });
        public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public IList? ItemsSource { get => (IList?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
        public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        /// <summary>
        /// Items is a plain List, so adding or removing entries raises nothing and leaves
        /// SelectedIndex and SelectedItem alone. In MAUI, changes to Items and to an observable
        /// ItemsSource update the selection.
        /// </summary>
        public IList<string> Items { get; } = new List<string>();
        public event EventHandler? SelectedIndexChanged;

        object? ItemAt(int i) => ItemsSource != null ? (i >= 0 && i < ItemsSource.Count ? ItemsSource[i] : null) : (i >= 0 && i < Items.Count ? Items[i] : null);

        void ItemsChanged()
        {
            SelectedIndex = Math.Clamp(SelectedIndex, -1, (ItemsSource?.Count ?? Items.Count) - 1);
            SetValue(SelectedItemProperty, ItemAt(SelectedIndex));
        }

        void IndexChanged()
        {
            SetValue(SelectedItemProperty, ItemAt(SelectedIndex));
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class SelectionChangedEventArgs(IReadOnlyList<object> previousSelection, IReadOnlyList<object> currentSelection) : EventArgs
    {
        public IReadOnlyList<object> PreviousSelection { get; } = previousSelection;
        public IReadOnlyList<object> CurrentSelection { get; } = currentSelection;
    }

    public class LinearItemsLayout : BindableObject
    {
        public ItemsLayoutOrientation Orientation { get; set; }
        public double ItemSpacing { get; set; }
    }

    /// <summary>Keeps items and selection; item views are not realized (no layout).</summary>
    public class CollectionView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.P<IEnumerable, CollectionView>(nameof(ItemsSource));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.P<DataTemplate, CollectionView>(nameof(ItemTemplate));
        public static readonly BindableProperty ItemsLayoutProperty = BindableProperty.P<LinearItemsLayout, CollectionView>(nameof(ItemsLayout));
        public static readonly BindableProperty SelectionModeProperty = BindableProperty.P<SelectionMode, CollectionView>(nameof(SelectionMode));
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.P<object, CollectionView>(nameof(SelectedItem), null, BindingMode.TwoWay,
            (b, o, n) => ((CollectionView)b).SelectionChanged?.Invoke(b, new SelectionChangedEventArgs(o == null ? [] : [o], n == null ? [] : [n])));
        public IEnumerable? ItemsSource { get => (IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate? ItemTemplate { get => (DataTemplate?)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public LinearItemsLayout? ItemsLayout { get => (LinearItemsLayout?)GetValue(ItemsLayoutProperty); set => SetValue(ItemsLayoutProperty, value); }
        public SelectionMode SelectionMode { get => (SelectionMode)GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }
        public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public event EventHandler<SelectionChangedEventArgs>? SelectionChanged;

        /// <summary>A user's tap on an item: it becomes the selected item.</summary>
        public void SendSelected(object? item) { if (StandInHost.Reaches(this)) SelectedItem = item; }
    }

    public class DataTemplate
    {
        readonly Func<object> _loadTemplate;
        public DataTemplate(Func<object> loadTemplate) => _loadTemplate = loadTemplate;
        public object CreateContent() => _loadTemplate();
    }

    // ----- gestures -----
    public interface IGestureRecognizer { }
    public class GestureRecognizer : Element, IGestureRecognizer { }

    public class TappedEventArgs(object? parameter) : EventArgs
    {
        internal Point? Position;
        public object? Parameter { get; } = parameter;
        /// <summary>The point given by the host with SendTapped (no layout, so it is not translated).</summary>
        public Point? GetPosition(Element? relativeTo) => Position;
    }

    public class TapGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.P<ICommand, TapGestureRecognizer>(nameof(Command));
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.P<object, TapGestureRecognizer>(nameof(CommandParameter));
        public ICommand? Command { get => (ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object? CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public event EventHandler<TappedEventArgs>? Tapped;

        /// <summary>A user's tap on <paramref name="sender"/> (the view that carries this recognizer).</summary>
        public void SendTapped(View sender, Point? position = null)
        {
            if (!StandInHost.Reaches(sender)) return;
            // Tapped is raised before Command runs, whereas MAUI runs the Command first and then
            // raises Tapped.
            Tapped?.Invoke(sender, new TappedEventArgs(CommandParameter) { Position = position });
            if (Command?.CanExecute(CommandParameter) == true) Command.Execute(CommandParameter);
        }
    }

    public class PanUpdatedEventArgs(GestureStatus type, int gestureId, double totalx, double totaly) : EventArgs
    {
        public PanUpdatedEventArgs(GestureStatus type, int gestureId) : this(type, gestureId, 0, 0) { }
        public GestureStatus StatusType { get; } = type;
        public int GestureId { get; } = gestureId;
        public double TotalX { get; } = totalx;
        public double TotalY { get; } = totaly;
    }

    public class PanGestureRecognizer : GestureRecognizer
    {
        public event EventHandler<PanUpdatedEventArgs>? PanUpdated;
        public void SendPan(View sender, GestureStatus status, double totalX = 0, double totalY = 0)
        {
            if (StandInHost.Reaches(sender)) PanUpdated?.Invoke(sender, new PanUpdatedEventArgs(status, 1, totalX, totalY));
        }
    }

    public class PointerEventArgs : EventArgs
    {
        internal Point? Position;
        /// <summary>
        /// relativeTo is ignored, as in TappedEventArgs, whereas MAUI returns the point in the
        /// coordinates of the element passed.
        /// </summary>
        public Point? GetPosition(Element? relativeTo) => Position;
    }

    public class PointerGestureRecognizer : GestureRecognizer
    {
        public event EventHandler<PointerEventArgs>? PointerEntered, PointerExited;
        public void SendPointerEntered(View sender, Point? position = null) { if (StandInHost.Reaches(sender)) PointerEntered?.Invoke(sender, new PointerEventArgs { Position = position }); }
        public void SendPointerExited(View sender, Point? position = null) { if (StandInHost.Reaches(sender)) PointerExited?.Invoke(sender, new PointerEventArgs { Position = position }); }
    }

    public static class ToolTipProperties
    {
        public static readonly BindableProperty TextProperty = BindableProperty.CreateAttached("Text", typeof(object), typeof(ToolTipProperties));
        public static object GetText(BindableObject bindable) => bindable.GetValue(TextProperty);
        public static void SetText(BindableObject bindable, object value) => bindable.SetValue(TextProperty, value);
    }

    // ----- brushes and shadow -----
    public abstract class Brush : Element
    {
        public virtual bool IsEmpty => false;
        public static implicit operator Brush(Color color) => new SolidColorBrush(color);
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) => Color = color;
        public Color? Color { get; set; }
        public override bool IsEmpty => Color == null;
        public override bool Equals(object? obj) => obj is SolidColorBrush b && Equals(Color, b.Color);
        public override int GetHashCode() => Color?.GetHashCode() ?? 0;
    }

    public sealed class GradientStop : Element
    {
        public Color? Color { get; set; }
        public float Offset { get; set; }
    }

    [ContentProperty(nameof(GradientStops))]
    public class LinearGradientBrush : Brush
    {
        public IList<GradientStop> GradientStops { get; } = new List<GradientStop>();
        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; } = new(1, 1);
    }

    public class Shadow : Element
    {
        public Brush? Brush { get; set; }
        public Point Offset { get; set; }
        public float Radius { get; set; } = 10;
        public float Opacity { get; set; } = 1;
    }
}

namespace Microsoft.Maui.Controls.Shapes
{
    public sealed class DoubleCollection : ObservableCollection<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(double[] values) : base(values) { }
        public static implicit operator DoubleCollection(double[] d) => new(d);
    }

    public abstract class Shape : View, IShape
    {
        public static readonly BindableProperty FillProperty = BindableProperty.P<Brush, Shape>(nameof(Fill));
        public static readonly BindableProperty StrokeProperty = BindableProperty.P<Brush, Shape>(nameof(Stroke));
        public static readonly BindableProperty StrokeThicknessProperty = BindableProperty.P<double, Shape>(nameof(StrokeThickness), 1.0);
        public static readonly BindableProperty StrokeDashArrayProperty = BindableProperty.P<DoubleCollection, Shape>(nameof(StrokeDashArray));
        public Brush? Fill { get => (Brush?)GetValue(FillProperty); set => SetValue(FillProperty, value); }
        public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
        public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
        public DoubleCollection? StrokeDashArray { get => (DoubleCollection?)GetValue(StrokeDashArrayProperty); set => SetValue(StrokeDashArrayProperty, value); }
        /// <summary>
        /// Every shape here returns an empty path, whereas MAUI's Rectangle, Ellipse,
        /// RoundRectangle and Line each build their outline for the given bounds.
        /// </summary>
        public virtual PathF PathForBounds(Rect bounds) => new();
    }

    public sealed class Rectangle : Shape { }
    public sealed class Ellipse : Shape { }

    public sealed class RoundRectangle : Shape
    {
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.P<CornerRadius, RoundRectangle>(nameof(CornerRadius));
        public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    }

    public sealed class Line : Shape
    {
        public static readonly BindableProperty X1Property = BindableProperty.P<double, Line>(nameof(X1));
        public static readonly BindableProperty Y1Property = BindableProperty.P<double, Line>(nameof(Y1));
        public static readonly BindableProperty X2Property = BindableProperty.P<double, Line>(nameof(X2));
        public static readonly BindableProperty Y2Property = BindableProperty.P<double, Line>(nameof(Y2));
        public double X1 { get => (double)GetValue(X1Property); set => SetValue(X1Property, value); }
        public double Y1 { get => (double)GetValue(Y1Property); set => SetValue(Y1Property, value); }
        public double X2 { get => (double)GetValue(X2Property); set => SetValue(X2Property, value); }
        public double Y2 { get => (double)GetValue(Y2Property); set => SetValue(Y2Property, value); }
    }
}
