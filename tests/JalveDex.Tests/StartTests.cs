/*
 * Starts the app through MauiProgram against a local RefusingLicenseServer, then drives its UI
 * loop by hand through StandInHost and checks the preferences, popups, pages and dialogs that
 * result. The server is started once for the class by a static field initialiser, and its URL
 * reaches the app through an environment variable set before each start. Every test calls Start
 * first, then uses Until to pump the loop until the popup, control or text it expects appears.
 */
using JalveDex.Models;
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
    /// <summary>
    /// Being a static initialiser, this runs once before the first test, so every test shares one
    /// server.
    /// </summary>
    private static readonly string LicenseUrl = StartLicenseServer();

    private static string StartLicenseServer()
    {
        var server = RefusingLicenseServer.Create(0);
        // The server is started synchronously so its address is known before any app is built.
        server.StartAsync().GetAwaiter().GetResult();
        return server.Urls.First();
    }

    // Runs the UI loop until find gives something (10 s at most)
    private static T Until<T>(Func<T?> find) where T : class
    {
        // The sleep sits in the loop's increment, so the first check happens without waiting; if
        // find still gives null after the last try, a TimeoutException ends the test.
        for (int i = 0; i < 200; i++, Thread.Sleep(50))
        {
            StandInHost.RunDispatched();
            if (find() is { } found) return found;
        }
        throw new TimeoutException();
    }

    private static SerialKeyPopup? OpenSerialKeyPopup() => StandInHost.OpenPopups.OfType<SerialKeyPopup>().FirstOrDefault();

    // The stored state is set once the App exists (the start-up work runs on the next turn of the UI loop).
    private static void Start(bool registered, string serial = "")
    {
        // This is set before the app is built so that the app sees the server's address.
        Environment.SetEnvironmentVariable("JALVEDEX_LICENSE_URL", LicenseUrl);
        // Clears what an earlier test left behind; xUnit runs the tests of the App collection one
        // at a time, so they can share this host.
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
        // Popups whose content isn't a Border holding a StackLayout give null here and add
        // nothing, so only a popup that holds an ALBrowser is found.
        var browser = Until(() => StandInHost.OpenPopups.Select(p => (p.Content as Border)?.Content as StackLayout)
            .SelectMany(s => s?.Children.OfType<ALBrowser>() ?? []).FirstOrDefault());
        var thanks = "https://registration.example/reg_thank_you?serial=SN-7";
        // This imitates the registration page reaching its thank-you address, with the serial in
        // the query string.
        browser.SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = thanks }, thanks));

        Assert.Equal(("SN-7", true), (Preferences.Get("pref_product_serial_number", ""), Preferences.Get("pref_is_product_registered", false)));
        var popup = Until(OpenSerialKeyPopup);
        Assert.Equal("SN-7", popup.FindByName<Entry>("entrySerialNumber").Text);
        // The registration popup must be gone, leaving the serial popup as the only one open.
        Assert.Single(StandInHost.OpenPopups);
    }

    [Fact]
    public void EnteringASerialShowsTheServersRefusalAndKeepsTheSerial()
    {
        Start(registered: true, serial: "SN-7");
        var popup = Until(OpenSerialKeyPopup);
        popup.FindByName<Entry>("entrySerialNumber").Text = "SN-8";
        popup.FindByName<Button>("btnEnter").SendClicked();

        // FormattedText stays null until the server's answer is shown, so Until waits for it.
        var message = Until(() => popup.FindByName<Label>("lblMessage").FormattedText);
        Assert.StartsWith("Serial number 'SN-8' is not known.", string.Concat(message.Spans.Select(s => s.Text)));
        Assert.Equal("SN-8", Preferences.Get("pref_product_serial_number", ""));
        Assert.Same(popup, OpenSerialKeyPopup());
    }

    [Fact]
    public void AnUnreadableLicenceFileGivesSerialKeyPopupThatCoversTheWelcomePageUntilQuit()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriveRen", "JalveDex Printer", "license.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        SerialKeyPopup popup;
        // Another program holds the licence file, so it can't be read
        using (new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            Start(registered: true, serial: "SN-7");
            popup = Until(OpenSerialKeyPopup);
        }
        // The stream is closed first, because the file can't be deleted while it is held.
        File.Delete(file);

        var nav = (NavigationPage)Application.Current!.Windows[0].Page!;
        var welcome = (WelcomePage)nav.CurrentPage!;
        StandInHost.FilePicks.Enqueue(Path.Combine(Path.GetTempPath(), "some.lbl"));
        // New label, From template, Open existing, then a recent file
        var stack = (VerticalStackLayout)((ScrollView)((Grid)welcome.Content!).Children[1]).Content!;
        // Each tile in the third child of the stack is tapped, and a recent file is then picked;
        // none of this may get past the popup.
        foreach (var tile in ((HorizontalStackLayout)stack.Children[2]).Children.OfType<Border>())
            tile.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(tile);
        ((VerticalStackLayout)stack.Children[3]).Children.OfType<CollectionView>().Single().SendSelected(new RecentFile { Name = "gone", FilePath = "/gone.lbl" });
        StandInHost.RunDispatched();

        Assert.Same(welcome, nav.CurrentPage);
        // The queued pick is still there, so no file picker ran.
        Assert.Single(StandInHost.FilePicks);
        Assert.Empty(StandInHost.Dialogs);
        popup.FindByName<Button>("btnQuit").SendClicked();
        Assert.True(StandInHost.QuitRequested);
    }
}
