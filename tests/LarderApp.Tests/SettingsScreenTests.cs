/*
 * Drives the settings area of a signed-in phone: account and pending-count display, restoring
 * default data, the manage pages for categories and recipe types, the database inspector, the sync
 * test page, sync settings and the title bar's pending count. Each test signs in through the
 * shared fixture, and several compare what the phone shows with the server's lists read over HTTP.
 * The helpers add a row through a manage page's Add dialog, find a list row's 1-based number for
 * commands such as "tap N Delete", and read the names in a server collection.
 */
using System.Net.Http.Json;
using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;
using LarderApp.Host;
using LarderApp.MAUI.Services;
using LarderApp.Tests.Support;
using Microsoft.Extensions.DependencyInjection;

namespace LarderApp.Tests;

// Settings, the manage pages, the database inspector, the sync test page, sync settings and the title bar's sync status.
public class SettingsScreenTests(Backend backend) : IClassFixture<Backend>
{
    [Fact]
    public async Task SettingsShowsTheAccountAndThePendingCountAndRestoreDefaultDataPutsBackADeletedDefault()
    {
        // A fresh account makes the counts depend only on its own seeded data.
        var account = Backend.NewAccount();
        using var phone = backend.SignIn(account);
        // Syncing first makes the pending count start at zero.
        phone.Send("tap Sync Now");
        // Only the text before the flyout section is kept, so labels from the flyout menu cannot
        // satisfy these checks.
        var settings = phone.Send("tap Settings").Split("--- flyout")[0];
        Assert.Contains("label: Cook ", settings);
        Assert.Contains($"label: {account}", settings);
        Assert.Contains("label: Everything is synced.", settings);

        var screen = phone.Send("tap Manage Categories");
        // Delete buttons are addressed by row, so the row number is looked up by name.
        phone.Send($"tap {RowNumber(screen, "Frozen")} Delete");
        phone.Send("tap Delete");
        // Going back to Settings shows the unsynced category delete as one pending change.
        Assert.Contains("label: 1 change(s) waiting to sync.", phone.Send("back"));

        phone.Send("tap Restore Default Data");
        // Restore adds back only the deleted default, Frozen, so it reports 1 item.
        Assert.Contains("label: Added back 1 item(s).", phone.Send("tap Restore"));
        phone.Send("tap OK");
        Assert.Contains("- label: Frozen\n", phone.Send("tap Manage Categories"));
        Assert.Contains("Frozen", await ServerNamesAsync(backend.ClientFor(phone), "categories"));
    }

    [Fact]
    public void ManageCategoriesAddsRenamesDeletesAndMovesTheItemsOfAUsedCategoryBeforeDeletingIt()
    {
        using var phone = backend.SignIn();
        phone.Send("tap Settings");
        var screen = phone.Send("tap Manage Categories");
        Assert.StartsWith("page: ManageEntitiesPage \"Categories\"", screen);
        // Dairy is used by two items, Eggs and Milk, as the delete sheet later names them.
        Assert.Contains("- label: Dairy\n  label: Used by 2\n", screen);

        // A name of just a space is refused as empty.
        Assert.Contains("label: The name can't be empty.", Add(phone, " "));
        phone.Send("tap OK");
        screen = Add(phone, "Spices");
        Assert.Contains("- label: Spices\n  label: Used by 0\n", screen);

        phone.Send($"tap {RowNumber(screen, "Spices")} Rename");
        phone.Send("type 1 dairy");
        // The duplicate check ignores case: "dairy" clashes with Dairy.
        Assert.Contains("label: A Category named 'dairy' already exists.", phone.Send("tap OK"));
        phone.Send("tap OK");
        // The row number from the earlier screen still applies, because the refused rename changed
        // nothing.
        phone.Send($"tap {RowNumber(screen, "Spices")} Rename");
        phone.Send("type 1 Herbs");
        screen = phone.Send("tap OK");
        Assert.Contains("- label: Herbs\n", screen);
        Assert.DoesNotContain("Spices", screen);

        phone.Send($"tap {RowNumber(screen, "Beverages")} Delete");
        screen = phone.Send("tap Delete");
        Assert.DoesNotContain("Beverages", screen);
        // The deleted row waits to upload its delete; its name is free again all the same.
        screen = Add(phone, "Beverages");
        Assert.Contains("- label: Beverages\n  label: Used by 0\n", screen);

        // Deleting a category that is in use opens a sheet that offers a target instead of a plain
        // confirmation.
        screen = phone.Send($"tap {RowNumber(screen, "Dairy")} Delete");
        Assert.Contains("sheet: 'Dairy' is used by 2 ingredients: Eggs, Milk. Move them to:", screen);
        // Picking Pantry moves Eggs and Milk there and deletes Dairy.
        screen = phone.Send("tap Pantry");
        Assert.DoesNotContain("Dairy", screen);
        // Pantry had 2 users and gains Dairy's 2, so it shows 4.
        Assert.Contains("- label: Pantry\n  label: Used by 4\n", screen);
    }

