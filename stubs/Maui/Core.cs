// Stand-in for .NET MAUI (Microsoft.Maui.Core): the core value types, enums and interfaces the app uses.
// Plain data only: no platform handlers, no layout, no drawing.
using System.Globalization;

namespace Microsoft.Maui
{
    public readonly record struct Thickness(double Left, double Top, double Right, double Bottom)
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
        public static implicit operator Thickness(double uniformSize) => new(uniformSize);
    }

    public readonly record struct CornerRadius(double TopLeft, double TopRight, double BottomLeft, double BottomRight)
    {
        public CornerRadius(double uniformRadius) : this(uniformRadius, uniformRadius, uniformRadius, uniformRadius) { }
        public static implicit operator CornerRadius(double uniformRadius) => new(uniformRadius);
    }

    public enum GridUnitType { Absolute, Star, Auto }

    public readonly record struct GridLength(double Value, GridUnitType GridUnitType)
    {
        public GridLength(double value) : this(value, GridUnitType.Absolute) { }
        public static GridLength Auto => new(1, GridUnitType.Auto);
        public static GridLength Star => new(1, GridUnitType.Star);
        public static implicit operator GridLength(double absoluteValue) => new(absoluteValue);
        public override string ToString() => GridUnitType == GridUnitType.Auto ? "Auto" : Value.ToString(CultureInfo.InvariantCulture) + (GridUnitType == GridUnitType.Star ? "*" : "");
    }

    public enum TextAlignment { Start, Center, End, Justify }
    public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }
    [Flags] public enum TextDecorations { None = 0, Underline = 1, Strikethrough = 2 }
    public enum Aspect { AspectFit, AspectFill, Fill, Center }
    public enum GestureStatus { Started = 0, Running = 1, Completed = 2, Canceled = 3 }
    public enum ScrollOrientation { Vertical, Horizontal, Both, Neither }
    public enum ScrollBarVisibility { Default, Always, Never }

    public class Keyboard
    {
        readonly string _name;
        Keyboard(string name) => _name = name;
        public static Keyboard Default { get; } = new("Default");
        public static Keyboard Text { get; } = new("Text");
        public static Keyboard Numeric { get; } = new("Numeric");
        public override string ToString() => _name;
    }

    public class Easing
    {
        readonly Func<double, double> _f;
        /// <summary>
        /// The function is stored but nothing in this stub applies it. MAUI's Easing also has
        /// Ease(double), which evaluates the function.
        /// </summary>
        public Easing(Func<double, double> easingFunc) => _f = easingFunc;
        public static readonly Easing CubicOut = new(x => Math.Pow(x - 1, 3) + 1);
    }

    public interface IElement { IElement? Parent { get; } IElementHandler? Handler { get; set; } }
    public interface IView : IElement { }
    public interface IMauiContext { IServiceProvider Services { get; } }
    public interface IElementHandler { IMauiContext? MauiContext { get; } object? PlatformView { get; } }
    public interface IActivationState { IMauiContext Context { get; } }
    public interface IApplication : IElement { }
}

namespace Microsoft.Maui.Graphics
{
    // In MAUI this interface lives in Microsoft.Maui.Core, not in the Graphics package.
    public interface IShape { PathF PathForBounds(Rect bounds); }
}

namespace Microsoft.Maui.Layouts
{
    [Flags]
    public enum AbsoluteLayoutFlags
    {
        None = 0, XProportional = 1, YProportional = 2, WidthProportional = 4, HeightProportional = 8,
        PositionProportional = 3, SizeProportional = 12, All = 15,
    }
    public enum FlexWrap { NoWrap, Wrap, Reverse }
    public enum FlexJustify { Start = 1, Center, End, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum FlexAlignItems { Stretch, Center, Start, End }
}

namespace Microsoft.Maui.Dispatching
{
    public interface IDispatcher
    {
        bool Dispatch(Action action);
    }

    /// <summary>The one "UI thread" queue: Dispatch posts, the host runs the posted actions (StandInHost.RunDispatched).</summary>
    public sealed class Dispatcher : IDispatcher
    {
        internal static readonly Dispatcher Main = new();
        readonly Queue<Action> _queue = new();
        /// <summary>
        /// This always returns true and only queues the action. The action runs when RunPending is
        /// called, on that caller's thread, unlike MAUI, which runs it on the platform UI thread.
        /// </summary>
        public bool Dispatch(Action action) { lock (_queue) _queue.Enqueue(action); return true; }
        internal int RunPending()
        {
            int n = 0;
            while (true)
            {
                Action a;
                // The lock is released before each action runs, so an action can call Dispatch
                // again without blocking. Anything queued during the drain runs in the same
                // RunPending call.
                lock (_queue) { if (_queue.Count == 0) return n; a = _queue.Dequeue(); }
                a(); n++;
            }
        }
    }
}
