/*
 * Caches backend data for the views: meeting notes, the selected note's detail, upcoming meetings
 * and auto-join settings, as notifying properties and observable collections. Every call goes
 * through SendAsync, which returns null on any failure, and each loader updates its state only on
 * a non-null result. SendAsync reads the token from CredentialStore on each request, under the
 * same "AuthToken" key that AuthStore writes, so sign-in and sign-out take effect on the next
 * call. PendingUploads is local only and addressed by Guid.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using SoldeLix.Diagnostics;
using SoldeLix.Models;
using SoldeLix.Networking;
using SoldeLix.Recording;

namespace SoldeLix.Stores;

public sealed class MeetingStore : INotifyPropertyChanged
{
    private static readonly HttpClient Http = new();

    public static MeetingStore Instance { get; } = new();

    private UpcomingMeeting? _nextMeeting;
    private MeetingNoteDetail? _selectedMeeting;
    private bool _autoJoinEnabled;
    private bool _canAutoJoin;

    /// <summary>
    /// New uploads are inserted at index 0, so the list runs newest first.
    /// </summary>
    public ObservableCollection<PendingUpload> PendingUploads { get; } = new();
    public ObservableCollection<MeetingNote> Meetings { get; } = new();
    public ObservableCollection<UpcomingMeeting> UpcomingMeetings { get; } = new();

    public UpcomingMeeting? NextMeeting
    {
        get => _nextMeeting;
        private set { _nextMeeting = value; OnPropertyChanged(); }
    }

    public MeetingNoteDetail? SelectedMeeting
    {
        get => _selectedMeeting;
        private set { _selectedMeeting = value; OnPropertyChanged(); }
    }

    public bool AutoJoinEnabled
    {
        get => _autoJoinEnabled;
        private set { _autoJoinEnabled = value; OnPropertyChanged(); }
    }

    public bool CanAutoJoin
    {
        get => _canAutoJoin;
        private set { _canAutoJoin = value; OnPropertyChanged(); }
    }

    public async Task CheckCalendarStatusAsync()
    {
        var status = await SendAsync<CalendarStatusResponse>(HttpMethod.Get, Endpoints.CalendarStatus());
        // A failed status check leaves CanAutoJoin at its previous value.
        if (status != null) CanAutoJoin = status.Connected;
    }

    public async Task LoadRecallSettingsAsync()
    {
        var settings = await SendAsync<RecallSettings>(HttpMethod.Get, Endpoints.RecallSettings());
        if (settings != null) AutoJoinEnabled = settings.AutoJoinEnabled;
    }

    public async Task SetAutoJoinAsync(bool enabled)
    {
        var settings = await SendAsync<RecallSettings>(HttpMethod.Post, Endpoints.RecallSettings(), new RecallSettings(enabled));
        // The flag takes the value the server sends back rather than the requested one; on failure
        // it stays as it was.
        if (settings != null) AutoJoinEnabled = settings.AutoJoinEnabled;
    }

    public async Task LoadUpcomingMeetingsAsync(int userId)
    {
        var response = await SendAsync<UpcomingMeetingsResponse>(HttpMethod.Get, Endpoints.UpcomingMeetings(userId));
        if (response == null) return;
        // The backend lists them by start time: the first is the next one.
        NextMeeting = response.Meetings.FirstOrDefault();
        Replace(UpcomingMeetings, response.Meetings.Skip(1));
    }

    public async Task SetMeetingBotPreferenceAsync(UpcomingMeeting meeting, bool enabled)
    {
        var result = await SendAsync<SuccessResponse>(HttpMethod.Post, Endpoints.MeetingBotPreference(),
            new BotPreferenceRequest(meeting.CalendarEventId, enabled));
        // The meeting object is changed in place, and only after the server reports success.
        if (result?.Success == true) meeting.BotEnabled = enabled;
    }

    public async Task LoadMeetingsAsync()
    {
        var notes = await SendAsync<List<MeetingNote>>(HttpMethod.Get, Endpoints.MeetingNotes());
        if (notes != null) Replace(Meetings, notes);
    }

    public async Task LoadDetailAsync(int id, string source)
    {
        var detail = await SendAsync<MeetingNoteDetail>(HttpMethod.Get, Endpoints.MeetingNoteDetail(id, source));
        // A failed load keeps the note that was selected before.
        if (detail != null) SelectedMeeting = detail;
    }

    public async Task ToggleActionItemAsync(string meetingId, int noteId, string itemId, bool done)
    {
        var result = await SendAsync<SuccessResponse>(HttpMethod.Post, Endpoints.ActionItem(noteId, itemId),
            new ActionItemRequest(meetingId, done));
        if (result?.Success != true) return;
        // Only the detail currently in SelectedMeeting is updated, by item id; if another note is
        // shown or the id is absent, nothing changes locally.
        var item = SelectedMeeting?.ActionItems.FirstOrDefault(i => i.Id == itemId);
        if (item != null) item.Done = done;
    }

    public Guid AddPendingUpload(string fileName, TimeSpan duration)
    {
        var upload = new PendingUpload { FileName = fileName, Duration = duration, StartedAt = DateTime.Now, Status = UploadStatus.Uploading };
        PendingUploads.Insert(0, upload);
        // The returned Id is the handle that UpdatePendingUpload and DismissPendingUpload take.
        return upload.Id;
    }

    public void UpdatePendingUpload(Guid id, UploadStatus status, int? noteId)
    {
        var upload = PendingUploads.FirstOrDefault(u => u.Id == id);
        // An unknown id, such as one already dismissed, is ignored.
        if (upload == null) return;
        upload.Status = status;
        upload.NoteId = noteId;
    }

    public void DismissPendingUpload(Guid id)
    {
        var upload = PendingUploads.FirstOrDefault(u => u.Id == id);
        if (upload != null) PendingUploads.Remove(upload);
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // The same collection instance is kept and refilled, so views bound to it stay attached.
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    // A refused or failed call is logged and answers null, so the state stays as it was.
    private static async Task<T?> SendAsync<T>(HttpMethod method, string url, object? body = null) where T : class
    {
        try
        {
            // With no body, the request is sent without content.
            using var request = new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) };
            var token = CredentialStore.Load("AuthToken");
            // A blank or missing token sends the request without auth headers.
            if (!string.IsNullOrWhiteSpace(token)) RecordingUploadService.AddRenbezaAuthHeaders(request, token);
            using var response = await Http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            // A success body of JSON null also yields null. A malformed body throws and is handled
            // by the catch below.
            if (response.IsSuccessStatusCode) return JsonSerializer.Deserialize<T>(text);
            AppLogger.Warn("MeetingStore", $"Request refused; method={method}, url='{url}', status={(int)response.StatusCode}, body='{text}'");
        }
        catch (Exception ex)
        {
            AppLogger.Error("MeetingStore", $"Request failed; method={method}, url='{url}'", ex);
        }
        return null;
    }

    private sealed record CalendarStatusResponse([property: JsonPropertyName("connected")] bool Connected);

    private sealed record RecallSettings([property: JsonPropertyName("auto_join_enabled")] bool AutoJoinEnabled);

    private sealed record BotPreferenceRequest(
        [property: JsonPropertyName("calendar_event_id")] string CalendarEventId,
        [property: JsonPropertyName("enabled")] bool Enabled);

    private sealed record ActionItemRequest(
        [property: JsonPropertyName("meeting_id")] string MeetingId,
        [property: JsonPropertyName("done")] bool Done);

    private sealed record SuccessResponse([property: JsonPropertyName("success")] bool Success);

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
