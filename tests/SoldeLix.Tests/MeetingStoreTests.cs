/*
 * Exercises the shared meeting store against the stub backend: home-screen calendar data, bot and
 * auto-join preferences, the notes list with its action items, refused calls, and local pending
 * uploads. Each test that calls the backend first signs up a fresh account. That account gets its
 * own copy of the seeded meetings and notes, so writes made by one test don't leak into another.
 */
using SoldeLix.Models;
using SoldeLix.Stores;

namespace SoldeLix.Tests;

[Collection("stub")]
public sealed class MeetingStoreTests(StubServer stub)
{
    private readonly MeetingStore _store = MeetingStore.Instance;

    [Fact]
    public async Task HomeLoadsCalendarStatusSettingsAndUpcomingMeetings()
    {
        await stub.SignUpAsync();

        await _store.CheckCalendarStatusAsync();
        await _store.LoadRecallSettingsAsync();
        await _store.LoadUpcomingMeetingsAsync(AuthStore.Instance.CurrentUser!.Id);

        // The seeded calendar is connected, while auto-join starts off for a new account.
        Assert.True(_store.CanAutoJoin);
        Assert.False(_store.AutoJoinEnabled);
        // The seeded meetings split into NextMeeting and an UpcomingMeetings list of one.
        Assert.Equal("Team stand-up", _store.NextMeeting!.Title);
        Assert.Equal("Design review", Assert.Single(_store.UpcomingMeetings).Title);
        Assert.Equal("AL", _store.NextMeeting.Initials1);
    }

    [Fact]
    public async Task BotPreferenceAndAutoJoinAreKeptByTheBackend()
    {
        await stub.SignUpAsync();
        var userId = AuthStore.Instance.CurrentUser!.Id;
        await _store.LoadUpcomingMeetingsAsync(userId);
        var review = _store.UpcomingMeetings[0];
        Assert.False(review.BotOn);

        await _store.SetMeetingBotPreferenceAsync(review, true);
        await _store.SetAutoJoinAsync(true);
        // The local meeting is updated in place; the reloads below then show that the backend kept
        // both values.
        Assert.True(review.BotOn);

        await _store.LoadUpcomingMeetingsAsync(userId);
        await _store.LoadRecallSettingsAsync();
        Assert.True(_store.UpcomingMeetings[0].BotOn);
        Assert.True(_store.AutoJoinEnabled);
    }

    [Fact]
    public async Task NotesListLoadsAndTickingAnActionItemIsKept()
    {
        await stub.SignUpAsync();

        await _store.LoadMeetingsAsync();
        var note = Assert.Single(_store.Meetings);
        await _store.LoadDetailAsync(note.Id, note.Source);
        var item = _store.SelectedMeeting!.ActionItems[0];
        Assert.Equal("Draft the hiring plan", item.What);

        await _store.ToggleActionItemAsync(item.MeetingId, note.Id, item.Id, true);
        Assert.True(item.Done);

        await _store.LoadDetailAsync(note.Id, note.Source);
        Assert.True(_store.SelectedMeeting!.ActionItems[0].Done);
        Assert.False(_store.SelectedMeeting.ActionItems[1].Done);
    }

    [Fact]
    public async Task RefusedCallsLeaveTheStateAsItWas()
    {
        await stub.SignUpAsync();
        await _store.LoadMeetingsAsync();
        await _store.LoadDetailAsync(_store.Meetings[0].Id, "recall");
        var selected = _store.SelectedMeeting;

        // An id the backend doesn't know gets a not-found answer, which leaves the selected note
        // untouched.
        await _store.LoadDetailAsync(999_999, "desktop");
        Assert.Same(selected, _store.SelectedMeeting);

        AuthStore.Instance.SignOut();
        await _store.LoadMeetingsAsync();
        // After sign-out every call is unauthorized, so the list and the item already loaded keep
        // their values.
        await _store.ToggleActionItemAsync("mtg-1", selected!.Id, "ai-2", true);
        Assert.Single(_store.Meetings);
        Assert.False(selected.ActionItems[1].Done);
    }

    [Fact]
    public void PendingUploadsAddUpdateAndDismiss()
    {
        var first = _store.AddPendingUpload("recording_1", TimeSpan.FromSeconds(65));
        var second = _store.AddPendingUpload("recording_2", TimeSpan.FromSeconds(5));
        // A new upload goes to the front of the list and starts as Uploading.
        Assert.Equal(second, _store.PendingUploads[0].Id);
        Assert.Equal(UploadStatus.Uploading, _store.PendingUploads[0].Status);

        _store.UpdatePendingUpload(first, UploadStatus.Processing, 42);
        var updated = _store.PendingUploads.Single(u => u.Id == first);
        Assert.Equal(42, updated.NoteId);
        Assert.Equal("Processing…", updated.StatusLabel);

        _store.DismissPendingUpload(first);
        _store.DismissPendingUpload(second);
        // These steps touch only the local list, not the backend, and the list ends empty only if
        // no other test left an upload behind.
        Assert.Empty(_store.PendingUploads);
    }
}
