// Stand-in for .NET MAUI (Microsoft.Maui.Controls): the bindable property store, bindings, resources and
// styles, and the Element / VisualElement / View base classes. Values are stored and change notifications
// raised; BindingContext flows from parent to children; there is no layout pass and no drawing.
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls
{
    public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }
    public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);
    public delegate void BindingPropertyChangingDelegate(BindableObject bindable, object oldValue, object newValue);
    public delegate bool ValidateValueDelegate(BindableObject bindable, object value);
    public delegate object CoerceValueDelegate(BindableObject bindable, object value);
    public delegate object CreateDefaultValueDelegate(BindableObject bindable);

    public sealed class BindableProperty
    {
        public string PropertyName { get; private init; } = "";
        public Type ReturnType { get; private init; } = typeof(object);
        public Type DeclaringType { get; private init; } = typeof(object);
        public object? DefaultValue { get; private init; }
        public BindingMode DefaultBindingMode { get; private init; }
        internal ValidateValueDelegate? Validate;
        internal BindingPropertyChangedDelegate? Changed;
        internal BindingPropertyChangingDelegate? Changing;
        internal CoerceValueDelegate? Coerce;
        internal CreateDefaultValueDelegate? DefaultCreator;

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object? defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate? validateValue = null,
            BindingPropertyChangedDelegate? propertyChanged = null, BindingPropertyChangingDelegate? propertyChanging = null,
            CoerceValueDelegate? coerceValue = null, CreateDefaultValueDelegate? defaultValueCreator = null) => new()
        {
            PropertyName = propertyName, ReturnType = returnType, DeclaringType = declaringType,
            DefaultValue = defaultValue ?? (returnType.IsValueType ? Activator.CreateInstance(returnType) : null),
            DefaultBindingMode = defaultBindingMode == BindingMode.Default ? BindingMode.OneWay : defaultBindingMode,
            Validate = validateValue, Changed = propertyChanged, Changing = propertyChanging, Coerce = coerceValue, DefaultCreator = defaultValueCreator,
        };

        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object? defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate? validateValue = null,
            BindingPropertyChangedDelegate? propertyChanged = null, BindingPropertyChangingDelegate? propertyChanging = null,
            CoerceValueDelegate? coerceValue = null, CreateDefaultValueDelegate? defaultValueCreator = null)
            => Create(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, propertyChanging, coerceValue, defaultValueCreator);

        // Short form used inside the stand-in.
        internal static BindableProperty P<TValue, TOwner>(string name, object? def = null, BindingMode mode = BindingMode.OneWay, BindingPropertyChangedDelegate? changed = null)
            => Create(name, typeof(TValue), typeof(TOwner), def, mode, propertyChanged: changed);
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        public static readonly BindableProperty BindingContextProperty = BindableProperty.P<object, BindableObject>(nameof(BindingContext));
        readonly Dictionary<BindableProperty, object?> _values = new();
        Dictionary<object, BindingExpression>? _bindings;
        object? _context, _inheritedContext;
        bool _contextSet;

        public event PropertyChangedEventHandler? PropertyChanged;

        public IDispatcher Dispatcher => Dispatching.Dispatcher.Main;

        public object? BindingContext
        {
            get => _contextSet ? _context : _inheritedContext;
            set { var old = BindingContext; _context = value; _contextSet = true; if (!ReferenceEquals(old, value)) ContextChanged(); }
        }

        internal void SetInheritedBindingContext(object? context)
        {
            if (_contextSet || ReferenceEquals(_inheritedContext, context)) return;
            _inheritedContext = context;
            ContextChanged();
        }

        void ContextChanged()
        {
            if (_bindings != null)
                foreach (var b in _bindings.Values.ToList()) b.Apply();
            OnBindingContextChanged();
        }

        protected virtual void OnBindingContextChanged() => OnPropertyChanged(nameof(BindingContext));

        public object GetValue(BindableProperty property)
        {
            if (_values.TryGetValue(property, out var v)) return v!;
            if (property == BindingContextProperty) return BindingContext!;
            if (property.DefaultCreator != null) return (_values[property] = property.DefaultCreator(this))!;
            return property.DefaultValue!;
        }

        /// <summary>
        /// In this stub, a local SetValue keeps every binding, so the next change at the source
        /// overwrites the value. MAUI instead removes a OneWay or OneTime binding when its target
        /// property is set locally, and keeps TwoWay bindings.
        /// </summary>
        public void SetValue(BindableProperty property, object? value)
        {
            if (property == BindingContextProperty) { BindingContext = value; return; }
            SetValueCore(property, value, false);
        }

        internal void SetValueCore(BindableProperty property, object? value, bool fromBinding)
        {
            value = TypeConversion.Convert(value, property.ReturnType);
            if (property.Coerce != null) value = property.Coerce(this, value!);
            if (property.Validate != null && !property.Validate(this, value!))
                throw new ArgumentException($"Value is an invalid value for {property.PropertyName}", nameof(value));
            var old = GetValue(property);
            if (Equals(old, value)) { _values[property] = value; return; }
            property.Changing?.Invoke(this, old, value!);
            _values[property] = value;
            OnPropertyChanged(property.PropertyName);
            property.Changed?.Invoke(this, old, value!);
            if (!fromBinding && _bindings != null && _bindings.TryGetValue(property, out var b)) b.TargetChanged(value);
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
            => AddBinding(targetProperty, targetProperty.ReturnType, v => SetValueCore(targetProperty, v, true), binding, targetProperty.DefaultBindingMode);

        // Bindings set by XAML on plain CLR properties are keyed by the PropertyInfo.
        internal void AddBinding(object key, Type targetType, Action<object?> setTarget, BindingBase binding, BindingMode defaultMode)
        {
            _bindings ??= new();
            if (_bindings.Remove(key, out var old)) old.Detach();
            // The cast makes SetBinding throw InvalidCastException for any BindingBase other than
            // Binding, whereas MAUI also accepts other kinds, such as MultiBinding.
            var expr = new BindingExpression(this, targetType, setTarget, (Binding)binding, defaultMode);
            _bindings[key] = expr;
            expr.Apply();
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; }
        public string? StringFormat { get; set; }
    }

    public sealed class Binding : BindingBase
    {
        public Binding() { }
        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter? converter = null,
            object? converterParameter = null, string? stringFormat = null, object? source = null)
        {
            Path = path; Mode = mode; Converter = converter; ConverterParameter = converterParameter; StringFormat = stringFormat; Source = source;
        }
        public string Path { get; set; } = ".";
        public object? Source { get; set; }
        public IValueConverter? Converter { get; set; }
        public object? ConverterParameter { get; set; }
    }

    public interface IValueConverter
    {
        object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);
        object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture);
    }

    sealed class BindingExpression
    {
        readonly BindableObject _target;
        readonly Type _targetType;
        readonly Action<object?> _set;
        readonly Binding _binding;
        readonly BindingMode _mode;
        readonly List<(INotifyPropertyChanged Source, PropertyChangedEventHandler Handler)> _subscriptions = new();
        object? _leafObject;
        PropertyInfo? _leafProperty;

        public BindingExpression(BindableObject target, Type targetType, Action<object?> set, Binding binding, BindingMode defaultMode)
        {
            _target = target; _targetType = targetType; _set = set; _binding = binding;
            _mode = binding.Mode == BindingMode.Default ? defaultMode : binding.Mode;
        }

        public void Apply()
        {
            Detach();
            object? value = _binding.Source ?? _target.BindingContext;
            // In this stub, a null source, a null step or an unknown property name ends Apply and
            // leaves the target at its old value. MAUI instead sets the binding's FallbackValue or
            // the property's default value.
            if (value == null) return;
            var parts = _binding.Path is null or "" or "." ? Array.Empty<string>() : _binding.Path.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                if (value == null) return;
                if (value is INotifyPropertyChanged npc && _mode != BindingMode.OneTime)
                {
                    PropertyChangedEventHandler h = (_, e) => { if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == part) Apply(); };
                    npc.PropertyChanged += h;
                    _subscriptions.Add((npc, h));
                }
                // Indexer steps such as Items[0] are not parsed here, so such a path finds no
                // property and stops; MAUI bindings resolve indexer paths.
                var pi = value.GetType().GetProperties().FirstOrDefault(p => p.Name == part && p.GetIndexParameters().Length == 0);
                if (pi == null) return;
                _leafObject = value; _leafProperty = pi;
                value = pi.GetValue(value);
            }
            if (_mode == BindingMode.OneWayToSource) return;
            if (_binding.Converter != null)
                value = _binding.Converter.Convert(value, _targetType, _binding.ConverterParameter, CultureInfo.CurrentUICulture);
            if (_binding.StringFormat != null) value = string.Format(CultureInfo.CurrentCulture, _binding.StringFormat, value);
            _set(value);
        }

        public void TargetChanged(object? value)
        {
            if (_mode is not (BindingMode.TwoWay or BindingMode.OneWayToSource) || _leafProperty is not { CanWrite: true }) return;
            if (_binding.Converter != null)
                value = _binding.Converter.ConvertBack(value, _leafProperty.PropertyType, _binding.ConverterParameter, CultureInfo.CurrentUICulture);
            try { value = TypeConversion.Convert(value, _leafProperty.PropertyType); }
            catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException) { return; } // as MAUI: the source stays unchanged
            _leafProperty.SetValue(_leafObject, value);
        }

        public void Detach()
        {
            foreach (var (s, h) in _subscriptions) s.PropertyChanged -= h;
            _subscriptions.Clear();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    /// <summary>A list that makes its items children of an owner element (sets Parent on add, clears it on remove).</summary>
    public class ElementCollection<T> : Collection<T>
    {
        readonly Element _owner;
        internal ElementCollection(Element owner) => _owner = owner;
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); _owner.Adopt(item as Element); }
        protected override void SetItem(int index, T item) { _owner.Release(this[index] as Element); base.SetItem(index, item); _owner.Adopt(item as Element); }
        protected override void RemoveItem(int index) { _owner.Release(this[index] as Element); base.RemoveItem(index); }
        protected override void ClearItems() { foreach (var i in this) _owner.Release(i as Element); base.ClearItems(); }
    }

    public class Element : BindableObject, IElement
    {
        Element? _parent;
        internal Dictionary<string, object>? NameScope;
        internal bool IsLoadedCore;

        public Element? Parent
        {
            get => _parent;
            set
            {
                if (ReferenceEquals(_parent, value)) return;
                _parent = value;
                SetInheritedBindingContext(value?.BindingContext);
                OnParentSet();
                SetLoaded(value?.IsLoadedCore == true);
            }
        }
        IElement? IElement.Parent => Parent;
        public IElementHandler? Handler { get; set; }
        public string? ClassId { get; set; }

        protected virtual void OnParentSet() { }

        /// <summary>The logical children (content, layout children, gesture recognizers, ...).</summary>
        internal virtual IEnumerable<Element> LogicalChildrenCore => Enumerable.Empty<Element>();

        internal void Adopt(Element? child) { if (child != null) child.Parent = this; }
        internal void Release(Element? child) { if (child != null && ReferenceEquals(child.Parent, this)) child.Parent = null; }

        protected override void OnBindingContextChanged()
        {
            foreach (var child in LogicalChildrenCore) child.SetInheritedBindingContext(BindingContext);
            base.OnBindingContextChanged();
        }

        public object? FindByName(string name)
        {
            for (Element? e = this; e != null; e = e.Parent)
                if (e.NameScope != null) return e.NameScope.TryGetValue(name, out var found) ? found : null;
            return null;
        }

        internal void SetLoaded(bool loaded)
        {
            if (IsLoadedCore == loaded) return;
            IsLoadedCore = loaded;
            foreach (var child in LogicalChildrenCore.ToList()) child.SetLoaded(loaded);
            OnLoadedChanged();
        }

        internal virtual void OnLoadedChanged() { }
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name) => (T)element.FindByName(name)!;
    }

    public enum LayoutAlignment { Start, Center, End, Fill }

    public readonly record struct LayoutOptions(LayoutAlignment Alignment, bool Expands)
    {
        public static readonly LayoutOptions Start = new(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new(LayoutAlignment.Fill, true);
    }

    public class VisualElement : Element
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.P<bool, VisualElement>(nameof(IsVisible), true);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.P<bool, VisualElement>(nameof(IsEnabled), true);
        public static readonly BindableProperty OpacityProperty = BindableProperty.P<double, VisualElement>(nameof(Opacity), 1.0);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.P<Color, VisualElement>(nameof(BackgroundColor));
        public static readonly BindableProperty BackgroundProperty = BindableProperty.P<Brush, VisualElement>(nameof(Background));
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.P<double, VisualElement>(nameof(WidthRequest), -1.0);
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.P<double, VisualElement>(nameof(HeightRequest), -1.0);
        public static readonly BindableProperty MaximumHeightRequestProperty = BindableProperty.P<double, VisualElement>(nameof(MaximumHeightRequest), double.PositiveInfinity);
        /// <summary>
        /// In this stub, X, Y, Width, Height and IsFocused are ordinary bindable properties, so
        /// SetValue on them is accepted. In MAUI they are read-only, and SetValue on them throws
        /// InvalidOperationException.
        /// </summary>
        public static readonly BindableProperty XProperty = BindableProperty.P<double, VisualElement>(nameof(X));
        public static readonly BindableProperty YProperty = BindableProperty.P<double, VisualElement>(nameof(Y));
        public static readonly BindableProperty WidthProperty = BindableProperty.P<double, VisualElement>(nameof(Width), -1.0);
        public static readonly BindableProperty HeightProperty = BindableProperty.P<double, VisualElement>(nameof(Height), -1.0);
        public static readonly BindableProperty RotationProperty = BindableProperty.P<double, VisualElement>(nameof(Rotation));
        public static readonly BindableProperty AnchorXProperty = BindableProperty.P<double, VisualElement>(nameof(AnchorX), 0.5);
        public static readonly BindableProperty AnchorYProperty = BindableProperty.P<double, VisualElement>(nameof(AnchorY), 0.5);
        public static readonly BindableProperty TranslationXProperty = BindableProperty.P<double, VisualElement>(nameof(TranslationX));
        public static readonly BindableProperty TranslationYProperty = BindableProperty.P<double, VisualElement>(nameof(TranslationY));
        public static readonly BindableProperty ScaleProperty = BindableProperty.P<double, VisualElement>(nameof(Scale), 1.0);
        public static readonly BindableProperty InputTransparentProperty = BindableProperty.P<bool, VisualElement>(nameof(InputTransparent));
        public static readonly BindableProperty CascadeInputTransparentProperty = BindableProperty.P<bool, VisualElement>(nameof(CascadeInputTransparent), true);
        public static readonly BindableProperty ZIndexProperty = BindableProperty.P<int, VisualElement>(nameof(ZIndex));
        public static readonly BindableProperty ShadowProperty = BindableProperty.P<Shadow, VisualElement>(nameof(Shadow));
        public static readonly BindableProperty IsFocusedProperty = BindableProperty.P<bool, VisualElement>(nameof(IsFocused));
        public static readonly BindableProperty StyleProperty = BindableProperty.P<Style, VisualElement>(nameof(Style), changed: (b, _, n) => (n as Style)?.Apply(b));

        ResourceDictionary? _resources;

        /// <summary>
        /// This stub applies only implicit styles from Application.Current.Resources, and only
        /// once, at construction. MAUI also finds implicit styles in the resources of the element
        /// and its ancestors, and applies them when the element joins the tree.
        /// </summary>
        public VisualElement() => Application.Current?.Resources.ImplicitStyleFor(GetType())?.Apply(this);

        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public double Opacity { get => (double)GetValue(OpacityProperty); set => SetValue(OpacityProperty, value); }
        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        public Brush Background { get => (Brush)GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
        public double WidthRequest { get => (double)GetValue(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }
        public double HeightRequest { get => (double)GetValue(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
        public double MaximumHeightRequest { get => (double)GetValue(MaximumHeightRequestProperty); set => SetValue(MaximumHeightRequestProperty, value); }
        public double X => (double)GetValue(XProperty);
        public double Y => (double)GetValue(YProperty);
        public double Width => (double)GetValue(WidthProperty);
        public double Height => (double)GetValue(HeightProperty);
        public Rect Bounds => new(X, Y, Width, Height);
        public double Rotation { get => (double)GetValue(RotationProperty); set => SetValue(RotationProperty, value); }
        public double AnchorX { get => (double)GetValue(AnchorXProperty); set => SetValue(AnchorXProperty, value); }
        public double AnchorY { get => (double)GetValue(AnchorYProperty); set => SetValue(AnchorYProperty, value); }
        public double TranslationX { get => (double)GetValue(TranslationXProperty); set => SetValue(TranslationXProperty, value); }
        public double TranslationY { get => (double)GetValue(TranslationYProperty); set => SetValue(TranslationYProperty, value); }
        public double Scale { get => (double)GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }
        public bool InputTransparent { get => (bool)GetValue(InputTransparentProperty); set => SetValue(InputTransparentProperty, value); }
        public bool CascadeInputTransparent { get => (bool)GetValue(CascadeInputTransparentProperty); set => SetValue(CascadeInputTransparentProperty, value); }
        public int ZIndex { get => (int)GetValue(ZIndexProperty); set => SetValue(ZIndexProperty, value); }
        public Shadow Shadow { get => (Shadow)GetValue(ShadowProperty); set => SetValue(ShadowProperty, value); }
        public bool IsFocused => (bool)GetValue(IsFocusedProperty);
        public Style Style { get => (Style)GetValue(StyleProperty); set => SetValue(StyleProperty, value); }
        public ResourceDictionary Resources { get => _resources ??= new(); set => _resources = value; }
        public bool IsLoaded => IsLoadedCore;

        public event EventHandler? SizeChanged, Loaded, Unloaded;
        public event EventHandler<FocusEventArgs>? Unfocused;

        /// <summary>Places the element (there is no layout pass: a host or test calls this to give it a size).</summary>
        public void Layout(Rect bounds)
        {
            var sized = bounds.Width != Width || bounds.Height != Height;
            SetValue(XProperty, bounds.X); SetValue(YProperty, bounds.Y);
            SetValue(WidthProperty, bounds.Width); SetValue(HeightProperty, bounds.Height);
            if (sized) SizeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// In this stub, Focus always sets IsFocused and returns true, even with no Handler, and
        /// raises no Focused event. In MAUI, Focus returns whether focus was taken and raises
        /// Focused.
        /// </summary>
        public bool Focus()
        {
            SetValue(IsFocusedProperty, true);
            return true;
        }

        public void Unfocus()
        {
            if (!IsFocused) return;
            SetValue(IsFocusedProperty, false);
            Unfocused?.Invoke(this, new FocusEventArgs(this, false));
        }

        /// <summary>Nothing is measured here.</summary>
        public void InvalidateMeasure() { }

        internal override void OnLoadedChanged() => (IsLoadedCore ? Loaded : Unloaded)?.Invoke(this, EventArgs.Empty);
    }

    public class View : VisualElement, IView
    {
        public static readonly BindableProperty MarginProperty = BindableProperty.P<Thickness, View>(nameof(Margin));
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.P<LayoutOptions, View>(nameof(HorizontalOptions), LayoutOptions.Fill);
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.P<LayoutOptions, View>(nameof(VerticalOptions), LayoutOptions.Fill);

        public View() => GestureRecognizers = new ElementCollection<IGestureRecognizer>(this);

        public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }
        public LayoutOptions HorizontalOptions { get => (LayoutOptions)GetValue(HorizontalOptionsProperty); set => SetValue(HorizontalOptionsProperty, value); }
        public LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty); set => SetValue(VerticalOptionsProperty, value); }
        public IList<IGestureRecognizer> GestureRecognizers { get; }

        internal override IEnumerable<Element> LogicalChildrenCore => GestureRecognizers.OfType<Element>();
    }

    public class ResourceDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        readonly Dictionary<string, object> _items = new();
        public ICollection<ResourceDictionary> MergedDictionaries { get; } = new List<ResourceDictionary>();
        public Uri? Source { get; set; }
        public object this[string key]
        {
            get => TryGetValue(key, out var v) ? v : throw new KeyNotFoundException($"The resource '{key}' is not present in the dictionary.");
            set => _items[key] = value;
        }
        public int Count => _items.Count;
        public IEnumerable<string> Keys => _items.Keys;
        public void Add(string key, object value) => _items.Add(key, value);
        public void Add(Style implicitStyle) => _items[implicitStyle.TargetType.FullName!] = implicitStyle;
        public void Add(ResourceDictionary mergedResourceDictionary) => MergedDictionaries.Add(mergedResourceDictionary);
        public bool ContainsKey(string key) => TryGetValue(key, out _);
        public bool Remove(string key) => _items.Remove(key);

        public bool TryGetValue(string key, out object value)
        {
            if (_items.TryGetValue(key, out value!)) return true;
            foreach (var merged in MergedDictionaries.Reverse())
                if (merged.TryGetValue(key, out value)) return true;
            return false;
        }

        internal Style? ImplicitStyleFor(Type type) => TryGetValue(type.FullName!, out var s) ? s as Style : null;
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [ContentProperty(nameof(Setters))]
    public sealed class Style
    {
        public Style(Type targetType) => TargetType = targetType;
        public Type TargetType { get; }
        public Style? BasedOn { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();

        internal void Apply(BindableObject target)
        {
            BasedOn?.Apply(target);
            // In this stub, setters go through SetValue, so they overwrite values already set
            // locally, and a replaced Style leaves its values behind. In MAUI, a value set
            // directly on the element outranks style setters, and removing a style clears the
            // values it set.
            foreach (var s in Setters) target.SetValue(s.Property, s.Value);
        }
    }

    public sealed class Setter
    {
        public BindableProperty Property { get; set; } = null!;
        public object? Value { get; set; }
    }

    public sealed class Command : ICommand
    {
        readonly Action<object?> _execute;
        readonly Func<object?, bool>? _canExecute;
        public Command(Action execute) : this(_ => execute()) { }
        public Command(Action execute, Func<bool> canExecute) : this(_ => execute(), _ => canExecute()) { }
        /// <summary>
        /// This stub accepts a null execute, which fails only when Execute runs; MAUI's Command
        /// throws ArgumentNullException in the constructor.
        /// </summary>
        public Command(Action<object?> execute, Func<object?, bool>? canExecute = null) { _execute = execute; _canExecute = canExecute; }
        /// <summary>
        /// In this stub, added handlers are dropped, the event never fires, and there is no
        /// ChangeCanExecute. MAUI's Command raises CanExecuteChanged when ChangeCanExecute is
        /// called.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object? parameter) => _execute(parameter);
    }

    public class FocusEventArgs(VisualElement visualElement, bool isFocused) : EventArgs
    {
        public VisualElement VisualElement { get; } = visualElement;
        public bool IsFocused { get; } = isFocused;
    }

    public class TextChangedEventArgs(string? oldTextValue, string? newTextValue) : EventArgs
    {
        public string? OldTextValue { get; } = oldTextValue;
        public string? NewTextValue { get; } = newTextValue;
    }

    public class ToggledEventArgs(bool value) : EventArgs { public bool Value { get; } = value; }
    public class CheckedChangedEventArgs(bool value) : EventArgs { public bool Value { get; } = value; }

    public class ValueChangedEventArgs(double oldValue, double newValue) : EventArgs
    {
        public double OldValue { get; } = oldValue;
        public double NewValue { get; } = newValue;
    }

    /// <summary>Animations end at once: the final value is set and the task completes.</summary>
    public static class ViewExtensions
    {
        /// <summary>
        /// Both methods here return true, which in MAUI means the animation was cancelled; a MAUI
        /// animation that runs to its end yields false.
        /// </summary>
        public static Task<bool> FadeTo(this VisualElement view, double opacity, uint length = 250, Easing? easing = null)
        { view.Opacity = opacity; return Task.FromResult(true); }
        public static Task<bool> TranslateTo(this VisualElement view, double x, double y, uint length = 250, Easing? easing = null)
        { view.TranslationX = x; view.TranslationY = y; return Task.FromResult(true); }
    }
}
