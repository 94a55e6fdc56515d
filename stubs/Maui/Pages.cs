// Stand-in for .NET MAUI (Microsoft.Maui.Controls + .Hosting): pages, navigation, application, window and
// the app builder. Navigation keeps a real stack and raises Appearing/Disappearing; dialogs are answered by
// StandInHost (see StandInHost.cs); MauiAppBuilder.Services is a Microsoft.Extensions.DependencyInjection collection.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui.Controls
{
    /// <summary>
    /// Unlike MAUI's INavigation, this one has no ModalStack, no modal push or pop and no
    /// InsertPageBefore.
    /// </summary>
    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task<Page?> PopAsync();
        Task<Page?> PopAsync(bool animated);
        Task PopToRootAsync();
        Task PopToRootAsync(bool animated);
        void RemovePage(Page page);
    }

    public class Page : VisualElement
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.P<string, Page>(nameof(Title));
        public static readonly BindableProperty PaddingProperty = BindableProperty.P<Thickness, Page>(nameof(Padding));
        bool _appeared;

        public Page() => Navigation = new NavigationProxy(this);
        public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public INavigation Navigation { get; }
        public event EventHandler? Appearing, Disappearing;

        /// <summary>
        /// The returned task is already complete when the call returns, unlike MAUI, where it
        /// completes once the user dismisses the alert; here the alert is only recorded.
        /// </summary>
        public Task DisplayAlert(string title, string message, string cancel) { StandInHost.AnswerAlert(title, message, null, cancel); return Task.CompletedTask; }
        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel) => Task.FromResult(StandInHost.AnswerAlert(title, message, accept, cancel));
        /// <summary>
        /// The accept and cancel labels, placeholder, maxLength and keyboard are ignored in this
        /// stub, while MAUI shows them in the prompt; the returned task is already complete.
        /// </summary>
        public Task<string?> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "Cancel",
            string? placeholder = null, int maxLength = -1, Keyboard? keyboard = null, string initialValue = "")
            => Task.FromResult(StandInHost.AnswerPrompt(title, message, initialValue));

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }

        /// <summary>The page became visible (called by the window and by navigation; a host may call it too).</summary>
        public virtual void SendAppearing()
        {
            if (_appeared) return;
            _appeared = true;
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
        }

        public virtual void SendDisappearing()
        {
            if (!_appeared) return;
            _appeared = false;
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }

        internal bool HasAppeared => _appeared;
    }

    [ContentProperty(nameof(Content))]
    public class ContentPage : Page
    {
        public static readonly BindableProperty ContentProperty = ContentHelper.Create<ContentPage>();
        public View? Content { get => (View?)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        internal override IEnumerable<Element> LogicalChildrenCore => new[] { Content }.OfType<Element>();
    }

    public class NavigationPage : Page
    {
        public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(NavigationPage), true);
        internal readonly List<Page> Stack = new();

        public NavigationPage() { }
        public NavigationPage(Page root) { Stack.Add(root); Adopt(root); }
        public Page? CurrentPage => Stack.LastOrDefault();
        public Page? RootPage => Stack.FirstOrDefault();

        public static void SetHasNavigationBar(BindableObject page, bool value) => page.SetValue(HasNavigationBarProperty, value);

        internal override IEnumerable<Element> LogicalChildrenCore => Stack.ToList();

        public override void SendAppearing() { base.SendAppearing(); CurrentPage?.SendAppearing(); }
        public override void SendDisappearing() { CurrentPage?.SendDisappearing(); base.SendDisappearing(); }

        internal void Push(Page page)
        {
            var previous = CurrentPage;
            Stack.Add(page);
            Adopt(page);
            if (HasAppeared) { previous?.SendDisappearing(); page.SendAppearing(); }
        }

        internal Page? Pop()
        {
            if (Stack.Count <= 1) return null;
            var page = Stack[^1];
            Remove(page);
            return page;
        }

        internal void Remove(Page page)
        {
            if (page == RootPage && Stack.Count == 1) throw new InvalidOperationException("Cannot remove the root page.");
            bool wasCurrent = page == CurrentPage;
            if (wasCurrent) page.SendDisappearing();
            Stack.Remove(page);
            Release(page);
            if (wasCurrent && HasAppeared) CurrentPage?.SendAppearing();
        }
    }

    /// <summary>Page.Navigation: acts on the nearest NavigationPage that holds the page.</summary>
    sealed class NavigationProxy(Page owner) : INavigation
    {
        NavigationPage Nav
        {
            get
            {
                for (Element? e = owner; e != null; e = e.Parent)
                    if (e is NavigationPage n) return n;
                throw new InvalidOperationException("PushAsync is not supported globally, please use a NavigationPage.");
            }
        }

        public IReadOnlyList<Page> NavigationStack => Nav.Stack.ToList();
        public Task PushAsync(Page page) => PushAsync(page, true);
        /// <summary>
        /// animated is ignored: there is no transition, and the push has fully taken effect before
        /// the already complete task is returned.
        /// </summary>
        public Task PushAsync(Page page, bool animated) { Nav.Push(page); return Task.CompletedTask; }
        public Task<Page?> PopAsync() => PopAsync(true);
        /// <summary>
        /// animated is ignored here as well, and the popped page comes back in an already complete
        /// task.
        /// </summary>
        public Task<Page?> PopAsync(bool animated) => Task.FromResult(Nav.Pop());
        public Task PopToRootAsync() => PopToRootAsync(true);
        public Task PopToRootAsync(bool animated)
        {
            var nav = Nav;
            while (nav.Stack.Count > 1) nav.Remove(nav.Stack[^1]);
            return Task.CompletedTask;
        }
        public void RemovePage(Page page) => Nav.Remove(page);
    }

    /// <summary>
    /// Shell in this stub is a bare Page with one attached property; it has none of the items,
    /// routes or GoToAsync navigation of MAUI's Shell.
    /// </summary>
    public class Shell : Page
    {
        public static readonly BindableProperty NavBarIsVisibleProperty = BindableProperty.CreateAttached("NavBarIsVisible", typeof(bool), typeof(Shell), true);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class QueryPropertyAttribute(string name, string queryId) : Attribute
    {
        public string Name { get; } = name;
        public string QueryId { get; } = queryId;
    }

    public class Window : Element
    {
        public static readonly BindableProperty PageProperty = BindableProperty.Create(nameof(Page), typeof(Page), typeof(Window),
            propertyChanged: (b, o, n) => ((Window)b).PageChanged(o as Page, n as Page));
        public Window() { }
        public Window(Page page) => Page = page;
        public Page? Page { get => (Page?)GetValue(PageProperty); set => SetValue(PageProperty, value); }
        internal override IEnumerable<Element> LogicalChildrenCore => new[] { Page }.OfType<Element>();

        void PageChanged(Page? old, Page? page)
        {
            old?.SendDisappearing();
            Release(old);
            Adopt(page);
            if (IsLoadedCore) page?.SendAppearing();
        }

        /// <summary>The platform shows the window: its tree is loaded and its page appears.</summary>
        internal void Show()
        {
            SetLoaded(true);
            Page?.SendAppearing();
        }
    }

    public class Application : Element, IApplication
    {
        readonly List<Window> _windows = new();
        Page? _mainPage;

        public Application() => Current = this;
        public static Application? Current { get; set; }
        public IReadOnlyList<Window> Windows => _windows;
        public ResourceDictionary Resources { get; set; } = new();

        public Page? MainPage
        {
            get => _windows.Count > 0 ? _windows[0].Page : _mainPage;
            set { _mainPage = value; if (_windows.Count > 0) _windows[0].Page = value; }
        }

        protected virtual Window CreateWindow(IActivationState? activationState)
            => new(_mainPage ?? throw new InvalidOperationException("Either set MainPage or override CreateWindow."));

        /// <summary>Records the request (StandInHost.QuitRequested): the host decides to end the process.</summary>
        public void Quit() => StandInHost.RequestQuit();

        internal Window OpenWindow()
        {
            var window = CreateWindow(null);
            _windows.Add(window);
            Adopt(window);
            window.Show();
            return window;
        }

        internal override IEnumerable<Element> LogicalChildrenCore => _windows.ToList();
    }
}

