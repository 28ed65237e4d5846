/*
 * Drives the shared auth store against the in-process stub backend: sign-up, sign-in with an
 * emailed code, refused code requests, the paid plan, Google sign-in through a fake browser, and
 * sign-out. Every test in the collection uses the same store instance, so tests that need a known
 * start call SignOut first. The stub's CodeFor supplies the code a user would read from email.
 */
using SoldeLix.Networking;
using SoldeLix.Stores;

namespace SoldeLix.Tests;

[Collection("stub")]
public sealed class AuthStoreTests(StubServer stub)
{
    private readonly AuthStore _auth = AuthStore.Instance;

    [Fact]
    public async Task SignInWithEmailedCodeEndsAuthenticatedWithTheTokenStored()
    {
        var email = await stub.SignUpAsync();
        // SignUpAsync leaves the new account signed in, so signing out first makes the sign-in
        // below the step under test.
        _auth.SignOut();

        await _auth.RequestOtpAsync(email, isRegistration: false);
        await _auth.VerifyOtpAsync(email, stub.State.CodeFor(email)!, isRegistration: false);

        Assert.True(_auth.IsAuthenticated);
        Assert.Null(_auth.Error);
        // Accounts on the stub stay on the free plan until MarkPaid is called.
        Assert.False(_auth.IsPro);
        Assert.False(string.IsNullOrEmpty(CredentialStore.Load("AuthToken")));
    }

    [Fact]
    public async Task WrongCodeSetsErrorAndStaysSignedOut()
    {
        _auth.SignOut();
        var email = $"user-{Guid.NewGuid():N}@example.com";
        await _auth.RequestOtpAsync(email, isRegistration: true);
        // Picks a code that surely differs from the issued one: if the issued code happens to be
        // 000000, 111111 is sent instead.
        var wrong = stub.State.CodeFor(email) == "000000" ? "111111" : "000000";

        await _auth.VerifyOtpAsync(email, wrong, isRegistration: true);

        Assert.False(_auth.IsAuthenticated);
        Assert.False(_auth.IsLoading);
        Assert.Contains("code", _auth.Error);
        Assert.Null(CredentialStore.Load("AuthToken"));
    }

    [Fact]
    public async Task RequestingCodesIsRefusedForUnknownSignInAndKnownRegistration()
    {
        // The backend's refusal text reaches the caller as the HttpRequestException message.
        var unknown = await Assert.ThrowsAsync<HttpRequestException>(
            () => _auth.RequestOtpAsync($"nobody-{Guid.NewGuid():N}@example.com", isRegistration: false));
        Assert.Contains("No account", unknown.Message);

        var email = await stub.SignUpAsync();
        var known = await Assert.ThrowsAsync<HttpRequestException>(() => _auth.RequestOtpAsync(email, isRegistration: true));
        Assert.Contains("already exists", known.Message);
    }

    [Fact]
    public async Task PaidPlanReportedByTheBackendMakesTheUserPro()
    {
        var email = await stub.SignUpAsync();
        // The plan is set before signing in, so the user record returned on verification already
        // reports it.
        stub.State.MarkPaid(email);

        await _auth.RequestOtpAsync(email, isRegistration: false);
        await _auth.VerifyOtpAsync(email, stub.State.CodeFor(email)!, isRegistration: false);

        Assert.True(_auth.IsPro);
    }

    [Fact]
    public async Task GoogleSignInFollowsTheLoopbackRedirect()
    {
        _auth.SignOut();
        // Process.Start with UseShellExecute runs xdg-open here: this one plays the browser.
        var bin = Directory.CreateTempSubdirectory("renbeza-browser").FullName;
        var browser = Path.Combine(bin, "xdg-open");
        // The script saves the URL it is given next to itself ($0.url) and fetches it with curl,
        // following redirects, so the backend's redirect carries the token on to the app's
        // loopback listener.
        File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" > \"$0.url\"\ncurl -sfL \"$1\" > /dev/null\n");
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            // The time limit makes a redirect that never arrives fail the test instead of hanging
            // it.
            await _auth.SignInWithGoogleAsync().WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        Assert.True(_auth.IsAuthenticated);
        Assert.NotNull(_auth.CurrentUser);
        Assert.False(string.IsNullOrEmpty(CredentialStore.Load("AuthToken")));
        // Windows lets ordinary users listen on localhost, not on 127.0.0.1.
        Assert.Contains("redirect_uri=http%3A%2F%2Flocalhost%3A", File.ReadAllText(browser + ".url"));
    }

    [Fact]
    public async Task SignOutClearsTheTokenAndUser()
    {
        await stub.SignUpAsync();

        _auth.SignOut();

        Assert.False(_auth.IsAuthenticated);
        Assert.Null(_auth.CurrentUser);
        Assert.Null(CredentialStore.Load("AuthToken"));
    }
}
