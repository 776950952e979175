/*
 * Decides, for each ingredient of a recipe, whether the inventory covers it. Both quantities are
 * converted to the base unit of their group before they are compared. Units from different groups
 * are never compared. The result keeps one row per live ingredient, in recipe order, tagged with
 * the matched inventory item and whether the units differ.
 */
using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;

namespace LarderApp.Core;

public class RecipeAvailabilityService : IRecipeAvailabilityService
{
    // Each unit's group and its size in the group's base unit (g, mL or EA).
    private static readonly Dictionary<UoM, (string Group, decimal ToBase)> Units = new()
    {
        [UoM.g] = ("mass", 1m),
        [UoM.kg] = ("mass", 1000m),
        [UoM.oz] = ("mass", 28.349523125m),
        [UoM.lb] = ("mass", 453.59237m),
        [UoM.mL] = ("volume", 1m),
        [UoM.L] = ("volume", 1000m),
        [UoM.cup] = ("volume", 236.5882365m),
        [UoM.tbsp] = ("volume", 14.78676478125m),
        [UoM.tsp] = ("volume", 4.92892159375m),
        [UoM.fl_oz] = ("volume", 29.5735295625m),
        [UoM.pt] = ("volume", 473.176473m),
        [UoM.qt] = ("volume", 946.352946m),
        [UoM.gal] = ("volume", 3785.411784m),
        [UoM.EA] = ("count", 1m),
    };

    public RecipeAvailabilityResult Evaluate(Recipe recipe, IReadOnlyList<InventoryItem> inventory)
    {
        // Inventory ids must be unique, because ToDictionary throws ArgumentException on a
        // duplicate key.
        var byId = inventory.ToDictionary(i => i.Id);
        // An ingredient removed in the editor but not yet synced away does not count.
        var rows = recipe.Ingredients.Where(i => i.SyncStatus != SyncStatus.PendingDelete).Select(ingredient =>
        {
            byId.TryGetValue(ingredient.InventoryItemId, out var item);
            // An id with no match and an item holding nothing are reported the same way.
            if (item is null || item.Quantity <= 0)
            {
                return new RecipeIngredientAvailability(ingredient, item, IngredientAvailabilityStatus.Missing, false);
            }

            var need = Units[ingredient.UnitOfMeasure];
            var have = Units[item.UnitOfMeasure];
            // This flag is true for any two different units, even within one group, such as cup
            // against mL.
            var mismatch = ingredient.UnitOfMeasure != item.UnitOfMeasure;
            // For example, 2 EA needed against an item kept in g gives Ignored, because a count
            // cannot be turned into a mass.
            if (need.Group != have.Group)
            {
                return new RecipeIngredientAvailability(ingredient, item, IngredientAvailabilityStatus.Ignored, mismatch);
            }

            // Example: the recipe needs 2 cup, which is 473.176473 mL, and the larder has 0.5 L,
            // which is 500 mL, so the result is Available.
            var status = item.Quantity * have.ToBase >= ingredient.Quantity * need.ToBase
                ? IngredientAvailabilityStatus.Available
                : IngredientAvailabilityStatus.Insufficient;
            return new RecipeIngredientAvailability(ingredient, item, status, mismatch);
        }).ToList();

        return new RecipeAvailabilityResult(recipe.Id, rows);
    }
}
