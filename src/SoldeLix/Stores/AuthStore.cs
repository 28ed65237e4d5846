/*
 * Holds the app-wide sign-in state and raises PropertyChanged on each property assignment, which
 * window bindings and App use to react. There are two sign-in paths, both ending in SignIn, which
 * persists the token and sets CurrentUser and IsAuthenticated: a one-time code (RequestOtpAsync,
 * then VerifyOtpAsync) and Google via a loopback redirect (SignInWithGoogleAsync). Each public
 * call clears Error and holds IsLoading true until it finishes. ReadAsync turns a non-success
 * response into an HttpRequestException that carries the server's error text.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SoldeLix.Diagnostics;
using SoldeLix.Models;
using SoldeLix.Networking;
using SoldeLix.Recording;

namespace SoldeLix.Stores;

public sealed class AuthStore : INotifyPropertyChanged
{
    private const string TokenKey = "AuthToken";
    private static readonly HttpClient Http = new();
    private static readonly TimeSpan GoogleRedirectTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The single shared instance; App subscribes to it at startup.
    /// </summary>
    public static AuthStore Instance { get; } = new();

    private bool _isAuthenticated;
    private string? _error;
    private bool _isLoading;
    private User? _currentUser;

    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        // Each setter raises PropertyChanged on every assignment, even when the value does not
        // change.
        private set { _isAuthenticated = value; OnPropertyChanged(); }
    }

    public string? Error
    {
        get => _error;
        private set { _error = value; OnPropertyChanged(); }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set { _isLoading = value; OnPropertyChanged(); }
    }

    public User? CurrentUser
    {
        get => _currentUser;
        // IsPro is computed from CurrentUser, so its change is raised here as well.
        private set { _currentUser = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsPro)); }
    }

    // Recording is a paid feature: only a paid plan reported by the backend counts.
    public bool IsPro => CurrentUser?.Plan == "pro";

    /// <summary>
    /// Errors are not caught here: a refused request or a network failure reaches the caller as an
    /// exception, and Error stays null. The reply body is read only to check that the request
    /// succeeded.
    /// </summary>
    public async Task RequestOtpAsync(string email, bool isRegistration)
    {
        Error = null;
        IsLoading = true;
        try
        {
            using var response = await Http.PostAsJsonAsync(Endpoints.RequestOtp(), new OtpRequest(email, isRegistration));
            await ReadAsync<JsonElement>(response);
            AppLogger.Info("Auth", $"Sign-in code requested; email='{email}', isRegistration={isRegistration}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Unlike the other two sign-in calls, failures are caught and reported through Error, so the
    /// caller never sees an exception from this method.
    /// </summary>
    public async Task VerifyOtpAsync(string email, string code, bool isRegistration)
    {
        Error = null;
        IsLoading = true;
        try
        {
            using var response = await Http.PostAsJsonAsync(Endpoints.VerifyOtp(), new VerifyOtpRequest(email, code, isRegistration));
            var session = await ReadAsync<SessionResponse>(response);
            SignIn(session.Token, session.User);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Auth", $"Code verification failed; email='{email}', error='{ex.Message}'");
            Error = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Opens the browser on the sign-in page, passing a loopback URL as the redirect target, and
    /// waits for the browser to request that URL with a token in the query string. The token is
    /// then checked by fetching the current user with it before SignIn runs. Exceptions, including
    /// a timeout, propagate to the caller.
    /// </summary>
    public async Task SignInWithGoogleAsync()
    {
        Error = null;
        IsLoading = true;
        try
        {
            var redirectUri = $"http://localhost:{FreeLoopbackPort()}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(redirectUri);
            listener.Start();
            Process.Start(new ProcessStartInfo { FileName = Endpoints.GoogleSignIn(redirectUri), UseShellExecute = true });

            // WaitAsync throws TimeoutException after five minutes. Leaving the method disposes
            // the listener either way.
            var context = await listener.GetContextAsync().WaitAsync(GoogleRedirectTimeout);
            var token = context.Request.QueryString["token"];
            var page = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(token)
                ? "Renbeza sign-in failed. You can close this tab."
                : "Signed in to Renbeza. You can close this tab.");
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page);
            // The reply page is sent and closed before the token check, so the browser tab shows a
            // result even when sign-in fails.
            context.Response.Close();
            if (string.IsNullOrEmpty(token))
                throw new InvalidOperationException(context.Request.QueryString["error"] ?? "The sign-in redirect carried no token");

            using var request = new HttpRequestMessage(HttpMethod.Get, Endpoints.CurrentUser());
            RecordingUploadService.AddRenbezaAuthHeaders(request, token);
            using var response = await Http.SendAsync(request);
            SignIn(token, await ReadAsync<User>(response));
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Deleting the stored token means later MeetingStore requests go out without authorization.
    /// IsAuthenticated changes last, and that change is what App reacts to.
    /// </summary>
    public void SignOut()
    {
        CredentialStore.Delete(TokenKey);
        CurrentUser = null;
        IsAuthenticated = false;
        AppLogger.Info("Auth", "Signed out");
    }

    private void SignIn(string token, User user)
    {
        // The token is saved before IsAuthenticated changes, so handlers of that change can
        // already make requests that read it from CredentialStore.
        CredentialStore.Save(TokenKey, token);
        CurrentUser = user;
        IsAuthenticated = true;
        AppLogger.Info("Auth", $"Signed in; userId={user.Id}, plan='{user.Plan}'");
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        // The body is read as text first so a failure body can still be parsed for its message.
        // Example: a 400 reply with {"error":"Invalid code"} gives the message "Invalid code",
        // while a 500 reply with a non-JSON body gives "Request failed: 500 InternalServerError".
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(ErrorMessage(text) ?? $"Request failed: {(int)response.StatusCode} {response.StatusCode}");
        return JsonSerializer.Deserialize<T>(text)!;
    }

    private static string? ErrorMessage(string text)
    {
        // Returns null when the body is not JSON or has no "error" field, so the caller falls back
        // to the status text.
        try { return JsonSerializer.Deserialize<ErrorResponse>(text)?.Error; }
        catch (JsonException) { return null; }
    }

    private static int FreeLoopbackPort()
    {
        // Binding to port 0 lets the OS choose a free port; the probe is stopped so HttpListener
        // can bind that port next.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// The request and response records map the backend's snake_case JSON names.
    /// </summary>
    private sealed record OtpRequest(
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("is_registration")] bool IsRegistration);

    private sealed record VerifyOtpRequest(
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("is_registration")] bool IsRegistration);

    private sealed record SessionResponse(
        [property: JsonPropertyName("token")] string Token,
        [property: JsonPropertyName("user")] User User);

    private sealed record ErrorResponse([property: JsonPropertyName("error")] string? Error);

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
