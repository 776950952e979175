/*
 * Drives the ingredient screens through the Host's text screen and checks the results both on
 * screen and in the app's stored items. Each test signs a new account in on a new data folder
 * through the shared Backend fixture, so every test starts from the seeded items listed below.
 * Each step is a phone.Send command, and the returned screen text is read with regular
 * expressions. Headers reads the group header lines marked "# ", Rows reads the labels of each
 * item marked "- ", and ItemsAsync reads the stored items through IInventoryItemService for the
 * signed-in user.
 */
using System.Text.RegularExpressions;
using LarderApp.Core.Models;
using LarderApp.Host;
using LarderApp.MAUI.Services.Interfaces;
using LarderApp.Tests.Support;
using Microsoft.Extensions.DependencyInjection;

namespace LarderApp.Tests;

// The seeded items: Dairy: Eggs 12 ea (staple), Milk 1 L; Meat: Chicken Breast; Pantry: Olive Oil, Salt;
// Produce: Garlic 1 ea, Onion 3 ea (all four staples). Eggs is used by the recipe Scrambled Eggs.
public class IngredientScreenTests(Backend backend) : IClassFixture<Backend>
{
    [Fact]
    public void TheListGroupsByCategoryAndTheFilterNarrowsAndUngroupsIt()
    {
        using var phone = backend.SignIn();

        // The list opens grouped, with one "# " header per category and the items in the order of
        // their headers.
        var screen = phone.Send("tap Ingredients");
        Assert.Equal(["Dairy", "Meat", "Pantry", "Produce"], Headers(screen));
        Assert.Equal(["Eggs", "Milk", "Chicken Breast", "Olive Oil", "Salt", "Garlic", "Onion"], Names(screen));

        phone.Send("tap Filter");
        // The filter page's first text field takes the search text, so only names containing "i"
        // remain.
        phone.Send("type 1 i");
        Check(phone, "Staples Only");
        // This matches the first check box or switch that is currently shown as on.
        Check(phone, "[x]"); // Group by Category off
        screen = phone.Send("tap Apply");

        Assert.Contains("label: Search: \"i\", Staples Only", screen);
        Assert.Empty(Headers(screen));
        // The staples are Eggs, Olive Oil, Salt, Garlic and Onion. Eggs and Salt have no "i",
        // which leaves these three, now with no headers.
        Assert.Equal(["Olive Oil", "Garlic", "Onion"], Names(screen));
    }

    [Fact]
    public async Task UpDownAndStapleChangeTheStoredItemAndDownStopsAtZero()
    {
        using var phone = backend.SignIn();
        phone.Send("tap Ingredients");

        // "2 -" is the second "-" on screen, which is Milk's row after Eggs. Milk starts at 1 L,
        // so the first tap takes it to 0 and the second leaves it at 0.
        phone.Send("tap 2 -");
        var screen = phone.Send("tap 2 -");
        Assert.StartsWith("Milk 0 L", Row(screen, 1));
        Assert.Equal(0m, (await ItemAsync(phone, "Milk")).Quantity);

        phone.Send("tap 2 +");
        phone.Send("tap 2 Toggle Staple");
        var milk = await ItemAsync(phone, "Milk");
        Assert.Equal(1m, milk.Quantity);
        Assert.True(milk.IsStaple);
    }

    [Fact]
    public async Task DeletingAnItemARecipeUsesWarnsBeforeItDeletes()
    {
        using var phone = backend.SignIn();
        phone.Send("tap Ingredients");

        // Without a number these taps reach Eggs, the first row and the item Scrambled Eggs uses.
        // Two Delete taps come before the warning alert.
        phone.Send("tap Delete");
        var screen = phone.Send("tap Delete");
        Assert.StartsWith("alert: Used in Recipes", screen);
        Assert.Contains("used in 1 recipe(s)", screen);
        // Cancel closes the alert and leaves Eggs both listed and stored.
        screen = phone.Send("tap Cancel");
        Assert.Contains("Eggs", Names(screen));

        phone.Send("tap Delete");
        phone.Send("tap Delete");
        screen = phone.Send("tap Delete Anyway");
        Assert.DoesNotContain("Eggs", Names(screen));
        // The item is also gone from storage, not only from the list.
        Assert.DoesNotContain("Eggs", (await ItemsAsync(phone)).Select(i => i.Name));
    }

    [Fact]
    public async Task AddSavesAnItemInACategoryMadeOnTheSpotAndRefusesBadInput()
    {
        using var phone = backend.SignIn();
        phone.Send("tap Ingredients");
        Assert.StartsWith("page: IngredientEditPage \"Add Ingredient\"", phone.Send("tap Add Ingredient"));

        // An empty name is refused before any other check.
        Assert.Contains("label: Please enter a name.", phone.Send("tap Add"));
        phone.Send("type 1 eggs");
        // "eggs" is refused even though the stored name is "Eggs".
        Assert.Contains("label: An ingredient named 'eggs' already exists.", phone.Send("tap Add"));

        phone.Send("type 1 Rice");
        // This image button has no description, so the screen names it by its image file. Its
        // prompt is then drawn alone, which makes "entry 1" the prompt's field.
        phone.Send("tap icon_add.svg");
        phone.Send("type 1 Dairy");
        Assert.Contains("label: A category named 'Dairy' already exists.", phone.Send("tap OK"));
        phone.Send("tap icon_add.svg");
        phone.Send("type 1 Grains");
        // A new category name is accepted and becomes the choice in the first picker.
        Assert.Contains("picker 1: Grains", phone.Send("tap OK"));

        // Field 2 is the quantity, and -1 falls below the allowed minimum of 0.
        phone.Send("type 2 -1");
        Assert.Contains("label: Quantity must be a number of 0 or more.", phone.Send("tap Add"));
        phone.Send("type 2 2.5");
        phone.Send("pick 2 kg");
        var screen = phone.Send("tap Add");

        Assert.Contains("label: 'Rice' was added.", screen);
        // The name field is empty again after a successful add, and it has no placeholder.
        Assert.Contains("entry 1: \n", screen);
        var rice = await ItemAsync(phone, "Rice");
        Assert.Equal(("Grains", 2.5m, UoM.kg), (rice.Category!.Name, rice.Quantity, rice.UnitOfMeasure));
    }

