/*
 * Flattens a recipe and its availability result into an immutable list row with display-ready
 * match and sync values.
 */
using LarderApp.Core.Models;

namespace LarderApp.MAUI.UI.ViewModel;

public sealed record RecipeListItemViewModel(
    Guid Id,
    string Name,
    double MatchPercentage,
    string MainIngredientName,
    SyncStatus SyncStatus,
    DateTime LastModified)
{
    /// <summary>
    /// P0 multiplies the fraction by 100 and rounds to no decimals, so 0.756 shows as about "76 %"
    /// in the current culture's format.
    /// </summary>
    public string MatchPercentageDisplay => MatchPercentage.ToString("P0");
    public bool IsPendingSync => SyncStatus != SyncStatus.Synced;

    public static RecipeListItemViewModel FromAvailability(
        Recipe recipe,
        RecipeAvailabilityResult availability)
    {
        // Falls back to the first ingredient's item name when no main ingredient has an inventory
        // item, then to placeholder text.
        var mainIngredient = availability.Ingredients
            .FirstOrDefault(i => i.Ingredient.IsMainIngredient)?.InventoryItem?.Name
            ?? availability.Ingredients.FirstOrDefault()?.InventoryItem?.Name
            ?? "No ingredients yet";

        return new RecipeListItemViewModel(
            recipe.Id,
            recipe.Name,
            availability.MatchPercentage,
            mainIngredient,
            recipe.SyncStatus,
            recipe.LastModifiedUtc);
    }
}