    [Fact]
    public void TheSamePageManagesRecipeTypes()
    {
        using var phone = backend.SignIn();
        phone.Send("tap Settings");
        var screen = phone.Send("tap Manage Recipe Types");
        Assert.StartsWith("page: ManageEntitiesPage \"Recipe Types\"", screen);

        screen = phone.Send($"tap {RowNumber(screen, "Breakfast")} Delete");
        // A recipe type in use gets the same move-and-delete sheet as a category, here naming its
        // one recipe.
        Assert.Contains("sheet: 'Breakfast' is used by 1 recipes: Scrambled Eggs. Move them to:", screen);
        screen = phone.Send("tap Lunch");
        Assert.DoesNotContain("Breakfast", screen);
        // Lunch had no recipes and gains Scrambled Eggs, so it shows 1.
        Assert.Contains("- label: Lunch\n  label: Used by 1\n", screen);
    }

    [Fact]
    public void TheInspectorListsTheLocalRowsWithTheirStates()
    {
        using var phone = backend.SignIn();
        // The sync leaves every seeded row Synced, so only the new category is pending.
        phone.Send("tap Sync Now");
        phone.Send("tap Settings");
        phone.Send("tap Manage Categories");
        Add(phone, "Spices");
        phone.Send("back");
        phone.Send("tap Sync Test");

        var screen = phone.Send("tap View Database");
        Assert.Contains("label: 33 row(s) across 6 entity type(s)", screen);
        // Each inspector row shows the entity type, its sync status and its user, separated by " |
        // ".
        Assert.Contains("- label: Spices\n  label: Category | PendingCreate | user ", screen);
        Assert.Contains("- label: Scrambled Eggs\n  label: Recipe | Synced | user ", screen);

        phone.Send("tap Sync Now");
        // The swipe reloads the inspector, which now shows Spices as Synced.
        Assert.Contains("- label: Spices\n  label: Category | Synced | user ", phone.Send("swipe down"));
    }

    [Fact]
    public async Task OnTheSyncTestPageCreateUpdateAndDeleteAllReachTheServerThroughSyncNow()
    {
        using var phone = backend.SignIn();
        var server = backend.ClientFor(phone);
        phone.Send("tap Settings");
        // The sync test page shows the signed-in state and the active user.
        Assert.Contains("label: Signed in - active user: ", phone.Send("tap Sync Test"));

        phone.Send("tap Create All");
        // "2" picks the page's own Sync Now, the second of the two on screen; the title bar has
        // the other.
        var screen = phone.Send("tap 2 Sync Now");
        // Create All adds one row of each entity: 6 seeded categories become 7, and 2 seeded
        // recipes become 3.
        Assert.Contains("local now has 7 categor(y/ies), 6 recipe type(s), 8 inventory item(s), 3 recipe(s)", screen);
        // Single also proves that exactly one test category reached the server.
        var category = (await ServerNamesAsync(server, "categories")).Single(n => n.StartsWith("Test Category "));
        var recipeType = (await ServerNamesAsync(server, "recipe-types")).Single(n => n.StartsWith("Test RecipeType "));

        phone.Send("tap Update All");
        phone.Send("tap 2 Sync Now");
        // Update All appends " (updated)" to the names of the rows that Create All made.
        Assert.Contains(category + " (updated)", await ServerNamesAsync(server, "categories"));
        Assert.Contains(recipeType + " (updated)", await ServerNamesAsync(server, "recipe-types"));

        phone.Send("tap Delete All");
        screen = phone.Send("tap 2 Sync Now");
        // Delete All brings every count back to the seeded numbers, and no push reported a
        // failure.
        Assert.Contains("local now has 6 categor(y/ies), 5 recipe type(s), 7 inventory item(s), 2 recipe(s)", screen);
        Assert.DoesNotContain("failed:", screen);
        Assert.DoesNotContain(await ServerNamesAsync(server, "recipes"), n => n.StartsWith("Test Recipe "));
        Assert.Equal(6, (await ServerNamesAsync(server, "categories")).Count);

        // Rows made for one account are not updated once another account signs in.
        phone.Send("tap Create All");
        // The variable picks the account used by the next Sign In, so a different user becomes
        // active.
        Environment.SetEnvironmentVariable("LARDER_GOOGLE_ACCOUNT", Backend.NewAccount());
        phone.Send("tap Sign In");
        // The rows from Create All belong to the earlier account, so Update All finds nothing for
        // the new user.
        Assert.Contains("Nothing to update yet - press Create All first.", phone.Send("tap Update All"));
    }

