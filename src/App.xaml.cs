/*
 * Starts the app on the sign-in window, creates the shared audio capture and meeting detector, and
 * listens to AuthStore so that signing out swaps the main window back to sign-in. ShowMainApp
 * opens the main window and shows the recording widget after starting meeting polling. OnExit
 * disposes both shared services.
 */
using System.ComponentModel;
using System.Windows;
using SoldeLix.Diagnostics;
using SoldeLix.Recording;
using SoldeLix.Stores;
using SoldeLix.Views;
using SoldeLix.Views.RecordingWidget;

namespace SoldeLix;

public partial class App : Application
{
    /// <summary>
    /// AudioCapture and MeetingDetector are assigned once in OnStartup and hold null! until then,
    /// so read them only after startup has run.
    /// </summary>
    public static AudioCaptureManager AudioCapture { get; private set; } = null!;
    public static MeetingDetector MeetingDetector { get; private set; } = null!;
    public static RecordingWidgetWindow? Widget { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        AudioCapture = new AudioCaptureManager();
        MeetingDetector = new MeetingDetector();
        AuthStore.Instance.PropertyChanged += OnAuthPropertyChanged;

        var authWindow = new AuthWindow();
        MainWindow = authWindow;
        authWindow.Show();
        AppLogger.Info("App", "Started; showing sign-in window");
    }

    public static void ShowMainApp()
    {
        // A closed AuthWindow keeps its store handler, so a later sign-in can call this twice.
        if (Current.MainWindow is Views.MainWindow)
        {
            return;
        }

        var mainWindow = new Views.MainWindow();
        Current.MainWindow = mainWindow;
        mainWindow.Show();

        // The widget is created on the first call and reused later, since sign-out only hides it.
        // A repeated Start call keeps the existing detector timer.
        Widget ??= new RecordingWidgetWindow();
        MeetingDetector.Start();
        Widget.Show();
    }

    private static void OnAuthPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AuthStore.IsAuthenticated))
        {
            return;
        }

        // PropertyChanged runs on whichever thread set IsAuthenticated, so Invoke moves the window
        // work onto the UI thread and blocks the caller until it is done.
        Current.Dispatcher.Invoke(() =>
        {
            // Only a sign-out while the main window is shown does anything here; a change to true
            // returns at once.
            if (AuthStore.Instance.IsAuthenticated || Current.MainWindow is not Views.MainWindow mainWindow)
            {
                return;
            }

            AppLogger.Info("App", "Signed out; returning to sign-in window");

            // Swap MainWindow before closing the old one so OnMainWindowClose does not end the program.
            var authWindow = new AuthWindow();
            Current.MainWindow = authWindow;
            authWindow.Show();
            mainWindow.Close();
            Widget?.Hide();
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        MeetingDetector?.Dispose();
        AudioCapture?.Dispose();
        base.OnExit(e);
    }
}
