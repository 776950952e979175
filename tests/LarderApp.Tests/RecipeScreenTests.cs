/*
 * Drives the recipe screens of a signed-in phone with text commands and checks the screen text
 * that each command returns. It then confirms the outcome through the phone's own services and,
 * for sync, through the server's API. Each test signs in through the shared Backend fixture and
 * disposes the phone when it ends. The helpers at the bottom read list names off a screen, load
 * the user's recipes and inventory items, and change an item's stock. Every expectation rests on
 * the two seeded recipes described above the class, so their order and percentages follow from
 * that stock.
 */
using System.Net.Http.Json;
using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;
using LarderApp.Host;
using LarderApp.MAUI.Services;
using LarderApp.MAUI.Services.Interfaces;
using LarderApp.Tests.Support;
using Microsoft.Extensions.DependencyInjection;

namespace LarderApp.Tests;

// The seeded recipes: Scrambled Eggs (Breakfast; Eggs 3 ea, Milk 2 tbsp: 2/2 on hand) and Garlic Butter Chicken
// (Dinner; Chicken Breast 2 kg and Olive Oil 2 tbsp on hand, Garlic 2 ea short, Salt 1 tsp not comparable: 2/3).
public class RecipeScreenTests(Backend backend) : IClassFixture<Backend>
{
    /// <summary>
    /// Matching is by on-hand fraction first and name second, so a tie needs both recipes at the
    /// same percentage.
    /// </summary>
    [Fact]
    public async Task HomeRanksRecipesByMatchThenNameAndRefreshes()
    {
        // Signing in lands on the home list: Scrambled Eggs at 2/2 ranks above the chicken at 2/3.
        using var phone = backend.SignIn();
        Assert.Equal(["Scrambled Eggs", "Garlic Butter Chicken"], Names(phone.Screen));
        // A list item's first line carries the "- " marker and its later lines are indented two
        // spaces, which is what Names relies on.
        Assert.Contains("- label: Scrambled Eggs\n  label: Eggs\n  label: 100 %", phone.Screen);

        // Enough garlic brings the chicken to 100 % too; the tie goes by name.
        await SetStockAsync(phone, "Garlic", 2, UoM.EA);
        // The swipe refreshes the home list, so the garlic stock changed through the service is
        // counted.
        var screen = phone.Send("swipe down");

        // Both recipes are now at 100 %, and "Garlic..." sorts before "Scrambled...", so the
        // chicken moves to the top.
        Assert.Equal(["Garlic Butter Chicken", "Scrambled Eggs"], Names(screen));
    }

    /// <summary>
    /// The number in "type", "pick" and "check" commands counts controls of that kind on the
    /// screen, starting at 1.
    /// </summary>
    [Fact]
    public void TheFilterPopupNarrowsByTypeAndSearchAndTheSummarySaysSo()
    {
        using var phone = backend.SignIn();
        phone.Send("tap Recipes");
        phone.Send("tap Filter");
        // The popup's first entry is its search text.
        phone.Send("type 1 garlic");
        phone.Send("pick 1 Dinner");
        phone.Send("check 2"); // Name (A-Z)
        var screen = phone.Send("tap Apply");

        // The summary joins the type, the quoted search text and the sort, separated by commas.
        Assert.Contains("label: Dinner, \"garlic\", Sorted by Name (A-Z)", screen);
        // Only the chicken is a Dinner recipe whose name holds "garlic".
        Assert.Equal(["Garlic Butter Chicken"], Names(screen));

        phone.Send("tap Filter");
        // Only the type changes here. The empty result proves the search text was kept, because a
        // cleared search would still show Scrambled Eggs for Breakfast.
        phone.Send("pick 1 Breakfast");
        screen = phone.Send("tap Apply");
        Assert.Empty(Names(screen));
        Assert.Contains("label: No recipes found.", screen);
    }

