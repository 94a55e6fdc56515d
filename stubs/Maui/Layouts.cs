// Stand-in for .NET MAUI (Microsoft.Maui.Controls): layouts and single-content containers.
// They keep their children and the layout settings (attached Grid.* / AbsoluteLayout.* values); nothing is measured.
using System.Collections;
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Microsoft.Maui.Controls
{
    [ContentProperty(nameof(Children))]
    public abstract class Layout : View, IEnumerable<IView>
    {
        public static readonly BindableProperty PaddingProperty = BindableProperty.P<Thickness, Layout>(nameof(Padding));

        protected Layout() => Children = new ElementCollection<IView>(this);

        public IList<IView> Children { get; }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public void Add(IView child) => Children.Add(child);
        public void Clear() => Children.Clear();
        public IEnumerator<IView> GetEnumerator() => Children.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override IEnumerable<Element> LogicalChildrenCore => Children.OfType<Element>().Concat(base.LogicalChildrenCore);
    }

    public abstract class StackBase : Layout
    {
        public static readonly BindableProperty SpacingProperty = BindableProperty.P<double, StackBase>(nameof(Spacing));
        public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    }

    public enum StackOrientation { Vertical, Horizontal }

    public class StackLayout : StackBase
    {
        public static readonly BindableProperty OrientationProperty = BindableProperty.P<StackOrientation, StackLayout>(nameof(Orientation));
        public StackOrientation Orientation { get => (StackOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
    }

    public class VerticalStackLayout : StackBase { }
    public class HorizontalStackLayout : StackBase { }

    public class DefinitionCollection<T> : ObservableCollection<T>
    {
        public DefinitionCollection() { }
        public DefinitionCollection(params T[] definitions) : base(definitions) { }
    }

    public sealed class RowDefinitionCollection : DefinitionCollection<RowDefinition>
    {
        public RowDefinitionCollection() { }
        public RowDefinitionCollection(params RowDefinition[] definitions) : base(definitions) { }
    }

    public sealed class ColumnDefinitionCollection : DefinitionCollection<ColumnDefinition>
    {
        public ColumnDefinitionCollection() { }
        public ColumnDefinitionCollection(params ColumnDefinition[] definitions) : base(definitions) { }
    }

    public sealed class RowDefinition : BindableObject
    {
        public static readonly BindableProperty HeightProperty = BindableProperty.P<GridLength, RowDefinition>(nameof(Height), GridLength.Star);
        public RowDefinition() { }
        public RowDefinition(GridLength height) => Height = height;
        public GridLength Height { get => (GridLength)GetValue(HeightProperty); set => SetValue(HeightProperty, value); }
    }

    public sealed class ColumnDefinition : BindableObject
    {
        public static readonly BindableProperty WidthProperty = BindableProperty.P<GridLength, ColumnDefinition>(nameof(Width), GridLength.Star);
        public ColumnDefinition() { }
        public ColumnDefinition(GridLength width) => Width = width;
        public GridLength Width { get => (GridLength)GetValue(WidthProperty); set => SetValue(WidthProperty, value); }
    }

    public class Grid : Layout
    {
        public static readonly BindableProperty RowProperty = BindableProperty.P<int, Grid>("Row");
        public static readonly BindableProperty ColumnProperty = BindableProperty.P<int, Grid>("Column");
        public static readonly BindableProperty RowSpanProperty = BindableProperty.P<int, Grid>("RowSpan", 1);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.P<int, Grid>("ColumnSpan", 1);
        public static readonly BindableProperty RowSpacingProperty = BindableProperty.P<double, Grid>(nameof(RowSpacing));
        public static readonly BindableProperty ColumnSpacingProperty = BindableProperty.P<double, Grid>(nameof(ColumnSpacing));
        public static readonly BindableProperty RowDefinitionsProperty = BindableProperty.Create(nameof(RowDefinitions), typeof(RowDefinitionCollection), typeof(Grid), defaultValueCreator: _ => new RowDefinitionCollection());
        public static readonly BindableProperty ColumnDefinitionsProperty = BindableProperty.Create(nameof(ColumnDefinitions), typeof(ColumnDefinitionCollection), typeof(Grid), defaultValueCreator: _ => new ColumnDefinitionCollection());

        public RowDefinitionCollection RowDefinitions { get => (RowDefinitionCollection)GetValue(RowDefinitionsProperty); set => SetValue(RowDefinitionsProperty, value); }
        public ColumnDefinitionCollection ColumnDefinitions { get => (ColumnDefinitionCollection)GetValue(ColumnDefinitionsProperty); set => SetValue(ColumnDefinitionsProperty, value); }
        public double RowSpacing { get => (double)GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }
        public double ColumnSpacing { get => (double)GetValue(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }

        public void Add(IView view, int column = 0, int row = 0)
        {
            // A view that is not a BindableObject is added with its column and row dropped in this
            // stub, unlike the MAUI Grid, which also keeps the row and column for such views.
            if (view is BindableObject b) { SetColumn(b, column); SetRow(b, row); }
            Children.Add(view);
        }

        public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty);
        public static int GetColumn(BindableObject bindable) => (int)bindable.GetValue(ColumnProperty);
        public static int GetRowSpan(BindableObject bindable) => (int)bindable.GetValue(RowSpanProperty);
        public static int GetColumnSpan(BindableObject bindable) => (int)bindable.GetValue(ColumnSpanProperty);
        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
        public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);
        public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);
    }

    public class AbsoluteLayout : Layout
    {
        public const double AutoSize = -1;
        public static readonly BindableProperty LayoutBoundsProperty = BindableProperty.P<Rect, AbsoluteLayout>("LayoutBounds", new Rect(0, 0, AutoSize, AutoSize));
        public static readonly BindableProperty LayoutFlagsProperty = BindableProperty.P<AbsoluteLayoutFlags, AbsoluteLayout>("LayoutFlags");

        public static Rect GetLayoutBounds(BindableObject bindable) => (Rect)bindable.GetValue(LayoutBoundsProperty);
        public static AbsoluteLayoutFlags GetLayoutFlags(BindableObject bindable) => (AbsoluteLayoutFlags)bindable.GetValue(LayoutFlagsProperty);
        public static void SetLayoutBounds(BindableObject bindable, Rect bounds) => bindable.SetValue(LayoutBoundsProperty, bounds);
        public static void SetLayoutFlags(BindableObject bindable, AbsoluteLayoutFlags flags) => bindable.SetValue(LayoutFlagsProperty, flags);
    }

    public class FlexLayout : Layout
    {
        public static readonly BindableProperty WrapProperty = BindableProperty.P<FlexWrap, FlexLayout>(nameof(Wrap));
        public static readonly BindableProperty JustifyContentProperty = BindableProperty.P<FlexJustify, FlexLayout>(nameof(JustifyContent), FlexJustify.Start);
        public static readonly BindableProperty AlignItemsProperty = BindableProperty.P<FlexAlignItems, FlexLayout>(nameof(AlignItems));
        public FlexWrap Wrap { get => (FlexWrap)GetValue(WrapProperty); set => SetValue(WrapProperty, value); }
        public FlexJustify JustifyContent { get => (FlexJustify)GetValue(JustifyContentProperty); set => SetValue(JustifyContentProperty, value); }
        public FlexAlignItems AlignItems { get => (FlexAlignItems)GetValue(AlignItemsProperty); set => SetValue(AlignItemsProperty, value); }
    }

    /// <summary>Shared by the single-content elements: Content is a logical child.</summary>
    internal static class ContentHelper
    {
        public static BindableProperty Create<TOwner>() => BindableProperty.Create("Content", typeof(View), typeof(TOwner),
            propertyChanged: (b, o, n) => { ((Element)b).Release(o as Element); ((Element)b).Adopt(n as Element); });
    }

    [ContentProperty(nameof(Content))]
    public class ContentView : View
    {
        public static readonly BindableProperty ContentProperty = ContentHelper.Create<ContentView>();
        public static readonly BindableProperty PaddingProperty = BindableProperty.P<Thickness, ContentView>(nameof(Padding));
        public View? Content { get => (View?)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        internal override IEnumerable<Element> LogicalChildrenCore => base.LogicalChildrenCore.Append(Content).OfType<Element>();
    }

    [ContentProperty(nameof(Content))]
    public class Border : View
    {
        public static readonly BindableProperty ContentProperty = ContentHelper.Create<Border>();
        public static readonly BindableProperty PaddingProperty = BindableProperty.P<Thickness, Border>(nameof(Padding));
        public static readonly BindableProperty StrokeProperty = BindableProperty.P<Brush, Border>(nameof(Stroke));
        public static readonly BindableProperty StrokeThicknessProperty = BindableProperty.P<double, Border>(nameof(StrokeThickness), 1.0);
        public static readonly BindableProperty StrokeShapeProperty = BindableProperty.P<IShape, Border>(nameof(StrokeShape));
        public static readonly BindableProperty StrokeDashArrayProperty = BindableProperty.P<DoubleCollection, Border>(nameof(StrokeDashArray));
        public View? Content { get => (View?)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
        public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
        public IShape StrokeShape { get => (IShape)GetValue(StrokeShapeProperty); set => SetValue(StrokeShapeProperty, value); }
        public DoubleCollection StrokeDashArray { get => (DoubleCollection)GetValue(StrokeDashArrayProperty); set => SetValue(StrokeDashArrayProperty, value); }
        internal override IEnumerable<Element> LogicalChildrenCore => base.LogicalChildrenCore.Append(Content).OfType<Element>();
    }

    [ContentProperty(nameof(Content))]
    public class ScrollView : View
    {
        public static readonly BindableProperty ContentProperty = ContentHelper.Create<ScrollView>();
        public static readonly BindableProperty PaddingProperty = BindableProperty.P<Thickness, ScrollView>(nameof(Padding));
        public static readonly BindableProperty OrientationProperty = BindableProperty.P<ScrollOrientation, ScrollView>(nameof(Orientation));
        public static readonly BindableProperty HorizontalScrollBarVisibilityProperty = BindableProperty.P<ScrollBarVisibility, ScrollView>(nameof(HorizontalScrollBarVisibility));
        public static readonly BindableProperty VerticalScrollBarVisibilityProperty = BindableProperty.P<ScrollBarVisibility, ScrollView>(nameof(VerticalScrollBarVisibility));
        public View? Content { get => (View?)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public ScrollOrientation Orientation { get => (ScrollOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); set => SetValue(HorizontalScrollBarVisibilityProperty, value); }
        public ScrollBarVisibility VerticalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); set => SetValue(VerticalScrollBarVisibilityProperty, value); }
        internal override IEnumerable<Element> LogicalChildrenCore => base.LogicalChildrenCore.Append(Content).OfType<Element>();
    }
}
