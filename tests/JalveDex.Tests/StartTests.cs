using JalveDex.Views;
using JalveDex.Views.Popups;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Xunit;

namespace JalveDex.Tests;

/// <summary>The start through MauiProgram and App, against the refusing licence server stand-in.</summary>
[Collection("App")]
public class StartTests
{
    private static readonly string LicenseUrl = StartLicenseServer();

    private static string StartLicenseServer()
    {
        var server = RefusingLicenseServer.Create(0);
        server.StartAsync().GetAwaiter().GetResult();
        return server.Urls.First();
    }

    // Runs the UI loop until find gives something (10 s at most)
    private static T Until<T>(Func<T?> find) where T : class
    {
        for (int i = 0; i < 200; i++, Thread.Sleep(50))
        {
            StandInHost.RunDispatched();
            if (find() is { } found) return found;
        }
        throw new TimeoutException();
    }

    private static SerialKeyPopup? OpenSerialKeyPopup() => StandInHost.OpenPopups.OfType<SerialKeyPopup>().FirstOrDefault();

    // The app runs as on the host: no xunit sync context, whose waiting for async void handlers would never end.
    // The stored state is set once the App exists (the start-up work runs on the next turn of the UI loop).
    private static void Start(bool registered, string serial = "")
    {
        SynchronizationContext.SetSynchronizationContext(null);
        Environment.SetEnvironmentVariable("JALVEDEX_LICENSE_URL", LicenseUrl);
        StandInHost.Reset();
        var window = StandInHost.Start(MauiProgram.CreateMauiApp());
        Preferences.Set("pref_is_product_registered", registered);
        Preferences.Set("pref_product_serial_number", serial);
        Assert.IsType<WelcomePage>(((NavigationPage)window.Page!).CurrentPage);
    }

    [Fact]
    public void StartRegistersThenTheStoredSerialIsRefusedAndSerialKeyPopupShows()
    {
        Start(registered: false);
        var browser = Until(() => StandInHost.OpenPopups.Select(p => (p.Content as Border)?.Content as StackLayout)
            .SelectMany(s => s?.Children.OfType<ALBrowser>() ?? []).FirstOrDefault());
        var thanks = "https://registration.example/reg_thank_you?serial=SN-7";
        browser.SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = thanks }, thanks));

        Assert.Equal(("SN-7", true), (Preferences.Get("pref_product_serial_number", ""), Preferences.Get("pref_is_product_registered", false)));
        var popup = Until(OpenSerialKeyPopup);
        Assert.Equal("SN-7", popup.FindByName<Entry>("entrySerialNumber").Text);
        Assert.Single(StandInHost.OpenPopups);
    }

    [Fact]
    public void EnteringASerialShowsTheServersRefusalAndKeepsTheSerial()
    {
        Start(registered: true, serial: "SN-7");
        var popup = Until(OpenSerialKeyPopup);
        popup.FindByName<Entry>("entrySerialNumber").Text = "SN-8";
        popup.FindByName<Button>("btnEnter").SendClicked();

        var message = Until(() => popup.FindByName<Label>("lblMessage").FormattedText);
        Assert.StartsWith("Serial number 'SN-8' is not known.", string.Concat(message.Spans.Select(s => s.Text)));
        Assert.Equal("SN-8", Preferences.Get("pref_product_serial_number", ""));
        Assert.Same(popup, OpenSerialKeyPopup());
    }
}