    /// <summary>
    /// The recipe must survive a Cancel and go only after the alert's own Delete is tapped.
    /// </summary>
    [Fact]
    public async Task DeleteRemovesARecipeOnlyAfterItsConfirmation()
    {
        using var phone = backend.SignIn();
        phone.Send("tap Recipes");

        // This taps the first Delete in the list, and which recipe that is depends on the list's
        // order. The test therefore reads the name back from the alert instead of assuming it.
        var screen = phone.Send("tap Delete");
        Assert.StartsWith("alert: Delete Recipe", screen);
        // The alert's second line starts with "label: Delete '", and the name ends two characters
        // before the line's end, so the range between them is the recipe's name.
        var name = screen.Split('\n')[1]["label: Delete '".Length..^2];
        screen = phone.Send("tap Cancel");
        Assert.Contains(name, Names(screen));

        // The first tap opens the alert again; the second hits the alert's Delete button, which
        // confirms.
        phone.Send("tap Delete");
        screen = phone.Send("tap Delete");

        Assert.DoesNotContain(name, Names(screen));
        // One of the two seeded recipes remains.
        Assert.Single(Names(screen));
        // The service check shows the recipe is gone from storage, not only from the screen.
        Assert.DoesNotContain(await RecipesAsync(phone), r => r.Name == name);
    }

    [Fact]
    public void TheDetailShowsTheMatchSummaryAndEachIngredientsStatus()
    {
        using var phone = backend.SignIn();
        // Tapping a home list item opens that recipe's detail page, titled with its name.
        var screen = phone.Send("tap Garlic Butter Chicken");
        Assert.StartsWith("page: RecipeDetailPage \"Garlic Butter Chicken\"", screen);
        // Salt is not counted, so 2 of the 3 comparable ingredients are on hand: 2/3 is 66.7 %,
        // shown rounded as 67 %.
        Assert.Contains("label: 2/3 on hand (67 %)", screen);
        Assert.Contains("label: Type: Dinner", screen);

        screen = phone.Send("tap Ingredients");

        Assert.Contains("label: Chicken Breast\nlabel: 2.0 kg\nlabel: Available\n", screen);
        Assert.Contains("label: Garlic\nlabel: 2.0 EA\nlabel: Insufficient\n", screen);
        // A differing unit is flagged, but Olive Oil still counts as Available.
        Assert.Contains("label: Olive Oil\nlabel: 2.0 tbsp\nlabel: Available\nlabel: (unit differs from stock)\n", screen);
        // Salt is marked Ignored, which is why the summary counts 3 ingredients and not 4.
        Assert.Contains("label: Salt\nlabel: 1.0 tsp\nlabel: Ignored\nlabel: (unit differs from stock)\n", screen);
    }

