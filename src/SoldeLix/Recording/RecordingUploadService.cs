/*
 * Uploads a recorded session's audio to blob storage and then registers it with the backend as a
 * meeting note. UploadSessionAsync checks for an auth token and a mic file, uploads the mic track,
 * uploads the system track if it exists, and then sends both blob URLs in one create call. Each
 * blob upload first requests a client token for a new random pathname and then PUTs the file bytes
 * using that token. Every request goes through one shared HttpClient that has no timeout, so only
 * the caller's cancellation token can stop a request. Once the initial checks pass, any failure is
 * thrown as an exception instead of returning null.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SoldeLix.Diagnostics;
using SoldeLix.Networking;

namespace SoldeLix.Recording;

public sealed class RecordingUploadService
{
    /// <summary>
    /// 524288000 is 500 × 1024 × 1024, which matches the "500 MB" error text. The check is strictly
    /// greater than, so a file of exactly this size is accepted.
    /// </summary>
    private const long MaxRecordingUploadBytes = 524288000L;

    /// <summary>
    /// With InfiniteTimeSpan the client never ends a slow upload on its own. Only the ct passed to
    /// each SendAsync call can cancel a request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Returns null when the auth token or the mic path is missing. Otherwise it returns the note
    /// id from the create call, which can also be null. Errors from an upload or the create call
    /// are thrown to the caller.
    /// </summary>
    public async Task<int?> UploadSessionAsync(ExportedRecordingFiles files, CancellationToken ct = default)
    {
        string? authToken = CredentialStore.Load("AuthToken");
        if (string.IsNullOrWhiteSpace(authToken))
        {
            AppLogger.Warn("RecordingUpload", "Skipping recording upload; no auth token found");
            return null;
        }

        // This only checks that the path is not blank. A path that points to no file fails later
        // in UploadBlobAsync with FileNotFoundException.
        if (string.IsNullOrWhiteSpace(files.MicFile))
        {
            AppLogger.Warn("RecordingUpload", "Skipping recording upload; mic M4A file is missing");
            return null;
        }

        AppLogger.Info("RecordingUpload", "Starting recording session upload");

        // "upload_track.m4a" is the name sent to the backend. It is not the blob's storage path,
        // which is random.
        BlobUploadResult micUpload = await UploadBlobAsync(files.MicFile, "upload_track.m4a", authToken, ct);
        BlobUploadResult? systemUpload = null;
        // A system track is optional. If the path is blank or the file does not exist, only a log
        // line is written, and the create call then sends empty strings for the system fields.
        if (!string.IsNullOrWhiteSpace(files.SystemFile) && File.Exists(files.SystemFile))
            systemUpload = await UploadBlobAsync(files.SystemFile, "system_upload.m4a", authToken, ct);
        else
            AppLogger.Info("RecordingUpload", "No system M4A file found; final create call will omit system audio");

        return await CreateMeetingNoteAsync(micUpload, systemUpload, authToken, ct);
    }

    private static async Task<BlobUploadResult> UploadBlobAsync(string path, string backendFileName, string authToken, CancellationToken ct)
    {
        FileInfo file = new(path);
        if (!file.Exists)
            throw new FileNotFoundException("Recording upload file not found", path);
        // Size is checked before any network call, so an oversized file never requests a token.
        if (file.Length > MaxRecordingUploadBytes)
            throw new InvalidOperationException("Recording upload file exceeds 500 MB limit: " + path);

        // The "N" format gives 32 hex digits with no dashes. Every call gets a new pathname, so
        // the mic and system tracks never share a blob.
        string pathname = $"recordings/{Guid.NewGuid():N}.m4a";
        // The token is issued for this exact pathname, so the same pathname must be used to build
        // the PUT URL below.
        string clientToken = await RequestUploadTokenAsync(pathname, authToken, ct);
        string blobUrl = Endpoints.Blob(pathname);
        AppLogger.Info("RecordingUpload", $"Uploading blob bytes; url='{blobUrl}', sourcePath='{path}', backendFileName='{backendFileName}', bytes={file.Length}");

        // The stream stays open until the method ends. StreamContent reads from it while SendAsync
        // sends the body.
        await using FileStream stream = file.OpenRead();
        using HttpRequestMessage request = new(HttpMethod.Put, blobUrl)
        {
            Content = new StreamContent(stream)
        };
        // The PUT is authorised with the client token, not the user's auth token.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", clientToken);
        // The length is sent twice: once in this custom header and once as the standard
        // Content-Length.
        request.Headers.TryAddWithoutValidation("x-content-length", file.Length.ToString());
        request.Content.Headers.ContentLength = file.Length;
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("audio/mp4");

        using HttpResponseMessage response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // ResponseHeadersRead lets SendAsync return once headers arrive, but the whole body is
        // still read here as text.
        string text = await response.Content.ReadAsStringAsync(ct);
        AppLogger.Info("RecordingUpload", $"Blob upload response; pathname='{pathname}', status={(int)response.StatusCode} {response.StatusCode}");
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Blob upload failed for {pathname}: {(int)response.StatusCode} {response.StatusCode} {TrimForLog(text)}");

        // Invalid JSON throws JsonException. A body of JSON null, or one without "url", is caught
        // by the check below.
        BlobPutResponse? parsed = JsonSerializer.Deserialize<BlobPutResponse>(text);
        if (string.IsNullOrWhiteSpace(parsed?.Url))
            throw new InvalidOperationException("Blob upload response missing url for " + pathname + ": " + TrimForLog(text));

        AppLogger.Info("RecordingUpload", $"Blob upload complete; pathname='{pathname}', returnedUrl='{parsed.Url}'");
        return new BlobUploadResult(parsed.Url, backendFileName);
    }

    private static async Task<string> RequestUploadTokenAsync(string pathname, string authToken, CancellationToken ct)
    {
        AppLogger.Info("RecordingUpload", $"Requesting upload token; endpoint='{Endpoints.DesktopMeetingNotesUploadToken()}', pathname='{pathname}'");
        // The payload asks for a single-part upload with an empty callback URL and a null client
        // payload, which is serialised as JSON null.
        UploadTokenRequest requestBody = new(
            "blob.generate-client-token",
            new UploadTokenPayload(
                Pathname: pathname,
                CallbackUrl: "",
                Multipart: false,
                ClientPayload: null
            )
        );

        using HttpRequestMessage request = new(HttpMethod.Post, Endpoints.DesktopMeetingNotesUploadToken())
        {
            Content = JsonContent.Create(requestBody)
        };
        // Both backend calls, the token request and the create call, use the user's auth token
        // through this helper.
        AddRenbezaAuthHeaders(request, authToken);

        using HttpResponseMessage response = await Http.SendAsync(request, ct);
        string text = await response.Content.ReadAsStringAsync(ct);
        AppLogger.Info("RecordingUpload", $"Upload token response; pathname='{pathname}', status={(int)response.StatusCode} {response.StatusCode}");
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Upload token request failed for {pathname}: {(int)response.StatusCode} {response.StatusCode} {TrimForLog(text)}");
        }

        UploadTokenResponse? parsed = JsonSerializer.Deserialize<UploadTokenResponse>(text);
        if (string.IsNullOrWhiteSpace(parsed?.ClientToken))
            throw new InvalidOperationException("Upload token response missing clientToken for " + pathname + ": " + TrimForLog(text));

        // Only the token's length is logged, never its value.
        AppLogger.Info("RecordingUpload", $"Upload token received; pathname='{pathname}', clientTokenLength={parsed.ClientToken.Length}");

        return parsed.ClientToken;
    }

    private static async Task<int?> CreateMeetingNoteAsync(
        BlobUploadResult micUpload,
        BlobUploadResult? systemUpload,
        string authToken,
        CancellationToken ct)
    {
        AppLogger.Info("RecordingUpload", $"Creating desktop meeting note; endpoint='{Endpoints.DesktopMeetingNotes()}', hasSystemAudio={systemUpload != null}");
        // A missing system upload becomes empty strings rather than null. DurationSeconds is
        // always sent as null.
        CreateMeetingNoteRequest body = new(
            BlobUrl: micUpload.Url,
            BlobUrlSystem: systemUpload?.Url ?? "",
            FileName: micUpload.FileName,
            FileNameSystem: systemUpload?.FileName ?? "",
            DurationSeconds: null
        );

        using HttpRequestMessage request = new(HttpMethod.Post, Endpoints.DesktopMeetingNotes())
        {
            Content = JsonContent.Create(body)
        };
        AddRenbezaAuthHeaders(request, authToken);

        using HttpResponseMessage response = await Http.SendAsync(request, ct);
        string text = await response.Content.ReadAsStringAsync(ct);
        AppLogger.Info("RecordingUpload", $"Create meeting note response; status={(int)response.StatusCode} {response.StatusCode}, body='{TrimForLog(text)}'");
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Create meeting note failed: {(int)response.StatusCode} {response.StatusCode} {TrimForLog(text)}");

        CreateNoteResponse? parsed = JsonSerializer.Deserialize<CreateNoteResponse>(text);
        // NoteId is null when the body is JSON null or when note_id is absent or null. The caller
        // then receives null even though the request succeeded.
        AppLogger.Info("RecordingUpload", $"Create meeting note parsed noteId={parsed?.NoteId}");
        return parsed?.NoteId;
    }

    /// <summary>
    /// For example, a 1200-character body containing newlines has each line ending turned into one
    /// space, and only its first 500 characters are kept.
    /// </summary>
    private static string TrimForLog(string value)
    {
        value = value.ReplaceLineEndings(" ");
        return value.Length <= 500 ? value : value[..500];
    }

    /// <summary>
    /// Places the same token in the standard Authorization header and in x-auth-token, both with
    /// the "Bearer " prefix. Because it is internal, other classes in the assembly can call it.
    /// </summary>
    internal static void AddRenbezaAuthHeaders(HttpRequestMessage request, string authToken)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
        request.Headers.TryAddWithoutValidation("x-auth-token", "Bearer " + authToken);
    }

    /// <summary>
    /// Maps the snake_case "note_id" field of the create response.
    /// </summary>
    private sealed record CreateNoteResponse([property: JsonPropertyName("note_id")] int? NoteId);

    private sealed record UploadTokenRequest(
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("payload")] UploadTokenPayload Payload);

    private sealed record UploadTokenPayload(
        [property: JsonPropertyName("pathname")] string Pathname,
        [property: JsonPropertyName("callbackUrl")] string CallbackUrl,
        [property: JsonPropertyName("multipart")] bool Multipart,
        [property: JsonPropertyName("clientPayload")] string? ClientPayload);

    private sealed record UploadTokenResponse([property: JsonPropertyName("clientToken")] string ClientToken);

    private sealed record BlobPutResponse([property: JsonPropertyName("url")] string Url);

    /// <summary>
    /// Pairs the URL returned for an uploaded blob with its backend file name. It is never
    /// serialised itself; its fields are copied into CreateMeetingNoteRequest.
    /// </summary>
    private sealed record BlobUploadResult(string Url, string FileName);

    /// <summary>
    /// This JSON body is posted to the meeting-notes endpoint, with snake_case field names set by
    /// the attributes.
    /// </summary>
    private sealed record CreateMeetingNoteRequest(
        [property: JsonPropertyName("blob_url")] string BlobUrl,
        [property: JsonPropertyName("blob_url_system")] string BlobUrlSystem,
        [property: JsonPropertyName("file_name")] string FileName,
        [property: JsonPropertyName("file_name_system")] string FileNameSystem,
        [property: JsonPropertyName("duration_seconds")] int? DurationSeconds);
}