namespace Microsoft.Maui.Hosting
{
    public sealed class MauiApp : IDisposable
    {
        internal MauiApp(IServiceProvider services) => Services = services;
        public IServiceProvider Services { get; }
        /// <summary>
        /// useDefaults is ignored and the builder starts with an empty service collection, whereas
        /// MAUI's builder with defaults registers the framework's own services.
        /// </summary>
        public static MauiAppBuilder CreateBuilder(bool useDefaults = true) => new();
        public void Dispose() => (Services as IDisposable)?.Dispose();
    }

    public sealed class MauiAppBuilder
    {
        public IServiceCollection Services { get; } = new ServiceCollection();
        public MauiApp Build() => new(Services.BuildServiceProvider());
    }

    public interface IFontCollection
    {
        IFontCollection AddFont(string filename, string? alias = null);
    }

    sealed class FontCollection : List<(string File, string? Alias)>, IFontCollection
    {
        public IFontCollection AddFont(string filename, string? alias = null) { Add((filename, alias)); return this; }
    }

    public static class FontsMauiAppBuilderExtensions
    {
        /// <summary>Fonts are only registered (nothing is drawn).</summary>
        public static MauiAppBuilder ConfigureFonts(this MauiAppBuilder builder, Action<IFontCollection>? configureDelegate)
        {
            var fonts = new FontCollection();
            configureDelegate?.Invoke(fonts);
            builder.Services.AddSingleton<IFontCollection>(fonts);
            return builder;
        }
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder) where TApp : class, IApplication
        {
            builder.Services.AddSingleton<IApplication, TApp>();
            return builder;
        }

        public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder, Func<IServiceProvider, TApp> implementationFactory) where TApp : class, IApplication
        {
            builder.Services.AddSingleton<IApplication>(implementationFactory);
            return builder;
        }
    }
}