    /// <summary>
    /// The name checks run on Save, before any ingredient or step is needed.
    /// </summary>
    [Fact]
    public async Task AddRefusesAnEmptyOrTakenNameThenSavesItsIngredientsAndSteps()
    {
        using var phone = backend.SignIn();
        phone.Send("tap Recipes");
        phone.Send("tap Add");
        Assert.Contains("label: Recipe name is required.", phone.Send("tap Save"));
        phone.Send("type 1 scrambled eggs");
        // The duplicate check ignores case: "scrambled eggs" clashes with the seeded "Scrambled
        // Eggs".
        Assert.Contains("label: A recipe named 'scrambled eggs' already exists.", phone.Send("tap Save"));

        // Typing into the same entry replaces its text, since the recipe is later saved as
        // "Pancakes".
        phone.Send("type 1 Pancakes");
        phone.Send("pick 1 Breakfast");
        // The second entry on the details tab is servings, saved as 4.
        phone.Send("type 2 4");
        phone.Send("tap Ingredients");
        phone.Send("tap Add Ingredient");
        phone.Send("type 1 dai"); // the category's name finds its items
        phone.Send("tap Milk");
        // After an item is chosen, the first entry is the quantity, with the unit in the first
        // picker and the main-ingredient box as the first checkbox.
        phone.Send("type 1 250");
        phone.Send("pick 1 mL");
        phone.Send("check 1");
        phone.Send("tap Steps");
        phone.Send("tap Add Step");
        // Each Add Step adds a new entry, so the second step's text goes into entry 2.
        phone.Send("type 1 Mix");
        phone.Send("tap Add Step");
        phone.Send("type 2 Fry");
        var screen = phone.Send("tap Save");

        // Saving a new recipe returns to the recipe list.
        Assert.StartsWith("page: RecipeListPage", screen);
        Assert.Contains("Pancakes", Names(screen));
        var pancakes = (await RecipesAsync(phone)).Single(r => r.Name == "Pancakes");
        Assert.Equal(4, pancakes.Servings);
        var milk = Assert.Single(pancakes.Ingredients);
        // The ingredient is linked to the inventory item by its Id, not by its name.
        Assert.Equal((await ItemAsync(phone, "Milk")).Id, milk.InventoryItemId);
        Assert.Equal((250m, UoM.mL, true), (milk.Quantity, milk.UnitOfMeasure, milk.IsMainIngredient));
        // Step numbers follow the order in which the steps were added.
        Assert.Equal(["1 Mix", "2 Fry"], pancakes.Steps.OrderBy(s => s.StepNumber).Select(s => $"{s.StepNumber} {s.Text}"));
    }

    [Fact]
    public async Task AnEditChangesTheRecipeAndKeepsItsRows()
    {
        using var phone = backend.SignIn();
        // The rows are read before the edit so their Ids can be compared afterwards.
        var before = (await RecipesAsync(phone)).Single(r => r.Name == "Scrambled Eggs");
        phone.Send("tap Scrambled Eggs");
        phone.Send("tap Edit");
        phone.Send("type 1 Soft Eggs");
        phone.Send("type 2 3");
        phone.Send("tap Steps");
        // This removes the second of the three steps.
        phone.Send("tap 2 Remove");
        // Milk, whichever row it shows in, becomes a main ingredient too.
        var milkBox = phone.Send("tap Ingredients").Split('\n').Single(l => l.EndsWith(": [ ]"))["check ".Length..].Split(':')[0];
        // The number comes from the single line ending in ": [ ]" (an unchecked box). The text
        // between "check " and the first colon is its number, so "check 2: [ ]" gives 2.
        phone.Send($"check {milkBox}");
        var screen = phone.Send("tap Save");

        // Saving an edit returns to the detail page under the new name.
        Assert.StartsWith("page: RecipeDetailPage \"Soft Eggs\"", screen);
        Assert.Contains("label: Servings: 3", screen);
        var after = (await RecipesAsync(phone)).Single(r => r.Id == before.Id);
        Assert.Equal("Soft Eggs", after.Name);
        var steps = before.Steps.OrderBy(s => s.StepNumber).ToList();
        // Steps keep their Ids: the old third step is renumbered to 2. A removed step may stay
        // behind as PendingDelete, so such rows are filtered out before comparing.
        Assert.Equal([(steps[0].Id, 1), (steps[2].Id, 2)], after.Steps.Where(s => s.SyncStatus != SyncStatus.PendingDelete)
            .OrderBy(s => s.StepNumber).Select(s => (s.Id, s.StepNumber)));
        // Ingredients keep their Ids, so an edit updates the existing rows rather than replacing
        // them.
        Assert.Equal(before.Ingredients.Select(i => i.Id).Order(), after.Ingredients.Select(i => i.Id).Order());
        // The unchecked box was the only one, so after ticking it every ingredient is main.
        Assert.All(after.Ingredients, i => Assert.True(i.IsMainIngredient));
    }

