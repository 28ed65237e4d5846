// Stand-in for the Renbeza backend (sign-in, calendar/recall, meeting notes, desktop uploads) and for its
// Vercel blob storage, which can't be had here. In memory only. The sign-in service is a plain stand-in:
// emailed codes are printed on this console, and "Google" is one stand-in account. The billing stand-in
// answers unpaid: every account is on the free plan, and only a test's own call to StubState.MarkPaid
// changes that. The calendar provider and note generation are outside it: their data comes from the seed
// file (--seed seed.json).
// Start: dotnet run --project stubs/RenbezaApi -- --urls http://127.0.0.1:5080 --seed seed.json
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace RenbezaApi;

public static class Program
{
    public static Task Main(string[] args) => Build(args).RunAsync();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var seedPath = builder.Configuration["seed"];
        var seed = seedPath is null ? new JsonObject() : JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();
        builder.Services.AddSingleton(new StubState(seed));
        var app = builder.Build();

        // ── Sign-in ──────────────────────────────────────────────────────────
        app.MapPost("/api/auth/otp/request", (JsonObject body, StubState state) =>
        {
            var email = (string)body["email"]!;
            var isRegistration = (bool?)body["is_registration"] ?? false;
            var refusal = state.RequestCode(email, isRegistration);
            return refusal is null ? Results.Ok(new { success = true }) : Refuse(refusal);
        });

        app.MapPost("/api/auth/otp/verify", (JsonObject body, StubState state) =>
        {
            var account = state.VerifyCode((string)body["email"]!, (string)body["code"]!);
            return account is null
                ? Refuse("That code is not right. Check the latest email and try again.")
                : Results.Ok(new { token = state.IssueToken(account), user = account.User() });
        });

        app.MapGet("/api/auth/google", (string redirect_uri, StubState state) =>
        {
            var token = state.IssueToken(state.GoogleAccount());
            var separator = redirect_uri.Contains('?') ? "&" : "?";
            return Results.Redirect($"{redirect_uri}{separator}token={token}");
        });

        app.MapGet("/api/auth/me", (HttpRequest request, StubState state) =>
            state.Authorize(request) is { } account ? Results.Ok(account.User()) : Results.Unauthorized());

        // ── Calendar and meeting bot (recall) ────────────────────────────────
        app.MapGet("/api/recall/calendar/status", (HttpRequest request, StubState state) =>
            WithAccount(request, state, _ => Results.Ok(new { connected = state.CalendarConnected })));

        app.MapGet("/api/recall/settings", (HttpRequest request, StubState state) =>
            WithAccount(request, state, account => Results.Ok(new { auto_join_enabled = account.AutoJoin })));

        app.MapPost("/api/recall/settings", (HttpRequest request, JsonObject body, StubState state) =>
            WithAccount(request, state, account =>
            {
                account.AutoJoin = (bool)body["auto_join_enabled"]!;
                return Results.Ok(new { auto_join_enabled = account.AutoJoin });
            }));

        app.MapGet("/api/recall/upcoming-meetings", (HttpRequest request, StubState state) =>
            WithAccount(request, state, account => Results.Ok(new JsonObject
            {
                ["success"] = true,
                ["calendar_connected"] = state.CalendarConnected,
                ["meetings"] = new JsonArray(account.Meetings
                    .OrderBy(m => (DateTime)m!["start_time"]!)
                    .Select(m => m!.DeepClone()).ToArray()),
            })));

        app.MapPost("/api/recall/bot-preference", (HttpRequest request, JsonObject body, StubState state) =>
            WithAccount(request, state, account =>
            {
                var meeting = account.Meetings.FirstOrDefault(m => (string?)m!["calendar_event_id"] == (string?)body["calendar_event_id"]);
                if (meeting is null) return Results.NotFound(new { error = "No such calendar event" });
                meeting["bot_enabled"] = (bool)body["enabled"]!;
                return Results.Ok(new { success = true });
            }));

        // ── Meeting notes ────────────────────────────────────────────────────
        app.MapGet("/api/meeting-notes", (HttpRequest request, StubState state) =>
            WithAccount(request, state, account => Results.Ok(account.Notes.DeepClone())));

        app.MapGet("/api/meeting-notes/{id:int}", (int id, HttpRequest request, StubState state) =>
            WithAccount(request, state, account =>
                account.Note(id) is { } note ? Results.Ok(note.DeepClone()) : Results.NotFound(new { error = "No such meeting note" })));

        app.MapPost("/api/meeting-notes/{id:int}/action-items/{itemId}", (int id, string itemId, HttpRequest request, JsonObject body, StubState state) =>
            WithAccount(request, state, account =>
            {
                var item = account.Note(id)?["action_items"]?.AsArray().FirstOrDefault(i => (string?)i!["id"] == itemId);
                if (item is null) return Results.NotFound(new { error = "No such action item" });
                item["done"] = (bool)body["done"]!;
                return Results.Ok(new { success = true });
            }));

        // ── Desktop recordings and blob storage ──────────────────────────────
        app.MapPost("/api/desktop/meeting-notes/upload-token", (HttpRequest request, JsonObject body, StubState state) =>
            WithAccount(request, state, _ => Results.Ok(new { clientToken = state.IssueUploadToken((string)body["payload"]!["pathname"]!) })));

