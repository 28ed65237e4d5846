/*
 * Builds every backend URL from two base hosts that come from environment variables, with built-in
 * fallbacks. Because ApiBase and BlobBase are properties, the variable is read again on each call,
 * so a changed setting takes effect on the next request. Query values and the action item id are
 * escaped with Uri.EscapeDataString, while integer ids go in as they are.
 */
namespace SoldeLix.Networking;

/// <summary>The backend's calls, one method each, returning the whole URL. The hosts are settings read at each call.</summary>
public static class Endpoints
{
    private static string ApiBase => Setting("RENBEZA_API_URL", "https://app.renbeza.example");
    private static string BlobBase => Setting("RENBEZA_BLOB_URL", "https://blob.vercel-storage.com");

    public static string RequestOtp() => $"{ApiBase}/api/auth/otp/request";
    public static string VerifyOtp() => $"{ApiBase}/api/auth/otp/verify";
    public static string GoogleSignIn(string redirectUri) => $"{ApiBase}/api/auth/google?redirect_uri={Uri.EscapeDataString(redirectUri)}";
    public static string CurrentUser() => $"{ApiBase}/api/auth/me";

    public static string CalendarStatus() => $"{ApiBase}/api/recall/calendar/status";
    public static string RecallSettings() => $"{ApiBase}/api/recall/settings";
    public static string UpcomingMeetings(int userId) => $"{ApiBase}/api/recall/upcoming-meetings?user_id={userId}";
    public static string MeetingBotPreference() => $"{ApiBase}/api/recall/bot-preference";

    public static string MeetingNotes() => $"{ApiBase}/api/meeting-notes";
    public static string MeetingNoteDetail(int id, string source) => $"{ApiBase}/api/meeting-notes/{id}?source={Uri.EscapeDataString(source)}";
    public static string ActionItem(int noteId, string itemId) => $"{ApiBase}/api/meeting-notes/{noteId}/action-items/{Uri.EscapeDataString(itemId)}";

    public static string DesktopMeetingNotesUploadToken() => $"{ApiBase}/api/desktop/meeting-notes/upload-token";
    public static string DesktopMeetingNotes() => $"{ApiBase}/api/desktop/meeting-notes";
    /// <summary>
    /// The pathname is appended as given, so it may contain its own slashes.
    /// </summary>
    public static string Blob(string pathname) => $"{BlobBase}/{pathname}";

    private static string Setting(string name, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return (string.IsNullOrWhiteSpace(value) ? fallback : value).TrimEnd('/');
    }
}