    [Fact]
    public async Task EditChangesAnItem()
    {
        using var phone = backend.SignIn();
        phone.Send("tap Ingredients");

        // "2 Edit" is Milk's Edit button. Its form is filled with Milk's name and quantity.
        var screen = phone.Send("tap 2 Edit");
        Assert.StartsWith("page: IngredientEditPage \"Edit Ingredient\"", screen);
        Assert.Contains("entry 1: Milk\n", screen);
        Assert.Contains("entry 2: 1\n", screen);
        phone.Send("type 1 Whole Milk");
        phone.Send("type 2 3");
        screen = phone.Send("tap Save");

        Assert.StartsWith("page: IngredientListPage", screen);
        // The renamed item is still the second row, now showing its new name and quantity.
        Assert.StartsWith("Whole Milk 3 L", Row(screen, 1));
        var milk = await ItemAsync(phone, "Whole Milk");
        Assert.Equal((3m, "Dairy"), (milk.Quantity, milk.Category!.Name));
    }

    [Fact]
    public void TheReportListsACategorysItemsInBothSortOrders()
    {
        using var phone = backend.SignIn();
        // Synced first, so the change below stamps Onion as the most recent.
        phone.Send("tap Sync Now");
        phone.Send("tap Ingredients");
        phone.Send("tap Filter");
        phone.Send("pick 1 Produce");
        phone.Send("tap Apply");
        // With the filter set to Produce the rows are Garlic and Onion, so "2 +" raises Onion from
        // 3 to 4.
        phone.Send("tap 2 +");

        var screen = phone.Send("tap Report");
        Assert.StartsWith("page: InventoryReportPage", screen);
        Assert.Contains("label: Category: Produce, Category, Name", screen);
        // A report row joins its labels: category, name, quantity, unit and staple mark.
        Assert.Equal("Produce Garlic 1 ea Staple", Row(screen, 0));
        Assert.Equal("Produce Onion 4 ea Staple", Row(screen, 1));

        phone.Send("tap Filter");
        Check(phone, "Recently Added");
        screen = phone.Send("tap Apply");
        // Column 1 is the name. Onion comes first under "Recently Added" because it was changed
        // last.
        Assert.Equal(["Onion", "Garlic"], Rows(screen).Select(r => r[1]).ToList());
    }

    // Taps the check box, switch or radio button whose line ends with the text.
    private static void Check(Phone phone, string text)
        => phone.Send("check " + Regex.Match(phone.Screen, $@"^check (\d+): .*{Regex.Escape(text)}$", RegexOptions.Multiline).Groups[1].Value);

    /// <summary>
    /// Top-level group headers carry no indent, so their first line reads "# label: NAME".
    /// </summary>
    private static List<string> Headers(string screen)
        => Regex.Matches(screen, "^# label: (.*)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToList();

    // The labels of each list item, in order.
    private static List<string[]> Rows(string screen)
    {
        // Rows are rebuilt one at a time from the screen text.
        var rows = new List<List<string>>();
        var open = false;
        // Each line is sorted by its leading characters into one of three cases.
        foreach (var line in screen.Split('\n'))
        {
            // A "- " line opens a row. Lines starting with two spaces stay in the open row, and
            // any other line closes it.
            if (line.StartsWith("- ")) rows.Add([]);
            else if (!open || !line.StartsWith("  ")) { open = false; continue; }
            open = true;
            // Stripping two characters removes either the "- " mark or the indent. Only label
            // lines are kept, minus their 7-character "label: " prefix, so "- label: Milk"
            // followed by "  label: 1" gives ["Milk", "1"].
            if (line[2..].TrimStart() is var text && text.StartsWith("label: ")) rows[^1].Add(text[7..]);
        }
        return rows.Select(r => r.ToArray()).ToList();
    }

    private static string Row(string screen, int index) => string.Join(" ", Rows(screen)[index]);

    /// <summary>
    /// The first label of each row is taken as the item's name.
    /// </summary>
    private static List<string> Names(string screen) => Rows(screen).Select(r => r[0]).ToList();

    private static async Task<List<InventoryItem>> ItemsAsync(Phone phone)
    {
        var user = await Backend.UserAsync(phone);
        return (await phone.Services.GetRequiredService<IInventoryItemService>().GetAllForUserAsync(user)).ToList();
    }

    /// <summary>
    /// Single throws when no stored item, or more than one, has the name.
    /// </summary>
    private static async Task<InventoryItem> ItemAsync(Phone phone, string name)
        => (await ItemsAsync(phone)).Single(i => i.Name == name);
}
