// Stand-in for the MAUI platform host (the OS windows, dialogs, pickers, browser launch and UI loop).
// This is the API a test or a run script uses to act as the platform and the user:
//
//   Answers (filled before the app asks; with nothing queued the user cancels):
//     StandInHost.AlertAnswers   Queue<bool>     DisplayAlert(title, message, accept, cancel): true = accept. Empty: false.
//                                                (A one-button DisplayAlert(title, message, cancel) takes no answer.)
//     StandInHost.PromptAnswers  Queue<string?>  DisplayPromptAsync: the text entered and accepted; null = cancel. Empty: null.
//     StandInHost.FilePicks      Queue<string?>  FilePicker.PickAsync / Default.PickAsync: a file path; null = cancel. Empty: null.
//   Records (in order):
//     StandInHost.Dialogs        List<string>    every alert, prompt and picker shown, e.g. "alert: Title | Message -> True".
//     StandInHost.Popups         List<Popup>     every popup shown with ShowPopupAsync; StandInHost.OpenPopups: those not closed.
//                                                ShowPopupAsync completes when the popup calls CloseAsync / CloseAsync(result).
//     StandInHost.LaunchedUris   List<Uri>       Launcher.OpenAsync.
//     StandInHost.QuitRequested  bool            Application.Quit() was called (the host ends the process).
//   Platform:
//     StandInHost.Start(MauiApp)           resolves the IApplication registered by UseMauiApp<T>() and opens its window.
//     StandInHost.Open(IApplication)       creates the window (Application.CreateWindow), loads it, makes its page appear.
//     StandInHost.RunDispatched()          runs the actions posted with Dispatcher.Dispatch (a turn of the UI loop).
//     StandInHost.Reset()                  empties the queues and records.
//   The thread that opens the window or runs the UI loop is the UI thread: its SynchronizationContext posts to the loop,
//   so the app's awaits come back to it, as on a device.
//   Acting as the user, on the elements themselves: Button.SendClicked(), TapGestureRecognizer.SendTapped(view[, point]),
//     PanGestureRecognizer.SendPan(view, status, x, y), PointerGestureRecognizer.SendPointerEntered/Exited(view),
//     setting Entry/Editor/SearchBar.Text (TextChanged), InputView.SendCompleted(), VisualElement.Focus()/Unfocus(),
//     Switch.IsToggled, CheckBox/RadioButton.IsChecked, Slider.Value, Picker.SelectedIndex, CollectionView.SendSelected(item),
//     WebView.SendNavigating/SendNavigated, Page.SendAppearing/SendDisappearing, VisualElement.Layout(rect) (there is no
//     layout pass, so sizes stay -1 until a host gives one). Popups are modal: while one is open, a Send* call on an
//     element outside the topmost open popup does nothing.
// Every dialog, popup, launch and quit is also written to the console, prefixed "[host]".
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    public static class StandInHost
    {
        static readonly object Gate = new();
        public static Queue<bool> AlertAnswers { get; } = new();
        public static Queue<string?> PromptAnswers { get; } = new();
        public static Queue<string?> FilePicks { get; } = new();
        public static List<string> Dialogs { get; } = new();
        public static List<Popup> Popups { get; } = new();
        public static List<Popup> OpenPopups { get; } = new();
        public static List<Uri> LaunchedUris { get; } = new();
        public static bool QuitRequested { get; private set; }

        public static Window Start(MauiApp app) => Open(app.Services.GetRequiredService<IApplication>());

        public static Window Open(IApplication application)
        {
            SynchronizationContext.SetSynchronizationContext(UiThread.Instance);
            return ((Application)application).OpenWindow();
        }

        public static int RunDispatched()
        {
            SynchronizationContext.SetSynchronizationContext(UiThread.Instance);
            return Dispatching.Dispatcher.Main.RunPending();
        }

        sealed class UiThread : SynchronizationContext
        {
            internal static readonly UiThread Instance = new();
            public override void Post(SendOrPostCallback d, object? state) => Dispatching.Dispatcher.Main.Dispatch(() => d(state));
        }

        /// <summary>Whether a user's action reaches the element: while popups are open, only inside the topmost one.</summary>
        internal static bool Reaches(Element element)
        {
            Popup? top;
            lock (Gate) top = OpenPopups.LastOrDefault();
            for (Element? e = element; top != null && e != null; e = e.Parent)
                if (ReferenceEquals(e, top)) return true;
            return top == null;
        }

        public static void Reset()
        {
            lock (Gate)
            {
                AlertAnswers.Clear(); PromptAnswers.Clear(); FilePicks.Clear();
                Dialogs.Clear(); Popups.Clear(); OpenPopups.Clear(); LaunchedUris.Clear();
                QuitRequested = false;
            }
        }

        static void Record(string line)
        {
            lock (Gate) Dialogs.Add(line);
            Console.WriteLine("[host] " + line);
        }

        static T Next<T>(Queue<T> queue, T whenEmpty)
        {
            lock (Gate) return queue.Count > 0 ? queue.Dequeue() : whenEmpty;
        }

        internal static bool AnswerAlert(string title, string message, string? accept, string cancel)
        {
            var answer = accept != null && Next(AlertAnswers, false);
            Record($"alert: {title} | {message} [{accept}/{cancel}] -> {answer}");
            return answer;
        }

        internal static string? AnswerPrompt(string title, string message, string initialValue)
        {
            var answer = Next(PromptAnswers, null);
            Record($"prompt: {title} | {message} [{initialValue}] -> {answer ?? "(cancel)"}");
            return answer;
        }

        internal static string? PickFile(string? title)
        {
            var answer = Next(FilePicks, null);
            Record($"file picker: {title} -> {answer ?? "(cancel)"}");
            return answer;
        }

        internal static void ShowPopup(Popup popup)
        {
            lock (Gate) { Popups.Add(popup); OpenPopups.Add(popup); }
            Console.WriteLine("[host] popup shown: " + popup.GetType().FullName);
        }

        internal static void Launch(Uri uri)
        {
            lock (Gate) LaunchedUris.Add(uri);
            Console.WriteLine("[host] launcher: open " + uri);
        }

        internal static void RequestQuit()
        {
            QuitRequested = true;
            Console.WriteLine("[host] application quit requested");
        }
    }
}
