/*
 * Polls the main window titles of all processes every three seconds on a timer thread, maps each
 * title through the Rules table to a meeting name, and raises MeetingDetected once for each name
 * that was not seen on the previous poll. MeetingEnded fires when the last meeting window
 * disappears. Dismiss adds a name to a set that suppresses further detections of it; that set is
 * cleared only when no meeting window is left at all. Both events are raised on the timer thread.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using SoldeLix.Diagnostics;

namespace SoldeLix.Recording;

public sealed class MeetingDetector : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);

    // Each rule turns a matching window title into a readable meeting name.
    private static readonly (Regex Title, Func<Match, string> Name)[] Rules =
    {
        (new Regex(@"^Zoom (Meeting|Webinar)\b"), _ => "Zoom meeting"),
        // A Teams meeting or call window is "<meeting> | Microsoft Teams"; the main window's pages are not meetings.
        (new Regex(@"^(?!(Activity|Chat|Teams|Calendar|Calls|Files|Apps) \|)(?<name>[^|]+?) \| Microsoft Teams$"),
            m => m.Groups["name"].Value),
        (new Regex(@"^Meet [-–] (?<name>.+?) - (Google Chrome|Microsoft\u200b? Edge|Mozilla Firefox|Brave)"),
            m => m.Groups["name"].Value),
        (new Regex(@"^(Cisco )?Webex Meetings?\b"), _ => "Webex meeting"),
    };

    private readonly object _gate = new();
    /// <summary>
    /// _active holds the names from the latest poll and is compared against the next one to find
    /// new meetings.
    /// </summary>
    private readonly HashSet<string> _active = new();
    private readonly HashSet<string> _dismissed = new();
    private Timer? _timer;

    public event Action<string>? MeetingDetected;
    public event Action? MeetingEnded;

    /// <summary>
    /// The first poll runs at once (due time zero). Only the first call creates a timer, so
    /// repeated calls do not add pollers.
    /// </summary>
    public void Start() => _timer ??= new Timer(_ => Poll(), null, TimeSpan.Zero, Interval);

    public void Check(IEnumerable<string> windowTitles)
    {
        // OfType drops the titles no rule matched, and ToHashSet merges two windows that give the
        // same meeting name.
        var names = windowTitles.Select(MatchMeeting).OfType<string>().ToHashSet();
        var detected = new List<string>();
        var ended = false;

        lock (_gate)
        {
            // Trace: a poll sees {A}, so A is raised; the user dismisses A; then the next poll
            // sees {A, B}, so only B is raised. When a later poll sees nothing, MeetingEnded fires
            // and the dismissals are forgotten, so A is raised again the next time it appears.
            if (names.Count == 0)
            {
                ended = _active.Count > 0;
                _dismissed.Clear();
            }
            else
            {
                detected.AddRange(names.Where(name => !_active.Contains(name) && !_dismissed.Contains(name)));
            }

            // _active is replaced by the current names on every poll, so a meeting that leaves and
            // returns while another stays open is raised again unless it was dismissed.
            _active.Clear();
            _active.UnionWith(names);
        }

        // Raised outside the lock: handlers marshal to the UI thread, which may call Dismiss.
        foreach (var name in detected)
        {
            AppLogger.Info("MeetingDetector", $"Meeting detected; meeting='{name}'");
            MeetingDetected?.Invoke(name);
        }

        if (ended)
        {
            AppLogger.Info("MeetingDetector", "Meeting ended; no meeting window left");
            MeetingEnded?.Invoke();
        }
    }

    public void Dismiss(string meetingName)
    {
        lock (_gate)
        {
            _dismissed.Add(meetingName);
        }
    }

    public void Dispose() => _timer?.Dispose();

    private void Poll()
    {
        // An exception escaping a timer callback would end the process, so every failure is logged
        // and the next tick tries again.
        try
        {
            Check(ReadWindowTitles());
        }
        catch (Exception ex)
        {
            AppLogger.Error("MeetingDetector", "Meeting check failed", ex);
        }
    }

    private static List<string> ReadWindowTitles()
    {
        var titles = new List<string>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // Processes without a main window report an empty title and are skipped.
                    if (!string.IsNullOrEmpty(process.MainWindowTitle))
                    {
                        titles.Add(process.MainWindowTitle);
                    }
                }
                catch (Exception)
                {
                    // The process exited or is not accessible; skip it.
                }
            }
        }

        return titles;
    }

    private static string? MatchMeeting(string title)
    {
        foreach (var (regex, name) in Rules)
        {
            var match = regex.Match(title);
            if (match.Success)
            {
                return name(match);
            }
        }

        return null;
    }
}
