/*
 * Checks what a cold start and a resume do with a stored user: the shell is shown, rows made on
 * the phone are pushed, and rows already on the server are pulled. Rows are planted directly,
 * either through the phone's category repository as pending or through the server's HTTP API as
 * synced, and both sides are read back by name.
 */
using System.Net.Http.Json;
using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;
using LarderApp.Host;
using LarderApp.MAUI.Services;
using LarderApp.Tests.Support;
using Microsoft.Extensions.DependencyInjection;

namespace LarderApp.Tests;

public class StartTests(Backend backend) : IClassFixture<Backend>
{
    [Fact]
    public void WithNoStoredUserTheWindowShowsTheSignInPage()
    {
        // With a new data folder and no sign-in, there is no stored user.
        using var phone = backend.StartPhone();

        Assert.StartsWith("page: SignInPage", phone.Screen);
        Assert.Contains("button: Sign in with Google", phone.Screen);
    }

    [Fact]
    public async Task WithAStoredUserTheColdStartShowsTheShellPushesPendingRowsAndPullsTheServers()
    {
        var home = backend.NewHome();
        var account = Backend.NewAccount();
        HttpClient server;
        Guid user;
        // Signing in on a known folder stores the user there. The local category is added
        // afterwards, so the phone is closed before it has been sent.
        using (var phone = backend.SignIn(account, home))
        {
            server = backend.ClientFor(phone);
            user = await Backend.UserAsync(phone);
            await AddLocalAsync(phone, user, "Local Spices");
        }
        await AddOnServerAsync(server, user, "Server Grains");

        // The same folder and account are reused. No sign-in tap is made, so the shell comes from
        // the stored user.
        using var restarted = backend.StartPhone(home, account);

        // After the cold start the Home flyout item is the current one.
        Assert.Contains("flyout: Home *", restarted.Screen);
        Assert.Contains("Local Spices", await ServerNamesAsync(server));
        Assert.Contains("Server Grains", await LocalNamesAsync(restarted, user));
    }

    [Fact]
    public async Task ResumingPushesAndPullsAgain()
    {
        using var phone = backend.SignIn();
        var server = backend.ClientFor(phone);
        var user = await Backend.UserAsync(phone);
        await AddLocalAsync(phone, user, "Local Herbs");
        await AddOnServerAsync(server, user, "Server Pulses");
        // Before the resume the local row has not reached the server.
        Assert.DoesNotContain("Local Herbs", await ServerNamesAsync(server));

        phone.Send("resume");

        Assert.Contains("Local Herbs", await ServerNamesAsync(server));
        Assert.Contains("Server Pulses", await LocalNamesAsync(phone, user));
    }

    private static Category NewCategory(Guid user, string name, SyncStatus status)
        => new() { Id = Guid.NewGuid(), UserId = user, Name = name, SyncStatus = status, LastModifiedUtc = DateTime.UtcNow };

    // A row made on this phone and not yet sent.
    private static Task AddLocalAsync(Phone phone, Guid user, string name)
        => phone.Services.GetRequiredService<ICategoryRepository>().AddAsync(NewCategory(user, name, SyncStatus.PendingCreate));

    // A row another device of the same user has sent.
    private static async Task AddOnServerAsync(HttpClient server, Guid user, string name)
        => (await server.PostAsJsonAsync("/api/categories", NewCategory(user, name, SyncStatus.Synced), SyncOutboxService.JsonPayloadOptions))
            .EnsureSuccessStatusCode();

    /// <summary>
    /// Reads the server's category names with the same JSON options used for sending.
    /// </summary>
    private static async Task<List<string>> ServerNamesAsync(HttpClient server)
        => (await server.GetFromJsonAsync<List<Category>>("/api/categories", SyncOutboxService.JsonPayloadOptions))!.Select(c => c.Name).ToList();

    private static async Task<List<string>> LocalNamesAsync(Phone phone, Guid user)
        => (await phone.Services.GetRequiredService<ICategoryRepository>().GetAllForUserAsync(user)).Select(c => c.Name).ToList();
}
