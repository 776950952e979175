/*
 * Records the stock status of each recipe ingredient and derives, from the non-ignored ones, the
 * available count, the match fraction and whether the recipe can be made.
 */
namespace LarderApp.Core.Models;

public sealed record RecipeIngredientAvailability(
    RecipeIngredient Ingredient,
    InventoryItem? InventoryItem,
    IngredientAvailabilityStatus Status,
    bool IsUnitMismatch);

public sealed record RecipeAvailabilityResult(
    Guid RecipeId,
    IReadOnlyList<RecipeIngredientAvailability> Ingredients)
{
    // Ignored ingredients are excluded from the match calculation.
    private IReadOnlyList<RecipeIngredientAvailability> Comparable =>
        Ingredients.Where(i => i.Status != IngredientAvailabilityStatus.Ignored).ToList();

    public int ComparableCount => Comparable.Count;

    public int AvailableCount => Comparable.Count(i => i.Status == IngredientAvailabilityStatus.Available);

    /// <summary>
    /// Fraction from 0 to 1, so 3 available of 4 comparable gives 0.75; with none comparable it
    /// reports 1.0.
    /// </summary>
    public double MatchPercentage => ComparableCount == 0 ? 1.0 : (double)AvailableCount / ComparableCount;

    /// <summary>
    /// All() is true on an empty list, so an all-ignored recipe counts as makeable, in line with
    /// its 1.0 match.
    /// </summary>
    public bool CanMake => Comparable.All(i => i.Status == IngredientAvailabilityStatus.Available);
}