        app.MapPut("/{**pathname}", async (string pathname, HttpRequest request, StubState state) =>
        {
            using var bytes = new MemoryStream();
            await request.Body.CopyToAsync(bytes);
            // The blob URL points back at this stub's own host and path, unlike Vercel Blob, which
            // hands out URLs on its own storage host.
            var url = $"{request.Scheme}://{request.Host}{request.PathBase}/{pathname}";
            return state.StoreBlob(pathname, BearerToken(request), url, bytes.ToArray())
                ? Results.Ok(new { url })
                : Results.Json(new { error = "Upload token does not match this pathname" }, statusCode: StatusCodes.Status403Forbidden);
        });

        app.MapPost("/api/desktop/meeting-notes", (HttpRequest request, JsonObject body, StubState state) =>
            WithAccount(request, state, account =>
            {
                var micUrl = (string?)body["blob_url"] ?? "";
                var systemUrl = (string?)body["blob_url_system"] ?? "";
                if (!state.HasBlob(micUrl) || (systemUrl != "" && !state.HasBlob(systemUrl)))
                    return Refuse("The recording was not found in blob storage");
                return Results.Ok(new { note_id = state.AddDesktopNote(account, (string?)body["file_name"] ?? "recording.m4a") });
            }));

        return app;
    }

    private static IResult Refuse(string message) => Results.BadRequest(new { error = message });

    private static IResult WithAccount(HttpRequest request, StubState state, Func<Account, IResult> handle) =>
        state.Authorize(request) is { } account ? handle(account) : Results.Unauthorized();

    internal static string? BearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
    }
}

public sealed class Account(int id, string email, JsonArray meetings, JsonArray notes)
{
    public int Id { get; } = id;
    public string Email { get; } = email;
    public string Plan { get; set; } = "free";
    public bool AutoJoin { get; set; }
    public JsonArray Meetings { get; } = meetings;
    public JsonArray Notes { get; } = notes;

    public object User() => new { id = Id, email = Email, plan = Plan };

    public JsonNode? Note(int id) => Notes.FirstOrDefault(n => (int?)n!["id"] == id);
}

/// <summary>The stub's whole memory. Tests reach it through app.Services.</summary>
public sealed class StubState(JsonObject seed)
{
    private const string GoogleEmail = "google.user@example.com";
    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _sessions = new();
    private readonly Dictionary<string, string> _uploadTokens = new();
    private readonly Dictionary<string, byte[]> _blobs = new();
    private int _nextNoteId = 1000;

    public bool CalendarConnected => (bool?)seed["calendar_connected"] ?? false;

    public string? RequestCode(string email, bool isRegistration)
    {
        lock (_gate)
        {
            if (isRegistration && _accounts.ContainsKey(email)) return "An account with this email already exists. Sign in instead.";
            if (!isRegistration && !_accounts.ContainsKey(email)) return "No account found for this email. Create an account first.";
            if (isRegistration) Register(email);
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("000000");
            _codes[email] = code;
            Console.WriteLine($"Sign-in code for {email}: {code}");
            return null;
        }
    }

    /// <summary>The code last emailed to this address, as the stub's console shows it.</summary>
    public string? CodeFor(string email)
    {
        lock (_gate) return _codes.GetValueOrDefault(email);
    }

    public Account? VerifyCode(string email, string code)
    {
        lock (_gate)
        {
            if (!_codes.TryGetValue(email, out var expected) || expected != code) return null;
            _codes.Remove(email);
            return _accounts[email];
        }
    }

    public Account GoogleAccount()
    {
        lock (_gate) return _accounts.GetValueOrDefault(GoogleEmail) ?? Register(GoogleEmail);
    }

    /// <summary>For tests only: the billing stand-in otherwise answers unpaid.</summary>
    public void MarkPaid(string email)
    {
        lock (_gate) _accounts[email].Plan = "pro";
    }

    public string IssueToken(Account account)
    {
        lock (_gate)
        {
            var token = NewToken();
            _sessions[token] = account;
            return token;
        }
    }

    public Account? Authorize(HttpRequest request)
    {
        var token = Program.BearerToken(request);
        lock (_gate) return token is null ? null : _sessions.GetValueOrDefault(token);
    }

    public string IssueUploadToken(string pathname)
    {
        lock (_gate) return _uploadTokens[pathname] = NewToken();
    }

    public bool StoreBlob(string pathname, string? clientToken, string url, byte[] bytes)
    {
        lock (_gate)
        {
            if (clientToken is null || _uploadTokens.GetValueOrDefault(pathname) != clientToken) return false;
            _blobs[url] = bytes;
            return true;
        }
    }

    public bool HasBlob(string url)
    {
        lock (_gate) return _blobs.ContainsKey(url);
    }

    public int AddDesktopNote(Account account, string fileName)
    {
        lock (_gate)
        {
            var id = _nextNoteId++;
            account.Notes.Insert(0, new JsonObject
            {
                ["id"] = id,
                ["title"] = Path.GetFileNameWithoutExtension(fileName),
                ["status"] = "processing",
                ["source"] = "desktop",
                ["participants"] = new JsonArray(),
                ["created_date_time"] = DateTime.Now.ToString("s"),
                ["action_items"] = new JsonArray(),
            });
            return id;
        }
    }

    private Account Register(string email)
    {
        // Each account gets its own copy of the calendar and notes, so what one writes the others don't see.
        var account = new Account(_accounts.Count + 1, email,
            seed["meetings"]?.DeepClone().AsArray() ?? new JsonArray(),
            seed["notes"]?.DeepClone().AsArray() ?? new JsonArray());
        _accounts[email] = account;
        return account;
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}
