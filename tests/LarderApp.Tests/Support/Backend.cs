// Test support: the backend stand-in on a free loopback port, and phones (the Host) started against it.
using System.Net.Http.Headers;
using LarderApp.Api;
using LarderApp.Host;
using LarderApp.MAUI.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LarderApp.Tests.Support;

/// <summary>Class fixture: the in-memory backend stand-in on http://127.0.0.1:{a free port}.</summary>
public sealed class Backend : IDisposable
{
    private readonly WebApplication _app;
    private readonly string _homes = Directory.CreateTempSubdirectory("larder-tests-").FullName;

    public Backend()
    {
        _app = ApiServer.Create(["--urls", "http://127.0.0.1:0"]);
        _app.StartAsync().GetAwaiter().GetResult();
        Url = _app.Urls.First();
    }

    public string Url { get; }

    /// <summary>A Google account no test has used yet ("cook.{guid}@example.com").</summary>
    public static string NewAccount() => $"cook.{Guid.NewGuid():N}@example.com";

    /// <summary>A fresh, empty data folder for a phone (LARDER_HOME), removed with the fixture.</summary>
    public string NewHome() => Directory.CreateDirectory(Path.Combine(_homes, Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Starts a phone against this backend on the data folder given (a fresh one by default).</summary>
    public Phone StartPhone(string? home = null, string? account = null)
    {
        Environment.SetEnvironmentVariable("LARDER_HOME", home ?? NewHome());
        Environment.SetEnvironmentVariable("LARDER_API_URL", Url);
        Environment.SetEnvironmentVariable("LARDER_GOOGLE_ACCOUNT", account ?? NewAccount());
        return Phone.Start();
    }

    /// <summary>Starts a phone and signs the account in by tapping the sign-in page's button; the phone shows the shell.</summary>
    public Phone SignIn(string? account = null, string? home = null)
    {
        var phone = StartPhone(home, account);
        var screen = phone.Send("tap Sign in with Google");
        if (screen.Contains("--- flyout")) return phone;
        phone.Dispose();
        throw new InvalidOperationException($"Sign-in did not reach the shell:\n{screen}");
    }

    /// <summary>An HttpClient on this backend with the phone's stored access token, to read or write the server's rows.</summary>
    public HttpClient ClientFor(Phone phone)
    {
        var token = phone.Services.GetRequiredService<ITokenStore>().GetAccessTokenAsync().GetAwaiter().GetResult();
        var client = new HttpClient { BaseAddress = new Uri(Url) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>The id of the user signed in on the phone.</summary>
    public static async Task<Guid> UserAsync(Phone phone)
        => (await phone.Services.GetRequiredService<IActiveUserProvider>().GetActiveUserIdAsync())!.Value;

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)_app).Dispose();
        try { Directory.Delete(_homes, recursive: true); } catch (IOException) { }
    }
}
