/*
 * Small floating window that moves through four states (idle, meeting detected, recording and
 * done) and shows one panel per state. Meeting-detector events are marshalled onto the window's
 * dispatcher before they change state, while clicks start or stop the shared audio capture.
 * Starting waits for capture on a background task and only then switches to Recording, which
 * resets and starts three dispatcher timers for the clock, waveform and blinking dot. Every other
 * state stops those timers and unsubscribes from mic levels. Stopping creates a pending upload row
 * at once, shows Done for two seconds, then exports and uploads in the background, updating or
 * dismissing that row by its id.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using SoldeLix.Diagnostics;
using SoldeLix.Models;
using SoldeLix.Recording;
using SoldeLix.Stores;

namespace SoldeLix.Views.RecordingWidget;

public partial class RecordingWidgetWindow : Window
{
    /// <summary>
    /// The current state decides which panel is visible; every transition goes through SetState,
    /// which also starts and stops the timers.
    /// </summary>
    private enum WidgetState { Idle, MeetingDetected, Recording, Done }

    private WidgetState _state = WidgetState.Idle;
    private string? _detectedMeetingName;
    /// <summary>
    /// Ticks once a second; the displayed elapsed time is counted from these ticks rather than
    /// measured from a clock.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private TimeSpan _elapsed = TimeSpan.Zero;

    public RecordingWidgetWindow()
    {
        InitializeComponent();

        // Timer handlers are attached once here; SetState only starts and stops the timers and
        // never reattaches them.
        _timer.Tick += (_, _) => OnTimerTick();
        _waveTimer.Tick += (_, _) => AnimateWave();
        _blinkTimer.Tick += (_, _) => BlinkDot();

        // Both handlers run their work through Dispatcher.Invoke before touching state or
        // controls.
        App.MeetingDetector.MeetingDetected += OnMeetingDetected;
        App.MeetingDetector.MeetingEnded += OnMeetingEnded;
    }

    // ── Positioning ──────────────────────────────────────────────────────────

    private void Window_Loaded(object sender, RoutedEventArgs e) => PositionTopRight();

    private void PositionTopRight()
    {
        var area = SystemParameters.WorkArea;
        // Keeps a 24-unit margin from the work area's right and top edges, so the taskbar area is
        // excluded; for a 1920-wide work area and a 200-wide window, Left becomes 1696.
        Left = area.Right - ActualWidth - 24;
        Top = area.Top + 24;
    }

    // ── External API ─────────────────────────────────────────────────────────

    public void StartRecordingViaUI()
    {
        // Ignored unless idle, so a request while detected, recording or done does nothing; unlike
        // Idle_Click it does not check the Pro flag.
        if (_state == WidgetState.Idle)
            StartRecording();
    }

    // ── Drag ─────────────────────────────────────────────────────────────────

    private Point _dragStartPoint;
    private bool _mayDrag;

    private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        // Presses that start on the close button or anything inside it are left to that button, so
        // closing never begins a drag.
        if (IsDescendant(e.OriginalSource as DependencyObject, CloseBtn)) return;

        _dragStartPoint = e.GetPosition(RootGrid);
        _mayDrag = true;
    }

    private void Grid_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_mayDrag || e.LeftButton != MouseButtonState.Pressed) return;
        var pos = e.GetPosition(RootGrid);
        // A drag begins only after the pointer moves more than 4 units on either axis from the
        // press point, so an ordinary click does not turn into a window move.
        if (Math.Abs(pos.X - _dragStartPoint.X) > 4 || Math.Abs(pos.Y - _dragStartPoint.Y) > 4)
        {
            // Cleared before DragMove, which runs until the button is released, so a single press
            // starts at most one drag.
            _mayDrag = false;
            DragMove();
        }
    }

    private void Grid_MouseUp(object sender, MouseButtonEventArgs e) => _mayDrag = false;

    private static bool IsDescendant(DependencyObject? element, DependencyObject ancestor)
    {
        while (element != null)
        {
            // Walks up the visual tree from the hit element; a null source, or one outside
            // CloseBtn's subtree, yields false.
            if (element == ancestor) return true;
            element = VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    // ── State ─────────────────────────────────────────────────────────────────

    private void SetState(WidgetState state)
    {
        // Only real changes are logged, but the panel and timer updates below still run when the
        // state is unchanged.
        if (_state != state)
        {
            AppLogger.Info("RecordingWidget", $"State change: {_state} -> {state}");
        }

        _state = state;

        IdlePanel.Visibility         = state == WidgetState.Idle             ? Visibility.Visible : Visibility.Collapsed;
        DetectedPanel.Visibility     = state == WidgetState.MeetingDetected  ? Visibility.Visible : Visibility.Collapsed;
        RecordingPanel.Visibility    = state == WidgetState.Recording        ? Visibility.Visible : Visibility.Collapsed;
        DonePanel.Visibility         = state == WidgetState.Done             ? Visibility.Visible : Visibility.Collapsed;

        if (state == WidgetState.Recording)
        {
            _elapsed  = TimeSpan.Zero;
            _micLevel = 0f;
            TimerText.Text = "00:00";
            // Removing before adding keeps exactly one mic-level subscription even if Recording is
            // entered repeatedly.
            App.AudioCapture.MicLevelChanged -= OnMicLevel;
            App.AudioCapture.MicLevelChanged += OnMicLevel;
            _timer.Start();
            _waveTimer.Start();
            _blinkTimer.Start();
        }
        else
        {
            App.AudioCapture.MicLevelChanged -= OnMicLevel;
            _timer.Stop();
            _waveTimer.Stop();
            _blinkTimer.Stop();
        }

        // Re-anchor to top-right corner whenever panel size changes
        InvalidateMeasure();
        // Repositioning is queued at Loaded priority so it runs after layout has applied the new
        // panel's size to ActualWidth.
        Dispatcher.InvokeAsync(PositionTopRight, DispatcherPriority.Loaded);
    }

    // ── Timer ─────────────────────────────────────────────────────────────────

    private void OnTimerTick()
    {
        _elapsed = _elapsed.Add(TimeSpan.FromSeconds(1));
        // Minutes are the total rather than the hour-wrapped part, so 1 h 5 min 7 s shows as
        // 65:07.
        TimerText.Text = $"{(int)_elapsed.TotalMinutes:00}:{_elapsed.Seconds:00}";
    }

    // ── Mic level + waveform ──────────────────────────────────────────────────

    private readonly Random _rng = new();
    private float _micLevel;

    private void OnMicLevel(float level)
    {
        // Asymmetric smoothing: a rise takes 70% of the new level and a fall only 15%, so the bars
        // jump up quickly and decay slowly; from 0.1, a reading of 0.5 gives 0.38, while a reading
        // of 0 gives 0.085.
        _micLevel = level > _micLevel
            ? _micLevel * 0.3f + level * 0.7f
            : _micLevel * 0.85f + level * 0.15f;
    }

    /// <summary>
    /// Per-bar peak heights, matched by index to Bar1 through Bar5, making the middle bar the
    /// tallest.
    /// </summary>
    private static readonly double[] MaxBarHeights = { 14, 20, 26, 20, 14 };
    private const double MinBarHeight = 3;

    private void AnimateWave()
    {
        // Levels are scaled by 7 and capped at 1, so any smoothed level of about 0.143 or more
        // drives the bars to full height.
        double amplitude = Math.Min(1.0, _micLevel * 7.0);
        var bars = new[] { Bar1, Bar2, Bar3, Bar4, Bar5 };
        for (int i = 0; i < bars.Length; i++)
        {
            // A random factor between 0.88 and 1.12 keeps the bars from moving in lockstep; the
            // middle bar at full amplitude with a factor of 1.0 gets 3 + 23 = 26.
            double variation = 0.88 + _rng.NextDouble() * 0.24;
            bars[i].Height = Math.Max(MinBarHeight, MinBarHeight + amplitude * (MaxBarHeights[i] - MinBarHeight) * variation);
        }
    }

    // ── Blinking dot ──────────────────────────────────────────────────────────

    private readonly DispatcherTimer _blinkTimer = new() { Interval = TimeSpan.FromMilliseconds(700) };
    private bool _dotVisible = true;

    private void BlinkDot()
    {
        _dotVisible = !_dotVisible;
        // The dot alternates between full and faint opacity every 700 ms instead of being hidden,
        // so the space it takes in the layout stays fixed.
        RecDot.Opacity = _dotVisible ? 1.0 : 0.2;
    }

    // ── Waveform animation ────────────────────────────────────────────────────

    private readonly DispatcherTimer _waveTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };

    // ── Click handlers ────────────────────────────────────────────────────────

    private void Idle_Click(object sender, MouseButtonEventArgs e)
    {
        AppLogger.Info("RecordingWidget", "Idle widget clicked");

        // Only Pro users can record from the idle panel; everyone else is sent to the pricing page
        // instead.
        if (AuthStore.Instance.IsPro)
        {
            StartRecording();
        }
        else
        {
            OpenPricingPage();
        }
    }

    private void StartFromDetected_Click(object sender, RoutedEventArgs e)
    {
        AppLogger.Info("RecordingWidget", "Record clicked from detected meeting; meeting='" + (_detectedMeetingName ?? "(unknown)") + "'");
        StartRecording();
    }

    private void GoProFromDetected_Click(object sender, RoutedEventArgs e) => OpenPricingPage();

    private void Dismiss_Click(object sender, RoutedEventArgs e)
    {
        AppLogger.Info("RecordingWidget", "Dismiss clicked; meeting='" + (_detectedMeetingName ?? "(unknown)") + "'");
        // The detector is told about the dismissal only when a meeting name is known; the widget
        // returns to idle either way.
        if (_detectedMeetingName != null)
            App.MeetingDetector.Dismiss(_detectedMeetingName);
        SetState(WidgetState.Idle);
    }

    private void Stop_Click(object sender, MouseButtonEventArgs e)
    {
        AppLogger.Info("RecordingWidget", "Stop clicked");
        StopRecording();
    }

    private void CloseWidget_Click(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled stops it from bubbling to the grid's mouse handlers; the
        // window is hidden rather than closed, so it can be shown again with its subscriptions
        // intact.
        e.Handled = true;
        Hide();
    }

    // ── Meeting detected from background service ───────────────────────────────

    private void OnMeetingDetected(string meetingName)
    {
        Dispatcher.Invoke(() =>
        {
            // Don't interrupt an active recording
            if (_state == WidgetState.Recording) return;

            AppLogger.Info("RecordingWidget", "Meeting detected; meeting='" + meetingName + "'");

            // The name is kept for logging and for Dismiss_Click; a new detection while already in
            // the detected state simply replaces it.
            _detectedMeetingName     = meetingName;
            DetectedMeetingName.Text = meetingName;
            SetState(WidgetState.MeetingDetected);
        });
    }

    private void OnMeetingEnded()
    {
        Dispatcher.Invoke(() =>
        {
            AppLogger.Info("RecordingWidget", "Meeting ended signal received");
            // Only auto-hide if we were just in detected state (no active recording)
            if (_state == WidgetState.MeetingDetected)
                SetState(WidgetState.Idle);
        });
    }

    // ── Recording control ─────────────────────────────────────────────────────

    private void StartRecording()
    {
        // Capture starts off the UI thread, and the state switches to Recording only after
        // StartAsync completes; a failure returns the widget to Idle.
        Task.Run(async () =>
        {
            try
            {
                AppLogger.Info("RecordingWidget", "StartRecording background task started");
                await App.AudioCapture.StartAsync();
                Dispatcher.Invoke(() => SetState(WidgetState.Recording));
                AppLogger.Info("RecordingWidget", "StartRecording complete; UI set to Recording");
            }
            catch (Exception ex)
            {
                AppLogger.Error("RecordingWidget", "StartRecording failed", ex);
                Dispatcher.Invoke(() => SetState(WidgetState.Idle));
            }
        });
    }

    private void StopRecording()
    {
        // Elapsed time and title are captured before SetState, because leaving Recording stops the
        // clock timer; the title is built from the local time down to the second.
        var elapsed = _elapsed;
        var title = "recording_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

        // The pending row is created synchronously so the meetings list can show it right away;
        // its id is what the background task later updates or dismisses.
        var pendingId = MeetingStore.Instance.AddPendingUpload(title, elapsed);

        SetState(WidgetState.Done);

        // Navigate to the meetings list so the user can see the pending row
        if (Application.Current.MainWindow is MainWindow mw)
            mw.NavigateTo("meeting");

        // Return to idle after 2 s
        var doneTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        // The timer stops itself on its first tick and returns to Idle only if nothing else, such
        // as a new meeting detection, changed the state during those two seconds.
        doneTimer.Tick += (_, _) =>
        {
            doneTimer.Stop();
            if (_state == WidgetState.Done) SetState(WidgetState.Idle);
        };
        doneTimer.Start();

        // Finalize, export and upload in the background
        Task.Run(async () =>
        {
            try
            {
                AppLogger.Info("RecordingWidget", "StopRecording background task started");
                var result = await App.AudioCapture.StopAsync();
                // A null result means there is nothing to save, so the pending row is removed
                // instead of updated.
                if (result != null)
                {
                    AppLogger.Info("RecordingWidget", "Recording saved; sessionDirectory='" + result.SessionDirectory + "'");
                    var exportedFiles = await new AudioExportService().ExportForUploadAsync(result);
                    AppLogger.Info("RecordingWidget", "Recording export/upload handoff complete");

                    var uploadService = new RecordingUploadService();
                    var noteId = await uploadService.UploadSessionAsync(exportedFiles);
                    AppLogger.Info("RecordingWidget", $"Upload complete; noteId={noteId}");

                    // Store updates are marshalled to the UI thread; on success the row moves to
                    // Processing with the note id returned by the upload.
                    Dispatcher.Invoke(() =>
                        MeetingStore.Instance.UpdatePendingUpload(pendingId, UploadStatus.Processing, noteId));
                }
                else
                {
                    Dispatcher.Invoke(() => MeetingStore.Instance.DismissPendingUpload(pendingId));
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("RecordingWidget", "StopRecording failed", ex);
                // Any failure during stop, export or upload removes the pending row so it does not
                // stay pending.
                Dispatcher.Invoke(() => MeetingStore.Instance.DismissPendingUpload(pendingId));
            }
        });
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static void OpenPricingPage()
    {
        // UseShellExecute lets the shell open the pricing address in the default browser; launch
        // errors are ignored.
        try { Process.Start(new ProcessStartInfo { FileName = "https://app.renbeza.example/pricing", UseShellExecute = true }); }
        catch { /* ignore */ }
    }
}
