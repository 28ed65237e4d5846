/*
 * Models for the upcoming-meetings response and each calendar event in it, with display properties
 * for a bound UI. Setting either auto-join flag also re-raises BotOn, since its value depends on
 * both. Attendee avatars are capped at four, fall back to AttendeeCount when no attendee list is
 * given, and share the palette and hash rule of the meeting-note models.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace SoldeLix.Models;

/// <summary>
/// Meetings defaults to an empty list when the field is absent.
/// </summary>
public class UpcomingMeetingsResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("calendar_connected")]
    public bool CalendarConnected { get; set; }

    [JsonPropertyName("meetings")]
    public List<UpcomingMeeting> Meetings { get; set; } = new();
}

public class UpcomingMeeting : INotifyPropertyChanged
{
    private bool _botScheduled;
    /// <summary>
    /// Null means no explicit override, so BotOn falls back to BotScheduled.
    /// </summary>
    private bool? _botEnabled;

    [JsonPropertyName("calendar_event_id")] public string CalendarEventId { get; set; } = "";
    [JsonPropertyName("title")]             public string Title { get; set; } = "";
    [JsonPropertyName("start_time")]        public DateTime StartTime { get; set; }
    [JsonPropertyName("end_time")]          public DateTime EndTime { get; set; }
    [JsonPropertyName("duration_minutes")]  public int DurationMinutes { get; set; }
    [JsonPropertyName("meeting_url")]       public string MeetingUrl { get; set; }
    [JsonPropertyName("platform")]          public string Platform { get; set; }
    [JsonPropertyName("platform_label")]    public string PlatformLabel { get; set; }
    [JsonPropertyName("attendees")]         public List<Attendee> Attendees { get; set; }
    [JsonPropertyName("attendee_count")]    public int AttendeeCount { get; set; }
    [JsonPropertyName("is_live")]           public bool IsLive { get; set; }
    [JsonPropertyName("declined")]          public bool Declined { get; set; }

    [JsonPropertyName("bot_scheduled")]
    public bool BotScheduled
    {
        get => _botScheduled;
        set { _botScheduled = value; OnPropertyChanged(); OnPropertyChanged(nameof(BotOn)); }
    }

    [JsonPropertyName("bot_enabled")]
    public bool? BotEnabled
    {
        get => _botEnabled;
        set { _botEnabled = value; OnPropertyChanged(); OnPropertyChanged(nameof(BotOn)); }
    }

    // Effective auto-join state: the explicit override when present, otherwise the
    // per-event schedule flag.
    public bool BotOn => BotEnabled ?? BotScheduled;

    /// <summary>
    /// Uses the current culture's AM/PM designator, e.g. 14:05 shows "2:05 PM" under en-US.
    /// </summary>
    public string StartTimeLabel => StartTime.ToString("h:mm tt");
    /// <summary>
    /// Examples: 45 gives "45M", 120 gives "2H", 90 gives "1H 30M".
    /// </summary>
    public string DurationLabel  => DurationMinutes >= 60
        ? (DurationMinutes % 60 != 0 ? $"{DurationMinutes / 60}H {DurationMinutes % 60}M" : $"{DurationMinutes / 60}H")
        : $"{DurationMinutes}M";

    public string PlatformPeopleLabel
    {
        get
        {
            var parts = new List<string>();
            // PlatformLabel is preferred over Platform; e.g. "Zoom" with 5 attendees gives "Zoom ·
            // 5 people", and with neither part the result is empty.
            var platform = PlatformLabel ?? Platform;
            if (!string.IsNullOrEmpty(platform)) parts.Add(platform);
            if (AttendeeCount > 0) parts.Add($"{AttendeeCount} people");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// The separator is always written, so an empty PlatformPeopleLabel leaves "2:05 PM · ".
    /// </summary>
    public string HeroSubtitle => $"{StartTime:h:mm tt} · {PlatformPeopleLabel}";

    // Up to 4 attendee avatars.
    public string Initials1 => GetInitials(Attendees?.ElementAtOrDefault(0)?.Name);
    public string Initials2 => GetInitials(Attendees?.ElementAtOrDefault(1)?.Name);
    public string Initials3 => GetInitials(Attendees?.ElementAtOrDefault(2)?.Name);
    public string Initials4 => GetInitials(Attendees?.ElementAtOrDefault(3)?.Name);

    /// <summary>
    /// Counts the Attendees list when present, otherwise AttendeeCount, so avatars can appear as
    /// "?" placeholders when only the count is known.
    /// </summary>
    public bool ShowAvatar2 => (Attendees?.Count ?? AttendeeCount) > 1;
    public bool ShowAvatar3 => (Attendees?.Count ?? AttendeeCount) > 2;
    public bool ShowAvatar4 => (Attendees?.Count ?? AttendeeCount) > 3;

    public string AvatarColor1 => GetAvatarColor(0);
    public string AvatarColor2 => GetAvatarColor(1);
    public string AvatarColor3 => GetAvatarColor(2);
    public string AvatarColor4 => GetAvatarColor(3);

    private static readonly string[] AvatarColors = { "#C46A44", "#7B9E87", "#8B7355", "#6B85A0", "#9B7EA8", "#A07060" };

    /// <summary>
    /// Uses the first letters of the first two space-separated words, e.g. "ada king lovelace"
    /// gives "AK" and "ada" gives "A".
    /// </summary>
    private static string GetInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";
        var parts = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? $"{char.ToUpper(parts[0][0])}{char.ToUpper(parts[1][0])}" : $"{char.ToUpper(parts[0][0])}";
    }

    /// <summary>
    /// Named attendees get a hash-based colour; empty slots or blank names use their position
    /// instead, so neighbouring placeholders differ.
    /// </summary>
    private string GetAvatarColor(int idx)
    {
        var a = Attendees?.ElementAtOrDefault(idx);
        if (a == null || string.IsNullOrWhiteSpace(a.Name)) return AvatarColors[idx % AvatarColors.Length];
        return AvatarColors[Math.Abs(a.Name.GetHashCode()) % AvatarColors.Length];
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
