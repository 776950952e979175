/*
 * Checks the sign-in flow end to end against the Backend fixture. That covers seeding the defaults
 * on a first sign-in, pulling them on a second phone, failing cleanly when the server is
 * unreachable, the onboarding tour and logging out. Counts are compared locally through the app's
 * repositories and on the server through HTTP, in the same order as Defaults.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using LarderApp.Core.Interfaces;
using LarderApp.Host;
using LarderApp.MAUI.Auth;
using LarderApp.Tests.Support;
using Microsoft.Extensions.DependencyInjection;

namespace LarderApp.Tests;

public class SignInTests(Backend backend) : IClassFixture<Backend>
{
    // Six categories, five recipe types, seven items and two recipes: the defaults, once.
    private static readonly int[] Defaults = [6, 5, 7, 2];

    [Fact]
    public async Task AFirstSignInSeedsTheDefaultsAndShowsTheAccountInTheFlyoutHeader()
    {
        var account = Backend.NewAccount();
        using var phone = backend.SignIn(account);

        // The flyout header's lines come straight after the flyout marker.
        Assert.Contains("--- flyout\nlabel: C\nlabel: Cook ", phone.Screen);
        Assert.Contains($"label: {account}\n", phone.Screen);
        Assert.Equal(Defaults, await LocalCountsAsync(phone));
        // ClientFor carries the phone's access token, so the server counts are that account's
        // rows.
        Assert.Equal(Defaults, await ServerCountsAsync(backend.ClientFor(phone)));
    }

    [Fact]
    public async Task SigningTheSameAccountInAgainOnAnotherPhonePullsItsRowsAndSeedsNothing()
    {
        var account = Backend.NewAccount();
        Guid first;
        using (var phone = backend.SignIn(account))
        {
            first = await Backend.UserAsync(phone);
            phone.Send("resume"); // sends the seeded rows
        }

        // The second phone gets a new, empty data folder. Exact Defaults counts show the rows were
        // pulled and not seeded again, which would have doubled them.
        using var other = backend.SignIn(account);

        Assert.Equal(first, await Backend.UserAsync(other));
        Assert.Equal(Defaults, await LocalCountsAsync(other));
        Assert.Equal(Defaults, await ServerCountsAsync(backend.ClientFor(other)));
    }

    [Fact]
    public async Task ASignInWhileTheBackendCannotBeReachedShowsTheErrorAndStoresNoUser()
    {
        // Binding port 0 and stopping right away yields a local port with nothing listening on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The variables are set directly rather than through StartPhone, because the API address
        // must point at the closed port.
        Environment.SetEnvironmentVariable("LARDER_HOME", backend.NewHome());
        Environment.SetEnvironmentVariable("LARDER_API_URL", $"http://127.0.0.1:{closedPort}");
        using var phone = Phone.Start();

        var screen = phone.Send("tap Sign in with Google");

        Assert.StartsWith("page: SignInPage", screen);
        Assert.Contains("label: Sign-in failed. Please try again.", screen);
        Assert.Contains("button: Sign in with Google\n", screen);
        // The failed sign-in leaves no active user and no tokens.
        await AssertSignedOutAsync(phone);
    }

    [Fact]
    public void SkipAndGetStartedBothEndTheTourOnTheSignInPage()
    {
        // The phone is started but not signed in, so it shows the sign-in page.
        using var phone = backend.StartPhone();

        var screen = phone.Send("tap Take the tour");
        Assert.StartsWith("page: OnboardingPage", screen);
        Assert.Contains("label: Your Larder", screen);
        // Get Started is not shown on the first slide.
        Assert.DoesNotContain("Get Started", screen);
        Assert.StartsWith("page: SignInPage", phone.Send("tap Skip"));

        phone.Send("tap Take the tour");
        phone.Send("swipe left");
        // Two left swipes move the carousel from its first slide to its third.
        screen = phone.Send("swipe left");
        Assert.Contains("label: Always in Sync", screen);
        Assert.StartsWith("page: SignInPage", phone.Send("tap Get Started"));
    }

    [Fact]
    public async Task LoggingOutFromSettingsReturnsToTheSignInPageAndClearsTheUserAndTokens()
    {
        using var phone = backend.SignIn();
        phone.Send("tap Settings");

        // The first tap opens the confirming alert. While the alert is open only its buttons can
        // be tapped, so the second "Log Out" hits the alert's button.
        Assert.StartsWith("alert: Log Out", phone.Send("tap Log Out"));
        var screen = phone.Send("tap Log Out");

        Assert.StartsWith("page: SignInPage", screen);
        await AssertSignedOutAsync(phone);
    }

    private static async Task AssertSignedOutAsync(Phone phone)
    {
        var tokens = phone.Services.GetRequiredService<ITokenStore>();
        Assert.Null(await phone.Services.GetRequiredService<IActiveUserProvider>().GetActiveUserIdAsync());
        Assert.Null(await tokens.GetAccessTokenAsync());
        Assert.Null(await tokens.GetRefreshTokenAsync());
    }

    private static async Task<int[]> LocalCountsAsync(Phone phone)
    {
        var (services, user) = (phone.Services, await Backend.UserAsync(phone));
        return
        [
            (await services.GetRequiredService<ICategoryRepository>().GetAllForUserAsync(user)).Count(),
            (await services.GetRequiredService<IRecipeTypeRepository>().GetAllForUserAsync(user)).Count(),
            (await services.GetRequiredService<IInventoryItemRepository>().GetAllForUserAsync(user)).Count(),
            (await services.GetRequiredService<IRecipeRepository>().GetAllForUserAsync(user)).Count(),
        ];
    }

    private static async Task<int[]> ServerCountsAsync(HttpClient server)
    {
        var counts = new List<int>();
        // Each endpoint answers with a JSON array, and its length is the count.
        foreach (var resource in new[] { "categories", "recipe-types", "inventory-items", "recipes" })
            counts.Add((await server.GetFromJsonAsync<JsonElement>($"/api/{resource}")).GetArrayLength());
        return [.. counts];
    }
}