    [Fact]
    public async Task SyncSettingsSyncsDeletesLocalDataAndDeletesLocalAndCloudData()
    {
        using var phone = backend.SignIn();
        var server = backend.ClientFor(phone);
        var user = await Backend.UserAsync(phone);
        var categories = phone.Services.GetRequiredService<ICategoryRepository>();
        phone.Send("tap Settings");
        phone.Send("tap Sync Settings");

        // Sign-in already pushed the seeded rows, so this sync has nothing to push or pull.
        var screen = phone.Send("tap 2 Sync Now");
        Assert.Contains("Push complete - nothing to push.", screen);
        Assert.Contains("Pull complete - up to date with the server.", screen);
        Assert.Contains("label: Pending changes: 0", screen);
        Assert.Equal(6, (await ServerNamesAsync(server, "categories")).Count);

        phone.Send("tap Delete Local Data");
        // The first tap asks for confirmation and the second confirms. All local rows are removed,
        // including the seeded ones.
        Assert.Contains("Local data deleted - 32 row(s) removed.", phone.Send("tap Delete Local Data"));
        Assert.Empty(await categories.GetAllForUserAsync(user));
        // A pull then restores the 6 categories that are still on the server.
        phone.Send("tap 2 Sync Now");
        Assert.Equal(6, (await categories.GetAllForUserAsync(user)).Count());

        phone.Send("tap Delete Local and Cloud Data");
        phone.Send("tap Continue");
        // Deleting local and cloud data takes two confirmations: Continue, then Delete Everything.
        screen = phone.Send("tap Delete Everything");
        Assert.Contains("Server data deleted.", screen);
        Assert.Empty(await categories.GetAllForUserAsync(user));
        // The server's collections are emptied too, not only the local tables.
        Assert.Empty(await ServerNamesAsync(server, "categories"));
        Assert.Empty(await ServerNamesAsync(server, "inventory-items"));
    }

    [Fact]
    public void TheTitleBarsPendingCountFollowsAnEditAndItsSyncNowBringsItToZero()
    {
        using var phone = backend.SignIn();
        // The title bar's Sync Now clears the count shown beside it.
        Assert.Contains("label: Pending: 0\n", phone.Send("tap Sync Now"));
        phone.Send("tap Settings");
        phone.Send("tap Manage Categories");

        // Adding a category raises the title bar's count at once, before any sync.
        Assert.Contains("label: Pending: 1\n", Add(phone, "Spices"));
        Assert.Contains("label: Pending: 0\n", phone.Send("tap Sync Now"));
    }

    /// <summary>
    /// Opens the Add dialog, types the name into its only entry, and returns the screen shown after
    /// OK.
    /// </summary>
    private static string Add(Phone phone, string name)
    {
        phone.Send("tap Add");
        phone.Send($"type 1 {name}");
        return phone.Send("tap OK");
    }

    // The 1-based place of the list row named so, for "tap N Delete".
    private static int RowNumber(string screen, string name)
        => screen.Split('\n').Where(l => l.StartsWith("- label: ")).ToList().IndexOf($"- label: {name}") + 1;

    /// <summary>
    /// Every collection is parsed as Category rows and only Name is kept, so this also serves
    /// recipes, recipe types and inventory items.
    /// </summary>
    private static async Task<List<string>> ServerNamesAsync(HttpClient server, string resource)
        => (await server.GetFromJsonAsync<List<Category>>($"/api/{resource}", SyncOutboxService.JsonPayloadOptions))!
            .Select(c => c.Name).ToList();
}