    [Fact]
    public async Task AStepAndAnIngredientRemovedFromASyncedRecipeStayHiddenAndLeaveTheServerWithTheNextSync()
    {
        using var phone = backend.SignIn(); // the sign-in pushed the seeded recipes
        var before = (await RecipesAsync(phone)).Single(r => r.Name == "Scrambled Eggs");
        phone.Send("tap Scrambled Eggs");
        phone.Send("tap Edit");
        phone.Send("tap Steps");
        phone.Send("tap 3 Remove"); // the last step: no other row changes, so only the removals are pending
        // Whichever of Eggs and Milk is listed first sits in row 1, which is the row removed next.
        var removed = phone.Send("tap Ingredients").Split('\n').First(l => l is "label: Eggs" or "label: Milk")["label: ".Length..];
        phone.Send("tap 1 Remove");

        // One ingredient is left and it is on hand, so the match is 1/1.
        Assert.Contains("label: 1/1 on hand (100 %)", phone.Send("tap Save"));
        // The removed step and ingredient stay hidden on the detail page, even though their
        // deletes are still pending.
        Assert.DoesNotContain("Pour in the eggs", phone.Send("tap Steps"));
        Assert.DoesNotContain($"label: {removed}\n", phone.Send("tap Ingredients"));
        // Opening and saving the editor with no change, then syncing, must not bring the removed
        // rows back, either locally or on the server.
        phone.Send("tap Edit");
        phone.Send("tap Save");
        phone.Send("tap Sync Now");

        var removedId = (await ItemAsync(phone, removed)).Id;
        // The first two steps are the ones that remain.
        var steps = before.Steps.OrderBy(s => s.StepNumber).Take(2).Select(s => s.Id).Order();
        var ingredients = before.Ingredients.Where(i => i.InventoryItemId != removedId).Select(i => i.Id);
        // The repository is read directly so the local rows are compared as stored.
        var local = (await phone.Services.GetRequiredService<IRecipeRepository>().GetByIdAsync(before.Id, before.UserId))!;
        // The server's list is parsed with the same JSON options the outbox uses to send it.
        var server = (await backend.ClientFor(phone).GetFromJsonAsync<List<Recipe>>("/api/recipes", SyncOutboxService.JsonPayloadOptions))!
            .Single(r => r.Id == before.Id);
        // The local copy and the server copy must hold the same surviving steps and ingredients.
        foreach (var recipe in new[] { local, server })
        {
            Assert.Equal(steps, recipe.Steps.Select(s => s.Id).Order());
            Assert.Equal(ingredients, recipe.Ingredients.Select(i => i.Id));
        }
    }

    // The first line of each list item.
    private static List<string> Names(string screen)
        => screen.Split('\n').Where(l => l.StartsWith("- label: ")).Select(l => l["- label: ".Length..]).ToList();

    /// <summary>
    /// Loads all recipes of the phone's signed-in user through the recipe service.
    /// </summary>
    private static async Task<List<Recipe>> RecipesAsync(Phone phone)
        => (await phone.Services.GetRequiredService<IRecipeService>().GetAllForUserAsync(await Backend.UserAsync(phone))).ToList();

    /// <summary>
    /// Single throws when no item, or more than one item, has the name.
    /// </summary>
    private static async Task<InventoryItem> ItemAsync(Phone phone, string name)
        => (await phone.Services.GetRequiredService<IInventoryItemService>().GetAllForUserAsync(await Backend.UserAsync(phone))).Single(i => i.Name == name);

    /// <summary>
    /// Sets an item's quantity and unit and clears its category before saving it through the
    /// service, so later screens read the new stock.
    /// </summary>
    private static async Task SetStockAsync(Phone phone, string name, decimal quantity, UoM unit)
    {
        var item = await ItemAsync(phone, name);
        (item.Quantity, item.UnitOfMeasure, item.Category) = (quantity, unit, null);
        await phone.Services.GetRequiredService<IInventoryItemService>().UpdateAsync(item);
    }
}
