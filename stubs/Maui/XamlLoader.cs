// Stand-in for .NET MAUI's XAML runtime (Microsoft.Maui.Controls.Xaml): builds the element tree of a page or
// view from its .xaml, embedded in the app assembly as an EmbeddedResource and found by its x:Class.
// Handles what the app's .xaml files use: elements and property elements, content properties, attribute values
// through converters (colours, Thickness, CornerRadius, GridLength and Row/ColumnDefinitions lists, LayoutOptions,
// enums and flags, StrokeShape, DoubleCollection, Rect, Point, ImageSource, Keyboard), attached properties
// (Grid.*, AbsoluteLayout.*, NavigationPage.*, Shell.*), events wired by name to the code-behind, x:Name,
// x:Key, x:Array, x:String, x:Type, x:TypeArguments, x:Reference, StaticResource, OnPlatform, {Binding} with
// Path/Mode/Source/Converter/StringFormat, DataTemplate, ResourceDictionary (Source, merged), Style with Setters
// and BasedOn, implicit styles. x:DataType is ignored (compiled bindings are a build-time check only).
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls.Xaml
{
    public class XamlParseException(string message, Exception? inner = null) : Exception(message, inner);

    public static class Extensions
    {
        /// <summary>Called by the generated InitializeComponent: fills <paramref name="view"/> from the .xaml whose x:Class is <paramref name="callingType"/>.</summary>
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            var (asm, resource) = XamlLoader.FindClass(callingType);
            new XamlLoader(asm, view!, new()).LoadRoot(XamlLoader.Read(asm, resource).Root!, view!);
            return view;
        }
    }

    sealed class XamlLoader
    {
        const string MauiNs = "http://schemas.microsoft.com/dotnet/2021/maui";
        const string XNs = "http://schemas.microsoft.com/winfx/2009/xaml";
        const string ToolkitNs = "http://schemas.microsoft.com/dotnet/2022/maui/toolkit";
        static readonly string[] MauiClrNamespaces = { "Microsoft.Maui.Controls", "Microsoft.Maui.Controls.Shapes", "Microsoft.Maui.Graphics", "Microsoft.Maui" };
        static readonly string[] ToolkitClrNamespaces = { "CommunityToolkit.Maui.Views", "CommunityToolkit.Maui.Behaviors", "CommunityToolkit.Maui.Converters", "CommunityToolkit.Maui" };
        static readonly ConcurrentDictionary<Assembly, Dictionary<string, string>> ClassMaps = new();
        static readonly ConcurrentDictionary<string, Type?> TypeCache = new();

        readonly Assembly _asm;
        readonly object _owner;                        // the code-behind object: event handlers are its methods
        readonly List<ResourceDictionary> _scopes;     // resource dictionaries in scope, innermost last
        readonly Dictionary<string, object> _names = new();
        readonly List<Action> _deferred = new();       // bindings, applied once the tree (and every x:Name) exists

        internal XamlLoader(Assembly asm, object owner, List<ResourceDictionary> scopes) { _asm = asm; _owner = owner; _scopes = scopes; }

        // ----- resources of the app assembly -----
        internal static (Assembly, string) FindClass(Type type)
        {
            var map = ClassMaps.GetOrAdd(type.Assembly, asm => asm.GetManifestResourceNames()
                .Where(n => n.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                .Select(n => (Name: n, Class: (string?)Read(asm, n).Root?.Attribute(XName.Get("Class", XNs))))
                .Where(x => x.Class != null).GroupBy(x => x.Class!).ToDictionary(g => g.Key, g => g.First().Name));
            return map.TryGetValue(type.FullName!, out var res) ? (type.Assembly, res)
                : throw new XamlParseException($"No embedded .xaml with x:Class=\"{type.FullName}\" in {type.Assembly.GetName().Name}.");
        }

        internal static XDocument Read(Assembly asm, string resource)
        {
            using var s = asm.GetManifestResourceStream(resource)!;
            return XDocument.Load(s);
        }

        static string Normalize(string path) => path.Replace('\\', '.').Replace('/', '.').TrimStart('.');

        ResourceDictionary LoadDictionary(string source)
        {
            var want = Normalize(source);
            var res = _asm.GetManifestResourceNames().Where(n => Normalize(n) == want || Normalize(n).EndsWith("." + want, StringComparison.Ordinal))
                .OrderBy(n => n.Length).FirstOrDefault() ?? throw new XamlParseException($"ResourceDictionary Source \"{source}\" is not an embedded resource.");
            var dict = new ResourceDictionary { Source = new Uri(source, UriKind.RelativeOrAbsolute) };
            new XamlLoader(_asm, dict, new(_scopes)).LoadRoot(Read(_asm, res).Root!, dict);
            return dict;
        }

        // ----- building -----
        internal void LoadRoot(XElement e, object root)
        {
            if (root is Element el) el.NameScope = _names;
            Populate(root, e);
            foreach (var d in _deferred) d();
        }

        object Create(XElement e)
        {
            if (e.Name == XName.Get("Array", XNs))
            {
                var itemType = (Type)ProvideValue(Attr(e, "Type")!, e, typeof(Type))!;
                var items = e.Elements().Select(Create).ToList();
                var array = Array.CreateInstance(itemType, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(TypeConversion.Convert(items[i], itemType), i);
                return array;
            }
            var type = ResolveType(e.Name, e, (string?)e.Attribute(XName.Get("TypeArguments", XNs)));
            if (type == typeof(DataTemplate))
            {
                var body = e.Elements().Single();
                var scopes = new List<ResourceDictionary>(_scopes);
                return new DataTemplate(() =>
                {
                    var loader = new XamlLoader(_asm, _owner, scopes);
                    var content = loader.Create(body);
                    if (content is Element el) el.NameScope = loader._names;
                    foreach (var d in loader._deferred) d();
                    return content;
                });
            }
            var text = e.Nodes().OfType<XText>().Select(t => t.Value).FirstOrDefault()?.Trim();
            if (!e.HasElements && !string.IsNullOrEmpty(text) && type.GetCustomAttribute<ContentPropertyAttribute>(true) == null)
                return Register(e, TypeConversion.FromString(text, type)!);
            object obj = type == typeof(Style) ? new Style(ResolveTypeName(Attr(e, "TargetType")!, e))
                : type == typeof(string) ? "" : Activator.CreateInstance(type)!;
            Populate(obj, e);
            return obj;
        }

        object Register(XElement e, object obj)
        {
            if (Attr(e, "Name", XNs) is { } name) _names[name] = obj;
            return obj;
        }

        void Populate(object obj, XElement e)
        {
            Register(e, obj);
            int scopesBefore = _scopes.Count;
            if (obj is ResourceDictionary rd)
            {
                _scopes.Add(rd);
                if (Attr(e, "Source") is { } source) rd.MergedDictionaries.Add(LoadDictionary(source));
            }
            var propertyElements = e.Elements().Where(c => c.Name.LocalName.Contains('.')).ToList();
            foreach (var pe in propertyElements.Where(IsResources)) SetPropertyElement(obj, pe);
            if (obj is VisualElement or Application && propertyElements.Any(IsResources))
                _scopes.Add(obj is Application app ? app.Resources : ((VisualElement)obj).Resources);

            foreach (var a in e.Attributes().OrderBy(a => a.Name.LocalName != "Style"))
            {
                if (a.IsNamespaceDeclaration || a.Name.Namespace == XNs || a.Name.NamespaceName.Length > 0 && a.Name.Namespace != e.Name.Namespace) continue;
                if (obj is Style && a.Name.LocalName == "TargetType" || obj is ResourceDictionary && a.Name.LocalName == "Source") continue;
                SetMember(obj, a.Name.LocalName, a.Value, e);
            }

            foreach (var pe in propertyElements.Where(p => !IsResources(p))) SetPropertyElement(obj, pe);
            var content = e.Elements().Where(c => !c.Name.LocalName.Contains('.')).ToList();
            if (obj is ResourceDictionary dict)
                foreach (var c in content) AddResource(dict, c);
            else if (obj is Style style)
                foreach (var c in content) style.Setters.Add(CreateSetter(c, style.TargetType));
            else if (content.Count > 0 || e.Nodes().OfType<XText>().Any(t => t.Value.Trim().Length > 0))
            {
                var cp = obj.GetType().GetCustomAttribute<ContentPropertyAttribute>(true)?.Name
                    ?? throw new XamlParseException($"{obj.GetType().Name} has no content property ({e.Name.LocalName}).");
                if (content.Count == 0) SetMember(obj, cp, e.Nodes().OfType<XText>().First().Value.Trim(), e);
                else AssignValues(obj, cp, content);
            }
            _scopes.RemoveRange(scopesBefore, _scopes.Count - scopesBefore);
        }

        static bool IsResources(XElement pe) => pe.Name.LocalName.EndsWith(".Resources", StringComparison.Ordinal);

        void AddResource(ResourceDictionary dict, XElement c)
        {
            var value = Create(c);
            if (Attr(c, "Key", XNs) is { } key) dict.Add(key, value);
            else if (value is Style s) dict.Add(s);
            else if (value is ResourceDictionary merged) dict.MergedDictionaries.Add(merged);
            else throw new XamlParseException($"Resource {c.Name.LocalName} needs an x:Key.");
        }

        Setter CreateSetter(XElement c, Type targetType)
        {
            var property = FindBindable(targetType, Attr(c, "Property")!, c)
                ?? throw new XamlParseException($"No bindable property \"{Attr(c, "Property")}\" on {targetType.Name}.");
            object? value = Attr(c, "Value") is { } raw ? ConvertAttribute(raw, c, property.ReturnType)
                : c.Elements().FirstOrDefault() is { } ve ? Create(ve.Name.LocalName.EndsWith(".Value") ? ve.Elements().Single() : ve) : null;
            return new Setter { Property = property, Value = TypeConversion.Convert(value, property.ReturnType) };
        }

        void SetPropertyElement(object obj, XElement pe)
        {
            var name = pe.Name.LocalName[(pe.Name.LocalName.IndexOf('.') + 1)..];
            if (IsResources(pe) && !(pe.Elements().Count() == 1 && pe.Elements().First().Name.LocalName == "ResourceDictionary"))
            {
                var dict = (ResourceDictionary)obj.GetType().GetProperty("Resources")!.GetValue(obj)!;
                foreach (var c in pe.Elements()) AddResource(dict, c);
                return;
            }
            var elements = pe.Elements().ToList();
            if (elements.Count == 0) SetMember(obj, name, pe.Value.Trim(), pe);
            else AssignValues(obj, name, elements);
        }

        /// <summary>Sets a property from element children: one value that fits is assigned, else each is added to the
        /// collection as soon as it is built (so a merged dictionary is in scope for the next one).</summary>
        void AssignValues(object obj, string name, List<XElement> elements)
        {
            var pi = obj.GetType().GetProperties().FirstOrDefault(p => p.Name == name)
                ?? throw new XamlParseException($"No property {name} on {obj.GetType().Name}.");
            var first = elements.Count == 1 ? Create(elements[0]) : null;
            if (first != null && (pi.PropertyType.IsInstanceOfType(first) || !typeof(IEnumerable).IsAssignableFrom(pi.PropertyType) || pi.PropertyType == typeof(string)))
            {
                SetValue(obj, name, first);
                return;
            }
            var collection = pi.GetValue(obj) ?? throw new XamlParseException($"{obj.GetType().Name}.{name} is null and cannot take items.");
            foreach (var v in first != null ? new[] { first } : elements.Select(Create))
                if (collection is IList list) list.Add(v);
                else collection.GetType().GetMethod("Add", new[] { v.GetType() })!.Invoke(collection, new[] { v });
        }

        // ----- members -----
        void SetMember(object target, string name, string raw, XElement ctx)
        {
            var dot = name.IndexOf('.');
            if (dot > 0)
            {
                var ownerType = ResolveTypeName(name[..dot], ctx);
                var bp = FindBindable(ownerType, name[(dot + 1)..], ctx) ?? throw new XamlParseException($"No attached property {name}.");
                SetBindable((BindableObject)target, bp, raw, ctx);
                return;
            }
            var type = target.GetType();
            if (type.GetEvent(name) is { } ev)
            {
                var method = FindHandler(_owner.GetType(), raw)
                    ?? throw new XamlParseException($"Handler \"{raw}\" for event {name} not found on {_owner.GetType().FullName}.");
                ev.AddEventHandler(target, Delegate.CreateDelegate(ev.EventHandlerType!, _owner, method));
                return;
            }
            if (target is BindableObject bo && FindBindable(type, name, ctx) is { } prop) { SetBindable(bo, prop, raw, ctx); return; }
            var pi = type.GetProperties().FirstOrDefault(p => p.Name == name && p.CanWrite)
                ?? throw new XamlParseException($"No property, bindable property, or event found for \"{name}\" on {type.Name}.");
            if (IsBinding(raw) && target is BindableObject b)
                _deferred.Add(() => b.AddBinding(pi, pi.PropertyType, v => pi.SetValue(b, TypeConversion.Convert(v, pi.PropertyType)), MakeBinding(raw, ctx), BindingMode.OneWay));
            else pi.SetValue(target, TypeConversion.Convert(ConvertAttribute(raw, ctx, pi.PropertyType), pi.PropertyType));
        }

        void SetBindable(BindableObject target, BindableProperty bp, string raw, XElement ctx)
        {
            if (IsBinding(raw)) _deferred.Add(() => target.SetBinding(bp, MakeBinding(raw, ctx)));
            else target.SetValue(bp, ConvertAttribute(raw, ctx, bp.ReturnType));
        }

        void SetValue(object target, string name, object? value)
        {
            if (target is BindableObject bo && FindBindable(target.GetType(), name, null) is { } bp) bo.SetValue(bp, value);
            else
            {
                var pi = target.GetType().GetProperties().First(p => p.Name == name);
                pi.SetValue(target, TypeConversion.Convert(value, pi.PropertyType));
            }
        }

        static MethodInfo? FindHandler(Type? t, string name)
        {
            for (; t != null; t = t.BaseType)
                if (t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(m => m.Name == name) is { } m) return m;
            return null;
        }

        BindableProperty? FindBindable(Type type, string name, XElement? ctx)
        {
            var dot = name.IndexOf('.');
            if (dot > 0 && ctx != null) { type = ResolveTypeName(name[..dot], ctx); name = name[(dot + 1)..]; }
            for (var t = type; t != null; t = t.BaseType)
                if (t.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)?.GetValue(null) is BindableProperty bp) return bp;
            return null;
        }

        // ----- markup extensions -----
        static bool IsBinding(string raw) => raw.StartsWith("{Binding", StringComparison.Ordinal) || raw.StartsWith("{x:Binding", StringComparison.Ordinal);

        object? ConvertAttribute(string raw, XElement ctx, Type type)
            => raw.StartsWith("{}", StringComparison.Ordinal) ? raw[2..]
             : raw.StartsWith('{') ? TypeConversion.Convert(ProvideValue(raw, ctx, type), type)
             : TypeConversion.FromString(raw, type);

        Binding MakeBinding(string raw, XElement ctx) => (Binding)ProvideValue(raw, ctx, typeof(object))!;

        object? ProvideValue(string raw, XElement ctx, Type targetType)
        {
            var (name, positional, named) = ParseMarkup(raw);
            string? Arg(string key) => named.TryGetValue(key, out var v) ? v : positional.FirstOrDefault();
            object? Nested(string? v) => v != null && v.StartsWith('{') ? ProvideValue(v, ctx, typeof(object)) : v;
            switch (name)
            {
                case "StaticResource":
                case "DynamicResource":
                    // DynamicResource is resolved once, at load, exactly like StaticResource, so
                    // later changes to the resource are not seen, unlike MAUI, which keeps a
                    // DynamicResource property in step with its dictionary.
                    return FindResource(Arg("Key")!);
                case "Binding":
                case "x:Binding":
                    var binding = new Binding(named.TryGetValue("Path", out var path) ? path : positional.FirstOrDefault() ?? ".");
                    if (named.TryGetValue("Mode", out var mode)) binding.Mode = Enum.Parse<BindingMode>(mode);
                    if (named.TryGetValue("Source", out var src)) binding.Source = Nested(src);
                    if (named.TryGetValue("Converter", out var conv)) binding.Converter = (IValueConverter?)Nested(conv);
                    if (named.TryGetValue("ConverterParameter", out var cp)) binding.ConverterParameter = Nested(cp);
                    if (named.TryGetValue("StringFormat", out var sf)) binding.StringFormat = sf.Trim('\'');
                    return binding;
                case "x:Reference":
                    var refName = Arg("Name")!;
                    return _names.TryGetValue(refName, out var r) ? r : throw new XamlParseException($"x:Reference \"{refName}\" not found.");
                case "x:Type":
                    return ResolveTypeName(Arg("TypeName")!, ctx);
                case "x:Null":
                    return null;
                case "OnPlatform":
                    var platform = DeviceInfo.Current.Platform.ToString();
                    var pick = named.FirstOrDefault(kv => kv.Key.Split(',').Any(p => p.Trim() == platform)).Value ?? (named.TryGetValue("Default", out var d) ? d : null);
                    return pick == null ? (targetType.IsValueType ? Activator.CreateInstance(targetType) : null) : ConvertAttribute(pick, ctx, targetType);
                default:
                    // Any other extension, such as x:Static, AppThemeBinding or OnIdiom, throws
                    // here, while MAUI's XAML supports them.
                    throw new XamlParseException($"Markup extension {{{name}}} is not supported.");
            }
        }

        /// <summary>"{Name a, K=V, K2={Nested ...}}" → name, positional args, named args (nested braces kept whole).</summary>
        static (string, List<string>, Dictionary<string, string>) ParseMarkup(string raw)
        {
            var body = raw.Trim()[1..^1].Trim();
            var sp = body.IndexOfAny(new[] { ' ', ',' });
            var name = sp < 0 ? body : body[..sp];
            var parts = new List<string>();
            int depth = 0, start = sp < 0 ? body.Length : sp + 1;
            for (int i = start; i <= body.Length; i++)
            {
                if (i == body.Length || body[i] == ',' && depth == 0) { parts.Add(body[start..i].Trim()); start = i + 1; }
                else if (body[i] == '{') depth++;
                else if (body[i] == '}') depth--;
            }
            var positional = new List<string>();
            var named = new Dictionary<string, string>();
            foreach (var p in parts.Where(p => p.Length > 0))
            {
                var eq = p.IndexOf('=');
                if (eq > 0 && (p.IndexOf('{') < 0 || eq < p.IndexOf('{'))) named[p[..eq].Trim()] = p[(eq + 1)..].Trim();
                else positional.Add(p);
            }
            return (name, positional, named);
        }

        object FindResource(string key)
        {
            for (int i = _scopes.Count - 1; i >= 0; i--)
                if (_scopes[i].TryGetValue(key, out var v)) return v;
            if (Application.Current?.Resources.TryGetValue(key, out var app) == true) return app;
            throw new XamlParseException($"StaticResource not found for key {key}");
        }

        // ----- types -----
        static string? Attr(XElement e, string name, string ns = "") => (string?)e.Attribute(XName.Get(name, ns));

        Type ResolveTypeName(string qualified, XElement ctx)
        {
            var colon = qualified.IndexOf(':');
            var ns = colon < 0 ? ctx.GetDefaultNamespace() : ctx.GetNamespaceOfPrefix(qualified[..colon]) ?? throw new XamlParseException($"Unknown prefix in {qualified}.");
            return ResolveType(ns + qualified[(colon + 1)..], ctx, null);
        }

        Type ResolveType(XName name, XElement ctx, string? typeArguments)
        {
            var local = name.LocalName;
            Type[] args = typeArguments?.Split(',').Select(a => ResolveTypeName(a.Trim(), ctx)).ToArray() ?? Type.EmptyTypes;
            if (args.Length > 0) local += "`" + args.Length;
            var ns = name.NamespaceName;
            // The assembly= part of a clr-namespace is cut off, and FindType then searches the app
            // assembly, this assembly, the one that defines Color and finally every loaded
            // assembly, unlike MAUI, which looks in the assembly that the namespace names.
            string[] clrNamespaces = ns switch
            {
                MauiNs => MauiClrNamespaces,
                ToolkitNs => ToolkitClrNamespaces,
                XNs => new[] { "System" },
                _ when ns.StartsWith("clr-namespace:", StringComparison.Ordinal) => new[] { ns["clr-namespace:".Length..].Split(';')[0] },
                _ => throw new XamlParseException($"Unknown XML namespace {ns}."),
            };
            var type = clrNamespaces.Select(n => FindType(n + "." + local)).FirstOrDefault(t => t != null)
                ?? throw new XamlParseException($"Type {name.LocalName} not found in {ns}.");
            return args.Length > 0 ? type.MakeGenericType(args) : type;
        }

        Type? FindType(string fullName) => TypeCache.GetOrAdd(_asm.FullName + "|" + fullName, _ =>
            new[] { _asm, typeof(XamlLoader).Assembly, typeof(Color).Assembly }.Concat(AppDomain.CurrentDomain.GetAssemblies())
                .Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null));
    }

    /// <summary>String and value conversions used by the loader, bindings and BindableObject.SetValue.</summary>
    static class TypeConversion
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static object? Convert(object? value, Type type)
        {
            if (value == null) return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value is string s) return FromString(s, target);
            var op = target.GetMethods(BindingFlags.Public | BindingFlags.Static).Concat(value.GetType().GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == target && m.GetParameters()[0].ParameterType.IsInstanceOfType(value));
            if (op != null) return op.Invoke(null, new[] { value });
            if (target == typeof(string)) return System.Convert.ToString(value, CultureInfo.CurrentCulture);
            if (value is IConvertible && (target.IsPrimitive || target == typeof(decimal))) return System.Convert.ChangeType(value, target, Inv);
            if (target.IsEnum && value is IConvertible) return Enum.ToObject(target, value);
            return value;
        }

        static double[] Numbers(string s) => s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(n => n.Trim() == "AutoSize" ? -1 : double.Parse(n, NumberStyles.Float, Inv)).ToArray();

        static GridLength Length(string s)
        {
            s = s.Trim();
            if (s.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
            if (s.EndsWith('*')) return new GridLength(s.Length == 1 ? 1 : double.Parse(s[..^1], Inv), GridUnitType.Star);
            return new GridLength(double.Parse(s, Inv));
        }

        public static object? FromString(string s, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(object)) return s;
            if (type.IsEnum)
                return Enum.ToObject(type, s.Split(',', '|').Select(p => System.Convert.ToInt64(Enum.Parse(type, p.Trim(), true), Inv)).Aggregate(0L, (a, b) => a | b));
            if (type.IsPrimitive || type == typeof(decimal)) return System.Convert.ChangeType(s.Trim(), type, Inv);
            if (type == typeof(Color)) return Color.Parse(s.Trim());
            if (type == typeof(Brush) || type == typeof(SolidColorBrush)) return new SolidColorBrush(Color.Parse(s.Trim()));
            if (type == typeof(GridLength)) return Length(s);
            if (type == typeof(RowDefinitionCollection)) return new RowDefinitionCollection(s.Split(',').Select(p => new RowDefinition(Length(p))).ToArray());
            if (type == typeof(ColumnDefinitionCollection)) return new ColumnDefinitionCollection(s.Split(',').Select(p => new ColumnDefinition(Length(p))).ToArray());
            // Every string becomes a file image here, unlike MAUI's converter, which makes a URI
            // image source from an absolute non-file URI such as an http address.
            if (type == typeof(ImageSource)) return ImageSource.FromFile(s.Trim());
            if (type == typeof(DoubleCollection)) return new DoubleCollection(Numbers(s));
            var n = type == typeof(Thickness) || type == typeof(CornerRadius) || type == typeof(Rect) || type == typeof(Point) ? Numbers(s) : null;
            if (type == typeof(Thickness)) return n!.Length switch { 1 => new Thickness(n[0]), 2 => new Thickness(n[0], n[1]), _ => new Thickness(n[0], n[1], n[2], n[3]) };
            if (type == typeof(CornerRadius)) return n!.Length == 1 ? new CornerRadius(n[0]) : new CornerRadius(n[0], n[1], n[2], n[3]);
            if (type == typeof(Rect)) return new Rect(n![0], n[1], n[2], n[3]);
            if (type == typeof(Point)) return new Point(n![0], n[1]);
            if (type == typeof(IShape))
            {
                var parts = s.Trim().Split(' ', 2);
                var shape = (Shape)Activator.CreateInstance(typeof(Shape).Assembly.GetType("Microsoft.Maui.Controls.Shapes." + parts[0])
                    ?? throw new XamlParseException($"Unknown shape {parts[0]}."))!;
                if (shape is RoundRectangle rr && parts.Length > 1) rr.CornerRadius = (CornerRadius)FromString(parts[1], typeof(CornerRadius))!;
                return shape;
            }
            // Named static values of the type itself: LayoutOptions.CenterAndExpand, Keyboard.Numeric, ...
            var named = type.GetField(s.Trim(), BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                ?? type.GetProperty(s.Trim(), BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            if (named != null && type.IsInstanceOfType(named)) return named;
            var converter = TypeDescriptor.GetConverter(type);
            if (converter.CanConvertFrom(typeof(string))) return converter.ConvertFromInvariantString(s);
            throw new XamlParseException($"Cannot convert \"{s}\" to {type.Name}.");
        }
    }
}
