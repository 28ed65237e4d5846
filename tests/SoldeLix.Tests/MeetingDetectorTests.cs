/*
 * Feeds lists of window titles to the detector and records the meeting names it raises and how
 * many ends it reports.
 */
using SoldeLix.Recording;

namespace SoldeLix.Tests;

public sealed class MeetingDetectorTests
{
    [Fact]
    public void MeetingIsRaisedOnceNotAfterDismissAndEndsWhenNoneIsLeft()
    {
        using var detector = new MeetingDetector();
        var detected = new List<string>();
        var ended = 0;
        detector.MeetingDetected += detected.Add;
        detector.MeetingEnded += () => ended++;

        detector.Check(new[] { "Inbox - Outlook", "Weekly sync | Microsoft Teams" });
        detector.Check(new[] { "Weekly sync | Microsoft Teams" });
        // A title already raised is not raised again, and a non-meeting title such as an inbox is
        // ignored.
        Assert.Equal(new[] { "Weekly sync" }, detected);

        detector.Dismiss("Weekly sync");
        detector.Check(new[] { "Zoom Meeting", "Meet - abc-defg-hij - Google Chrome" });
        detector.Check(new[] { "Zoom Meeting", "Meet - abc-defg-hij - Google Chrome", "Weekly sync | Microsoft Teams" });
        // Zoom and Meet windows are raised under names taken from their titles, while the
        // dismissed Teams meeting stays silent.
        Assert.Equal(new[] { "Weekly sync", "Zoom meeting", "abc-defg-hij" }, detected);
        Assert.Equal(0, ended);

        detector.Check(new[] { "Chat | Microsoft Teams" });
        // The end comes only once no meeting title is left, and a Teams chat window does not count
        // as one.
        Assert.Equal(1, ended);

        // The end forgot the dismissal: the same meeting opening again is offered again.
        detector.Check(new[] { "Weekly sync | Microsoft Teams" });
        Assert.Equal("Weekly sync", detected[^1]);
        Assert.Equal(4, detected.Count);
    }
}
