// Stand-in for the platform head (the MacCatalyst / Windows app host): it creates the MauiApp with the app's own
// MauiProgram.CreateMauiApp(), opens the App's window, shows its root page so the start-up work runs, lets that work
// run for a bounded time, prints which page and which popups are showing, and exits.
// Usage: JalveDex.Host [--serial SERIAL] [--click NAME]. With --serial it acts as the user on the registration page: its
// browser goes to the thank-you page (reg_thank_you?serial=SERIAL), as the registration site does once the form is sent.
// With --click it then acts as the user clicking the button named NAME (x:Name) in the topmost open popup.
// When the app asks to quit (Application.Quit), the host ends, as the platform ends the process.
using CommunityToolkit.Maui.Views;
using JalveDex;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

string? Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
var (serial, click) = (Option("--serial"), Option("--click"));
// As on macOS, the user's Documents folder exists (Save puts labels there)
Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify));
var window = StandInHost.Start(MauiProgram.CreateMauiApp());
Settle();

var browser = StandInHost.OpenPopups.ToList().SelectMany(Views).OfType<WebView>().FirstOrDefault();
if (serial != null && browser?.Source is UrlWebViewSource { Url: { } page })
{
    var thanks = new Uri(new Uri(page), "reg_thank_you?serial=" + Uri.EscapeDataString(serial)).AbsoluteUri;
    Console.WriteLine("[host] registration page goes to " + thanks);
    browser.SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = thanks }, thanks));
    Settle();
}
if (click != null && StandInHost.OpenPopups.LastOrDefault()?.FindByName(click) is Button button)
{
    Console.WriteLine("[host] the user clicks " + click);
    button.SendClicked();
    Settle();
}

Console.WriteLine("page: " + (window.Page is NavigationPage nav ? nav.CurrentPage : window.Page)?.GetType().FullName);
foreach (var popup in StandInHost.OpenPopups.ToList())
{
    var web = Views(popup).OfType<WebView>().FirstOrDefault()?.Source as UrlWebViewSource;
    Console.WriteLine("popup: " + popup.GetType().FullName + (web == null ? "" : " with a browser on " + web.Url));
}
if (StandInHost.OpenPopups.Count == 0) Console.WriteLine("popup: none");

// Runs the UI loop (awaits go on by themselves) until the open popups have stayed the same for a second, or 30 s pass.
static void Settle()
{
    var (end, last, since) = (DateTime.UtcNow.AddSeconds(30), "", DateTime.UtcNow);
    while (DateTime.UtcNow < end)
    {
        StandInHost.RunDispatched();
        if (StandInHost.QuitRequested)
        {
            Console.WriteLine("[host] the app quit: the host ends");
            Environment.Exit(0);
        }
        var open = string.Join(",", StandInHost.OpenPopups.ToList().Select(p => p.GetHashCode()));
        if (open != last) (last, since) = (open, DateTime.UtcNow);
        else if (open.Length > 0 && DateTime.UtcNow - since > TimeSpan.FromSeconds(1)) return;
        Thread.Sleep(50);
    }
}

static IEnumerable<View> Views(View? view) => view switch
{
    null => [],
    Layout layout => layout.Children.OfType<View>().SelectMany(Views).Prepend(layout),
    ContentView content => Views(content.Content).Prepend(content),
    Border border => Views(border.Content).Prepend(border),
    _ => [view],
};
