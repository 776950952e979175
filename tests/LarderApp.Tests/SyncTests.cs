/*
 * Tests the phone's sync layer through its services rather than its screens. This covers the
 * outbox push (RunSyncAsync and its SyncResult), the pull, the pending count and the last-synced
 * time. Most tests start from SyncedPhoneAsync, change rows locally or on the server's HTTP API as
 * another device would, run a push or pull, and compare the local rows with the server's JSON. The
 * offline and null-pull tests instead sign in once to create a home folder. They then start a new
 * phone on that home through environment variables, aimed at a closed port or at a small local
 * server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;
using LarderApp.Host;
using LarderApp.MAUI.Services;
using LarderApp.MAUI.Services.Interfaces;
using LarderApp.MAUI.Sync;
using LarderApp.MAUI.Sync.Interface;
using LarderApp.Tests.Support;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace LarderApp.Tests;

/// <summary>
/// All tests share one Backend fixture; each test signs in a fresh account.
/// </summary>
public class SyncTests(Backend backend) : IClassFixture<Backend>
{
    [Fact]
    public async Task ACreateAnUpdateAndADeleteReachTheServerAndEndSyncedWithTheServersTimeOrRemoved()
    {
        var (phone, user, server) = await SyncedPhoneAsync();
        // The phone comes out of a tuple, so a discard-named using disposes it when the test ends.
        using var _ = phone;
        var snack = (await Get<IRecipeTypeRepository>(phone).GetAllForUserAsync(user)).Single(t => t.Name == "Snack");
        snack.Name = "Snacks";
        await Get<IRecipeTypeService>(phone).UpdateAsync(snack);
        await Get<ICategoryService>(phone).AddAsync(NewCategory(user, "Spices"));
        await Get<ICategoryService>(phone).DeleteAsync((await LocalAsync(phone, user, "Frozen"))!);

        // The three changes push successfully: 3 pushed, no conflicts, no transient failures.
        Assert.Equal(new SyncResult(3, 0, 0), await Get<SyncOutboxService>(phone).RunSyncAsync());

        var spices = (await LocalAsync(phone, user, "Spices"))!;
        var types = await Get<IRecipeTypeRepository>(phone).GetAllForUserAsync(user);
        snack = types.Single(t => t.Id == snack.Id);
        Assert.Equal((SyncStatus.Synced, SyncStatus.Synced), (spices.SyncStatus, snack.SyncStatus));
        // After a push, the local row carries the server's modification time.
        Assert.Equal(spices.LastModifiedUtc, ServerTime(await ServerRowAsync(server, "categories", spices.Id)));
        Assert.Equal(snack.LastModifiedUtc, ServerTime(await ServerRowAsync(server, "recipe-types", snack.Id)));
        Assert.Equal("Snacks", (string)(await ServerRowAsync(server, "recipe-types", snack.Id))!["Name"]!);
        // A pushed delete removes the local row outright.
        Assert.Null(await LocalAsync(phone, user, "Frozen"));
        Assert.DoesNotContain(await ServerRowsAsync(server, "categories"), r => (string)r!["Name"]! == "Frozen");
        Assert.Equal(0, Get<IPendingSyncTracker>(phone).PendingCount);

        // A pull straight after the push changes nothing: local names and times equal the
        // server's.
        await Get<SyncPullService>(phone).PullAsync();
        var local = (await Get<ICategoryRepository>(phone).GetAllForUserAsync(user)).Select(c => (c.Name, c.LastModifiedUtc));
        var remote = (await ServerRowsAsync(server, "categories")).Select(r => ((string)r!["Name"]!, ServerTime(r)));
        Assert.Equal(remote.Order(), local.Order());
    }

    /// <summary>
    /// Both rejected pushes are counted as conflicts, not as failures to retry.
    /// </summary>
    [Fact]
    public async Task AStaleUpdateAndARestrictedDeleteEndConflictAndCountAsConflicts()
    {
        var (phone, user, server) = await SyncedPhoneAsync();
        using var _ = phone;
        var categories = Get<ICategoryService>(phone);
        var pantry = (await LocalAsync(phone, user, "Pantry"))!;
        pantry.Name = "Cupboard";
        await categories.UpdateAsync(pantry);
        // Another device renames it after this phone's edit, so this phone's update is older.
        await RenameOnServerAsync(server, "categories", pantry.Id, "Larder");
        // Eggs and Milk still use Dairy on the server.
        var dairy = (await LocalAsync(phone, user, "Dairy"))!;
        // The server still links Eggs and Milk to Dairy, so it refuses the delete.
        await categories.DeleteAsync(dairy);

        var result = await Get<SyncOutboxService>(phone).RunSyncAsync();

        // Neither change is pushed, and both count as conflicts.
        Assert.Equal(new SyncResult(0, 2, 0), result);
        var repository = Get<ICategoryRepository>(phone);
        Assert.Equal(SyncStatus.Conflict, (await repository.GetByIdAsync(pantry.Id, user))!.SyncStatus);
        Assert.Equal(SyncStatus.Conflict, (await repository.GetByIdAsync(dairy.Id, user))!.SyncStatus);
        // The server keeps the other device's newer name.
        Assert.Equal("Larder", (string)(await ServerRowAsync(server, "categories", pantry.Id))!["Name"]!);
        Assert.NotNull(await ServerRowAsync(server, "categories", dairy.Id));
        // Conflict rows no longer count as pending.
        Assert.Equal(0, Get<IPendingSyncTracker>(phone).PendingCount);
    }

    [Fact]
    public async Task WhenTheServerCannotBeReachedTheRowsStayPendingAndCountAsTransientFailures()
    {
        var (home, account) = (backend.NewHome(), Backend.NewAccount());
        // This sign-in prepares the home folder and records the last-synced time it produced.
        var signedIn = backend.SignIn(account, home);
        var lastSynced = Get<ISyncTimestampTracker>(signedIn).LastSyncedUtc;
        // The first phone is disposed so the next one starts from the same home.
        signedIn.Dispose();
        // Binding to port 0 gets a free port; stopping the listener leaves nothing listening on
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("LARDER_HOME", home);
        Environment.SetEnvironmentVariable("LARDER_API_URL", $"http://127.0.0.1:{closedPort}");
        // The phone starts on that home and points its API at the closed port.
        using var phone = Phone.Start();
        var user = await Backend.UserAsync(phone);
        await Get<ICategoryService>(phone).AddAsync(NewCategory(user, "Spices"));

        var result = await Get<SyncOutboxService>(phone).RunSyncAsync();

        // The unreachable server counts as one transient failure, not as a conflict.
        Assert.Equal(new SyncResult(0, 0, 1), result);
        Assert.Equal(1, Get<IPendingSyncTracker>(phone).PendingCount);
        // The row stays PendingCreate so a later sync can retry it.
        Assert.Equal(SyncStatus.PendingCreate, (await LocalAsync(phone, user, "Spices"))!.SyncStatus);
        // The start's pull failed too, so the last sync is still the sign-in's.
        Assert.Equal(lastSynced, Get<ISyncTimestampTracker>(phone).LastSyncedUtc);
    }

    [Fact]
    public async Task APullAnsweredWithNullKeepsTheLocalRowsAndRecordsNoSync()
    {
        var (home, account) = (backend.NewHome(), Backend.NewAccount());
        var signedIn = backend.SignIn(account, home);
        var lastSynced = Get<ISyncTimestampTracker>(signedIn).LastSyncedUtc;
        // The backend client is taken before disposal so the local server can forward requests
        // with it.
        var backendClient = backend.ClientFor(signedIn);
        signedIn.Dispose();
        // A server that answers the recipes with a JSON null and every other collection as the backend does.
        await using var server = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        // Every resource is relayed from the backend except recipes, which get a JSON null.
        server.MapGet("/api/{resource}", async (string resource) => Results.Content(
            resource == "recipes" ? "null" : await backendClient.GetStringAsync($"/api/{resource}"), "application/json"));
        await server.StartAsync();
        Environment.SetEnvironmentVariable("LARDER_HOME", home);
        // The address is read after start, once the server has bound a real port in place of 0.
        Environment.SetEnvironmentVariable("LARDER_API_URL", server.Urls.First());

        // Starting the phone runs a pull against that server.
        using var phone = Phone.Start();

        // The null pull leaves both seeded recipes in place.
        Assert.Equal(2, (await Get<IRecipeRepository>(phone).GetAllForUserAsync(await Backend.UserAsync(phone))).Count());
        Assert.Equal(lastSynced, Get<ISyncTimestampTracker>(phone).LastSyncedUtc);
    }

    [Fact]
    public async Task APullOverwritesAnOlderSyncedRowKeepsAPendingOneInsertsANewOneAndRemovesAGoneOne()
    {
        var (phone, user, server) = await SyncedPhoneAsync();
        using var _ = phone;
        // The local rename leaves Meat as PendingUpdate.
        var meat = (await LocalAsync(phone, user, "Meat"))!;
        meat.Name = "Butcher";
        await Get<ICategoryService>(phone).UpdateAsync(meat);
        // Another device of the same user changes the server's rows.
        await RenameOnServerAsync(server, "categories", (await LocalAsync(phone, user, "Produce"))!.Id, "Veg");
        // The server renames the same row afterwards, but the pull still keeps the pending local
        // version.
        await RenameOnServerAsync(server, "categories", meat.Id, "Poultry");
        (await server.PostAsJsonAsync("/api/categories", NewCategory(user, "Grains"), SyncOutboxService.JsonPayloadOptions))
            .EnsureSuccessStatusCode();
        (await server.DeleteAsync($"/api/categories/{(await LocalAsync(phone, user, "Frozen"))!.Id}")).EnsureSuccessStatusCode();

        await Get<SyncPullService>(phone).PullAsync();

        var names = (await Get<ICategoryRepository>(phone).GetAllForUserAsync(user)).Select(c => c.Name).Order();
        // The seeded categories are Beverages, Dairy, Frozen, Meat, Pantry and Produce. After the
        // pull, Produce becomes Veg, Meat stays Butcher, Grains is added and Frozen is gone.
        Assert.Equal(new[] { "Beverages", "Butcher", "Dairy", "Grains", "Pantry", "Veg" }, names);
        Assert.Equal(SyncStatus.PendingUpdate, (await LocalAsync(phone, user, "Butcher"))!.SyncStatus);
    }

    [Fact]
    public async Task SavingStampsNewRowsKeepsPendingCreateThroughAnEditAndDeletesOnlyNeverPushedRowsOutright()
    {
        var (phone, user, _) = await SyncedPhoneAsync();
        using var __ = phone;
        var categories = Get<ICategoryService>(phone);
        var repository = Get<ICategoryRepository>(phone);
        // The time is taken before the add, to bound the stamp that saving gives the row.
        var before = DateTime.UtcNow;

        var spices = NewCategory(user, "Spices");
        await categories.AddAsync(spices);
        var stored = (await repository.GetByIdAsync(spices.Id, user))!;
        Assert.Equal(SyncStatus.PendingCreate, stored.SyncStatus);
        Assert.True(stored.LastModifiedUtc >= before);

        stored.Name = "Herbs";
        // Editing a row that was never pushed keeps it PendingCreate.
        await categories.UpdateAsync(stored);
        Assert.Equal(SyncStatus.PendingCreate, (await repository.GetByIdAsync(spices.Id, user))!.SyncStatus);

        await categories.DeleteAsync(stored);
        // Deleting a never-pushed row removes it at once.
        Assert.Null(await repository.GetByIdAsync(spices.Id, user));

        var frozen = (await LocalAsync(phone, user, "Frozen"))!;
        await categories.DeleteAsync(frozen);
        // A synced row is only marked PendingDelete, so its delete can still be pushed.
        Assert.Equal(SyncStatus.PendingDelete, (await repository.GetByIdAsync(frozen.Id, user))!.SyncStatus);
    }

    private static T Get<T>(Phone phone) where T : notnull => phone.Services.GetRequiredService<T>();

    // A fresh account signed in; the sign-in pushed its seeded rows, so every row starts Synced.
    private async Task<(Phone, Guid, HttpClient)> SyncedPhoneAsync()
    {
        // SignIn pushes the seeded rows, so every row starts Synced.
        var phone = backend.SignIn();
        return (phone, await Backend.UserAsync(phone), backend.ClientFor(phone));
    }

    /// <summary>
    /// Makes a category with a new Id for the given user.
    /// </summary>
    private static Category NewCategory(Guid user, string name)
        => new() { Id = Guid.NewGuid(), UserId = user, Name = name };

    /// <summary>
    /// Returns null when no local category has the name, and throws if more than one does.
    /// </summary>
    private static async Task<Category?> LocalAsync(Phone phone, Guid user, string name)
        => (await Get<ICategoryRepository>(phone).GetAllForUserAsync(user)).SingleOrDefault(c => c.Name == name);

    private static async Task<JsonArray> ServerRowsAsync(HttpClient server, string resource)
        => (await server.GetFromJsonAsync<JsonArray>($"/api/{resource}"))!;

    /// <summary>
    /// Finds a server row by the Guid in its "Id" field, or returns null when there is none.
    /// </summary>
    private static async Task<JsonNode?> ServerRowAsync(HttpClient server, string resource, Guid id)
        => (await ServerRowsAsync(server, resource)).SingleOrDefault(r => r!["Id"]!.GetValue<Guid>() == id);

    /// <summary>
    /// Reads the server's "LastModifiedUtc" field as a DateTime.
    /// </summary>
    private static DateTime ServerTime(JsonNode? row) => row!["LastModifiedUtc"]!.GetValue<DateTime>();

    // What another device of the same user does: PUT the server's row back renamed; the server stamps it now.
    private static async Task RenameOnServerAsync(HttpClient server, string resource, Guid id, string name)
    {
        // The server's JSON row is edited in place and sent back whole.
        var row = (await ServerRowAsync(server, resource, id))!;
        row["Name"] = name;
        (await server.PutAsJsonAsync($"/api/{resource}/{id}", row)).EnsureSuccessStatusCode();
    }
}
