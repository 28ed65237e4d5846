/*
 * Runs the upload service end to end against the stub. With a signed-in account, both files go to
 * blob storage and the returned note id opens as a desktop note that is still processing. Without
 * a stored token the service returns null.
 */
using SoldeLix.Recording;
using SoldeLix.Stores;

namespace SoldeLix.Tests;

[Collection("stub")]
public sealed class RecordingUploadServiceTests(StubServer stub)
{
    [Fact]
    public async Task UploadedRecordingOpensAsADesktopNote()
    {
        await stub.SignUpAsync();
        var dir = Directory.CreateTempSubdirectory("renbeza-upload").FullName;
        var mic = Path.Combine(dir, "upload_track.m4a");
        var system = Path.Combine(dir, "system_upload.m4a");
        // The content doesn't matter, since the stub stores whatever bytes it is sent.
        File.WriteAllBytes(mic, new byte[4096]);
        File.WriteAllBytes(system, new byte[2048]);

        var noteId = await new RecordingUploadService().UploadSessionAsync(new ExportedRecordingFiles(mic, system));

        Assert.NotNull(noteId);
        await MeetingStore.Instance.LoadDetailAsync(noteId.Value, "desktop");
        Assert.Equal(noteId, MeetingStore.Instance.SelectedMeeting!.Id);
        Assert.Equal("desktop", MeetingStore.Instance.SelectedMeeting.Source);
        Assert.Equal("processing", MeetingStore.Instance.SelectedMeeting.Status);
    }

    [Fact]
    public async Task WithoutAStoredTokenNothingIsUploaded()
    {
        // Signing out clears the stored token the service needs.
        AuthStore.Instance.SignOut();
        // Files that don't exist: reading them at all would throw.
        var missing = new ExportedRecordingFiles("/nonexistent/upload_track.m4a", "/nonexistent/system_upload.m4a");

        Assert.Null(await new RecordingUploadService().UploadSessionAsync(missing));
    }
}
