using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using RenbezaApi;
using SoldeLix.Stores;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoldeLix.Tests;

/// <summary>The stub backend, in process on a free loopback port, with the program's settings pointed at it.</summary>
public sealed class StubServer : IAsyncLifetime
{
    private WebApplication? _app;

    public StubState State => _app!.Services.GetRequiredService<StubState>();

    public async Task InitializeAsync()
    {
        // Keep the program's token and log files out of the real user's folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("renbeza-data").FullName);
        _app = Program.Build(new[]
        {
            "--urls", "http://127.0.0.1:0",
            "--seed", Path.Combine(AppContext.BaseDirectory, "seed.json"),
            "--Logging:LogLevel:Default", "Warning",
        });
        await _app.StartAsync();
        var url = _app.Urls.First();
        Environment.SetEnvironmentVariable("RENBEZA_API_URL", url);
        Environment.SetEnvironmentVariable("RENBEZA_BLOB_URL", url);
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();

    /// <summary>Creates an account and signs in with its emailed code, as AuthWindow does.</summary>
    public async Task<string> SignUpAsync()
    {
        var email = $"user-{Guid.NewGuid():N}@example.com";
        await AuthStore.Instance.RequestOtpAsync(email, isRegistration: true);
        await AuthStore.Instance.VerifyOtpAsync(email, State.CodeFor(email)!, isRegistration: true);
        return email;
    }
}

[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubServer>;
