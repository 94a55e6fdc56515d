using JalveDex.Core;
using JalveDex.Models;
using LanreviaLogHandler;
using CommunityToolkit.Maui.Views;

namespace JalveDex.Views.Popups;

/// <summary>
/// Message popup page
/// </summary>
public partial class MessagePopup : Popup<object>
{
    #region Private Variables

    private string _titleText;
    private string _messageText;
    private MessageType _messageType;
    private Action<object>? _processCallbackAction;
    private Action<object>? _progressAction;

    #endregion

    #region Constructor

    /// <summary>
    /// Constructor of the <see cref="MessagePopup"/> class to display the message with title and message.
    /// </summary>
    /// <param name="titleText">title of the message</param>
    /// <param name="msgText">content of the message</param>
    public MessagePopup(string titleText, string msgText, MessageType msgType,
        Action<object>? processCallbackAction = null)
    {
        InitializeComponent();

        _titleText = titleText;
        _messageText = msgText;
        _messageType = msgType;

        _processCallbackAction = processCallbackAction;

        // This runs after InitializeComponent and the field assignments because it reads both the
        // named controls and the fields.
        LoadContent();
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Loads the content and buttons according to the MessageType
    /// </summary>
    private void LoadContent()
    {
        try
        {
            lblTitle.Text = _titleText;
            lblMessage.Text = _messageText;
            switch (_messageType)
            {
                case MessageType.Confirmation:
                    btn1.Text = LanguageResourceManager.LBL_OK;
                    btn2.Text = LanguageResourceManager.LBL_CANCEL;
                    btn1.IsVisible = true;
                    btn2.IsVisible = true;
                    break;
                case MessageType.AppUpdate:
                    lblUpdateNotes.Text = LanguageResourceManager.LBL_UPDATE_NOTES;
                    lblUpdateNotes.IsVisible = true;
                    btn1.Text = LanguageResourceManager.LBL_OK;
                    btn2.Text = LanguageResourceManager.LBL_CANCEL;
                    btn1.IsVisible = true;
                    btn2.IsVisible = true;
                    // Only AppUpdate and FileDownload set _progressAction, which is why
                    // Button1Clicked passes it with the null-forgiving operator.
                    _progressAction = ProcessProgressBar;
                    break;
                case MessageType.FileDownload:
                    btn1.Text = LanguageResourceManager.LBL_OK;
                    btn2.Text = LanguageResourceManager.LBL_CANCEL;
                    btn1.IsVisible = true;
                    btn2.IsVisible = true;
                    _progressAction = ProcessProgressBar;
                    break;
                case MessageType.LanguageUpdate:
                    btn1.IsVisible = true;
                    btn2.IsVisible = true;
                    btn1.Text = LanguageResourceManager.LBL_RESTART;
                    btn2.Text = LanguageResourceManager.LBL_CANCEL;
                    break;
                default:
                    btn1.Text = LanguageResourceManager.LBL_OK;
                    btn1.IsVisible = true;
                    break;
            }
        }
        catch (Exception ex)
        {
            // On failure the error is logged and the popup keeps whatever was set before the
            // exception.
            LogHandler.LogError(ex);
        }
    }

    /// <summary>
    /// Event handler for the button 1 click event
    /// </summary>
    /// <param name="sender">object parameter indicating the sender of the event</param>
    /// <param name="e">the event arguments</param>
    private void Button1Clicked(object? sender, EventArgs e)
    {
        switch (_messageType)
        {
            case MessageType.AppUpdate:
            case MessageType.FileDownload:
                btn1.IsVisible = false;
                btn2.IsVisible = false;
                gridProgressBarUpdate.IsVisible = true;
                // Button 1 in these modes starts the work rather than closing. The caller's
                // callback gets the progress action and reports progress by invoking it with a
                // double. The buttons are hidden first so the work cannot be started twice or
                // cancelled mid-way.
                _processCallbackAction?.Invoke(_progressAction!);
                break;
            default:
                // The popup result identifies the button: 1, 2 or 3. Closing is not awaited.
                _ = this.CloseAsync(1);
                break;
        }
    }

    /// <summary>
    /// Event handler for the button 2 click event
    /// </summary>
    /// <param name="sender">object parameter indicating the sender of the event</param>
    /// <param name="e">the event arguments</param>
    private void Button2Clicked(object? sender, EventArgs e)
    {
        _ = this.CloseAsync(2);
    }

    /// <summary>
    /// Event handler for the button 3 click event
    /// </summary>
    /// <param name="sender">object parameter indicating the sender of the event</param>
    /// <param name="e">the event arguments</param>
    private void Button3Clicked(object? sender, EventArgs e)
    {
        _ = this.CloseAsync(3);
    }

    /// <summary>
    /// Callback function to show the progress of the app/file update
    /// </summary>
    /// <param name="sender">progress value (0-1)</param>
    private void ProcessProgressBar(object? sender)
    {
        // Progress may arrive from a background thread, so control updates are marshalled to the
        // UI thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Values that are not a boxed double, such as int or float, are ignored.
            if (sender is double)
            {
                var progress = (double)sender;
                if (_messageType == MessageType.AppUpdate
                    || _messageType == MessageType.FileDownload)
                {
                    if (!progressBarUpdate.IsVisible)
                    {
                        progressBarUpdate.IsVisible = true;
                    }

                    progressBarUpdate.Progress = progress;

                    // Only an exact 1.0 closes the popup, with result 1. Values that stop short of
                    // 1.0 leave it open.
                    if (progress == 1.0)
                    {
                        _ = CloseAsync(1);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Open the update notes in the browser
    /// </summary>
    /// <param name="sender">the calling object</param>
    /// <param name="e">the event arguments</param>
    private async void UpdateNotesTapped(object sender, TappedEventArgs e)
    {
        try
        {
            if (!string.IsNullOrEmpty(AppManager.UpdateNotes))
            {
                try
                {
                    // A malformed address makes the Uri constructor throw. The handler is async
                    // void, so this must be caught here.
                    await Launcher.OpenAsync(new Uri(AppManager.UpdateNotes));
                }
                catch (Exception ex)
                {
                    LogHandler.LogError(ex);
                }
            }
        }
        catch (Exception ex)
        {
            LogHandler.LogError(ex);
        }
    }

    #endregion
}
