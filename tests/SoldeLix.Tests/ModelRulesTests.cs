/*
 * Pins down the display rules computed by the model classes: duration text, date grouping, the bot
 * override and upload labels.
 */
using SoldeLix.Models;

namespace SoldeLix.Tests;

public sealed class ModelRulesTests
{
    /// <summary>
    /// A given duration string is shown as is; otherwise seconds become minutes, so 125 s reads 2
    /// MIN and 3900 s, which is 65 minutes, reads 1H 5M.
    /// </summary>
    [Theory]
    [InlineData("45 MIN", 0, "45 MIN")]
    [InlineData(null, 125, "2 MIN")]
    [InlineData(null, 3900, "1H 5M")]
    public void MeetingNoteDurationDisplay(string? duration, int seconds, string expected) =>
        Assert.Equal(expected, new MeetingNote { Duration = duration!, DurationSeconds = seconds }.DurationDisplay);

    [Fact]
    public void MeetingNoteDateGroupKey()
    {
        // A live note groups as now whatever its date, and one hour before midnight today falls on
        // yesterday.
        Assert.Equal("now", new MeetingNote { Status = "live", CreatedAt = DateTime.Today.AddDays(-9) }.DateGroupKey);
        Assert.Equal("today", new MeetingNote { Status = "done", CreatedAt = DateTime.Now }.DateGroupKey);
        Assert.Equal("yesterday", new MeetingNote { Status = "done", CreatedAt = DateTime.Today.AddHours(-1) }.DateGroupKey);
        Assert.Equal("earlier", new MeetingNote { Status = "done", CreatedAt = DateTime.Today.AddDays(-2) }.DateGroupKey);
    }

    [Fact]
    public void UpcomingMeetingBotOnPrefersTheExplicitOverride()
    {
        var meeting = new UpcomingMeeting { BotScheduled = true };
        Assert.True(meeting.BotOn);
        meeting.BotEnabled = false;
        Assert.False(meeting.BotOn);
    }

    /// <summary>
    /// Whole hours drop the minutes part: 60 gives 1H, and 90 gives 1H 30M.
    /// </summary>
    [Theory]
    [InlineData(45, "45M")]
    [InlineData(60, "1H")]
    [InlineData(90, "1H 30M")]
    public void UpcomingMeetingDurationLabel(int minutes, string expected) =>
        Assert.Equal(expected, new UpcomingMeeting { DurationMinutes = minutes }.DurationLabel);

    [Fact]
    public void PendingUploadLabels()
    {
        var upload = new PendingUpload { Duration = TimeSpan.FromSeconds(65) };
        Assert.Equal("Uploading…", upload.StatusLabel);
        // Under an hour the label is minutes:seconds, so 65 s is 1:05; from an hour on it reads
        // hours and two-digit minutes, so 61 minutes gives 1h 01m.
        Assert.Equal("1:05", upload.DurationLabel);
        upload.Status = UploadStatus.Done;
        Assert.Equal("Ready", upload.StatusLabel);
        Assert.Equal("1h 01m", new PendingUpload { Duration = TimeSpan.FromMinutes(61) }.DurationLabel);
    }
}
