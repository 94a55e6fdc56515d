/*
 * Wraps a MAUI WebView that optionally loads a starting URL and re-raises its own navigation
 * events as NavigatingReceived and NavigatedReceived. Each handler parses the event URL and passes
 * the parsed Uri as the event sender. Parse or subscriber failures are logged instead of
 * propagated.
 */
using LanreviaLogHandler;

namespace JalveDex.Views.Popups;

public partial class ALBrowser : WebView
{
    public event EventHandler? NavigatingReceived;
    public event EventHandler? NavigatedReceived;

    public ALBrowser(string url)
    {
        InitializeComponent();
        // A blank or whitespace url leaves Source unset; a non-absolute string makes the Uri
        // constructor throw inside this constructor.
        if (!string.IsNullOrWhiteSpace(url))
            Source = new Uri(url);
        Navigating += WebBrowserNavigating;
        Navigated += WebBrowserNavigated;
        HeightRequest = 500;
        WidthRequest = 600;
    }

    public void WebBrowserNavigating(object? sender, WebNavigatingEventArgs e)
    {
        try
        {
            var uri = new Uri(e.Url);
            // Subscribers must cast sender to Uri, since the sender is not this view.
            NavigatingReceived?.Invoke(uri, new EventArgs());

        }
        catch (Exception exception)
        {
            LogHandler.LogError(exception);
        }
    }
    public void WebBrowserNavigated(object? sender, WebNavigatedEventArgs e)
    {
        try
        {
            var uri = new Uri(e.Url);
            NavigatedReceived?.Invoke(uri, new EventArgs());

        }
        catch (Exception exception)
        {
            LogHandler.LogError(exception);
        }
    }
}
