// Stand-in for CommunityToolkit.Maui (v12 popup API): Popup, Popup<T>, PopupOptions, IPopupResult<T>,
// ShowPopupAsync and UseMauiCommunityToolkit. A shown popup is recorded in StandInHost.Popups /
// StandInHost.OpenPopups; ShowPopupAsync completes when the popup calls CloseAsync.
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Registers nothing and returns the builder unchanged, whereas the toolkit's method
        /// registers its services.
        /// </summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core
{
    public interface IPopupOptions
    {
        IShape? Shape { get; }
    }

    public interface IPopupResult
    {
        bool WasDismissedByTappingOutsideOfPopup { get; }
    }

    public interface IPopupResult<out T> : IPopupResult
    {
        T? Result { get; }
    }

    public record PopupResult(bool WasDismissedByTappingOutsideOfPopup) : IPopupResult;
    public record PopupResult<T>(T? Result, bool WasDismissedByTappingOutsideOfPopup) : PopupResult(WasDismissedByTappingOutsideOfPopup), IPopupResult<T>;
}

namespace CommunityToolkit.Maui.Views
{
    public class Popup : ContentView
    {
        public static readonly BindableProperty CanBeDismissedByTappingOutsideOfPopupProperty =
            BindableProperty.P<bool, Popup>(nameof(CanBeDismissedByTappingOutsideOfPopup), true);
        TaskCompletionSource<object?>? _closed;

        public bool CanBeDismissedByTappingOutsideOfPopup { get => (bool)GetValue(CanBeDismissedByTappingOutsideOfPopupProperty); set => SetValue(CanBeDismissedByTappingOutsideOfPopupProperty, value); }

        /// <summary>Closes the popup (no result). Closing a popup that is not shown does nothing.</summary>
        public Task CloseAsync(CancellationToken token = default) => Close(null);

        internal Task Close(object? result)
        {
            var closed = _closed;
            if (closed == null) return Task.CompletedTask;
            _closed = null;
            StandInHost.OpenPopups.Remove(this);
            SetLoaded(false);
            closed.TrySetResult(result);
            return Task.CompletedTask;
        }

        internal Task<object?> Show(Page page)
        {
            _closed = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            var task = _closed.Task;
            StandInHost.ShowPopup(this);
            SetLoaded(true);
            return task;
        }
    }

    public class Popup<T> : Popup
    {
        public Task CloseAsync(T result, CancellationToken token = default) => Close(result);
    }
}

namespace CommunityToolkit.Maui.Extensions
{
    // The app's callers of PopupOptions import CommunityToolkit.Maui.Extensions and .Views only.
    public class PopupOptions : BindableObject, IPopupOptions
    {
        public IShape? Shape { get; set; }
    }

    public static class PopupExtensions
    {
        /// <summary>
        /// options and token are ignored, and the result never reports a dismissal by tapping
        /// outside, because this stub has no outside tap.
        /// </summary>
        public static async Task<IPopupResult> ShowPopupAsync(this Page page, View view, IPopupOptions? options = null, CancellationToken token = default)
        {
            await Wrap(view).Show(page);
            return new PopupResult(false);
        }

        public static async Task<IPopupResult<T>> ShowPopupAsync<T>(this Page page, View view, IPopupOptions? options = null, CancellationToken token = default)
        {
            var result = await Wrap(view).Show(page);
            return new PopupResult<T>(result is T t ? t : default, false);
        }

        // As in the toolkit, a plain view is shown inside a Popup.
        static Popup Wrap(View view) => view as Popup ?? new Popup { Content = view };
    }
}
