/*
 * JSON-bound models for meeting notes and their action items, plus read-only properties that turn
 * raw fields into display text, avatar data and grouping keys for a bound UI. MeetingNoteDetail
 * extends the list-level MeetingNote with the content of a single note. Speaker and action-item
 * avatars share one palette and one hash formula, so the same name string gets the same colour in
 * both.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace SoldeLix.Models;

public class MeetingNote
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("snippet")] public string Snippet { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; }
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    /// <summary>
    /// Filled from the JSON "participants" array; the Speaker1–3 properties read its first three
    /// entries.
    /// </summary>
    [JsonPropertyName("participants")] public List<string> Speakers { get; set; } = new();
    public string Folder { get; set; }
    [JsonPropertyName("created_date_time")] public DateTime CreatedAt { get; set; }
    [JsonPropertyName("duration")] public string Duration { get; set; }
    /// <summary>
    /// Read only by DurationDisplay, when Duration is null or empty.
    /// </summary>
    public int DurationSeconds { get; set; }
    /// <summary>
    /// Either status string counts as live; any other value, including null, does not.
    /// </summary>
    public bool IsLive => Status is "in_call_recording" or "live";

    [JsonPropertyName("action_items")] public List<V2ActionItem> ActionItems { get; set; } = new();

    private static readonly string[] _avatarPalette = { "#C46A44", "#7B9E87", "#8B7355", "#6B85A0", "#9B7EA8", "#A07060" };

    /// <summary>
    /// Picks a palette entry from the name's hash; blank or missing names take the first entry.
    /// </summary>
    private static string SpeakerColor(string name) =>
        string.IsNullOrWhiteSpace(name) ? _avatarPalette[0]
            : _avatarPalette[Math.Abs(name.GetHashCode()) % _avatarPalette.Length];

    /// <summary>
    /// Takes the first non-space character, upper-cased, e.g. "  bob" gives "B"; null or blank
    /// gives "?".
    /// </summary>
    private static string SpeakerInitial(string name) =>
        string.IsNullOrWhiteSpace(name) ? "?" : char.ToUpper(name.Trim()[0]).ToString();

    /// <summary>
    /// ElementAtOrDefault yields null past the end of Speakers, so absent slots show "?" and the
    /// first palette colour instead of throwing.
    /// </summary>
    public string Speaker1Initial => SpeakerInitial(Speakers.ElementAtOrDefault(0));
    public string Speaker2Initial => SpeakerInitial(Speakers.ElementAtOrDefault(1));
    public string Speaker3Initial => SpeakerInitial(Speakers.ElementAtOrDefault(2));

    public string Speaker1Color => SpeakerColor(Speakers.ElementAtOrDefault(0));
    public string Speaker2Color => SpeakerColor(Speakers.ElementAtOrDefault(1));
    public string Speaker3Color => SpeakerColor(Speakers.ElementAtOrDefault(2));

    public bool ShowSpeaker2 => Speakers.Count >= 2;
    public bool ShowSpeaker3 => Speakers.Count >= 3;
    public bool HasSpeakers => Speakers.Count > 0;

    /// <summary>
    /// A non-empty Duration wins; otherwise seconds are truncated to whole minutes, e.g. 125 gives
    /// "2 MIN" and 4500 gives "1H 15M".
    /// </summary>
    public string DurationDisplay =>
        !string.IsNullOrEmpty(Duration) ? Duration
        : DurationSeconds < 3600 ? $"{DurationSeconds / 60} MIN"
        : $"{DurationSeconds / 3600}H {(DurationSeconds % 3600) / 60}M";

    /// <summary>
    /// Live notes go under "now" regardless of date; the rest compare CreatedAt's date part with
    /// the local DateTime.Today, so anything before yesterday, or dated in the future, falls to
    /// "earlier".
    /// </summary>
    public string DateGroupKey
    {
        get
        {
            if (IsLive) return "now";
            var d = CreatedAt.Date;
            if (d == DateTime.Today) return "today";
            if (d == DateTime.Today.AddDays(-1)) return "yesterday";
            return "earlier";
        }
    }
}

/// <summary>
/// Topics and Decisions default to empty lists; Summary and Properties stay null when the JSON
/// omits them.
/// </summary>
public class MeetingNoteDetail : MeetingNote
{
    [JsonPropertyName("summary_text")]   public string Summary { get; set; }
    [JsonPropertyName("properties")]     public V2Properties Properties { get; set; }
    [JsonPropertyName("topics")]         public List<V2Topic> Topics { get; set; } = new();
    [JsonPropertyName("decisions")]      public List<string> Decisions { get; set; } = new();
}

public class V2ActionItem : INotifyPropertyChanged
{
    [JsonPropertyName("id")]         public string Id { get; set; } = "";
    [JsonPropertyName("meeting_id")] public string MeetingId { get; set; } = "";
    [JsonPropertyName("what")]       public string What { get; set; } = "";
    [JsonPropertyName("who")]        public string Who { get; set; }
    [JsonPropertyName("due")]        public string Due { get; set; }

    private bool _done;
    [JsonPropertyName("done")]
    public bool Done
    {
        get => _done;
        // Notifies on every set, even when the value is unchanged; it is the only notifying
        // property here.
        set { _done = value; OnPropertyChanged(); }
    }

    private static readonly string[] AvatarColors = { "#C46A44", "#7B9E87", "#8B7355", "#6B85A0", "#9B7EA8", "#A07060" };

    public bool HasDue => !string.IsNullOrEmpty(Due);

    public string WhoInitial => string.IsNullOrWhiteSpace(Who) ? "?" : char.ToUpper(Who.Trim()[0]).ToString();
    /// <summary>
    /// Same palette and hash rule as MeetingNote speakers, so an owner's colour matches their
    /// speaker avatar.
    /// </summary>
    public string WhoAvatarColor =>
        string.IsNullOrWhiteSpace(Who) ? AvatarColors[0] : AvatarColors[Math.Abs(Who.GetHashCode()) % AvatarColors.Length];

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
