/*
 * Checks how RecipeAvailabilityService.Evaluate rates each recipe ingredient against the stock it
 * is given. It also checks how ingredients rated Ignored affect the recipe's overall match.
 */
using LarderApp.Core;
using LarderApp.Core.Models;

namespace LarderApp.Tests;

public class RecipeAvailabilityTests
{
    /// <summary>
    /// Builds a one-ingredient recipe. With no item, the ingredient points at an unknown id and the
    /// stock list is empty.
    /// </summary>
    private static (IngredientAvailabilityStatus Status, bool Mismatch) Evaluate(
        InventoryItem? item, decimal need, UoM needUnit)
    {
        var recipe = new Recipe { Id = Guid.NewGuid() };
        recipe.Ingredients.Add(new RecipeIngredient { InventoryItemId = item?.Id ?? Guid.NewGuid(), Quantity = need, UnitOfMeasure = needUnit });
        var result = new RecipeAvailabilityService().Evaluate(recipe, item is null ? [] : [item]);
        var row = Assert.Single(result.Ingredients);
        return (row.Status, row.IsUnitMismatch);
    }

    private static InventoryItem Stock(decimal quantity, UoM unit) =>
        new() { Id = Guid.NewGuid(), Name = "Stock", Quantity = quantity, UnitOfMeasure = unit };

    [Fact]
    public void EachIngredientGetsItsOutcome()
    {
        // Both no stock and zero stock rate Missing. Having exactly the amount needed (3 of 3)
        // rates Available, while 2 of 3 rates Insufficient.
        Assert.Equal((IngredientAvailabilityStatus.Missing, false), Evaluate(null, 1, UoM.EA));
        Assert.Equal((IngredientAvailabilityStatus.Missing, false), Evaluate(Stock(0, UoM.EA), 1, UoM.EA));
        Assert.Equal((IngredientAvailabilityStatus.Available, false), Evaluate(Stock(3, UoM.EA), 3, UoM.EA));
        Assert.Equal((IngredientAvailabilityStatus.Insufficient, false), Evaluate(Stock(2, UoM.EA), 3, UoM.EA));
        // Different units still give a rating here (1 kg against 500 g), but the mismatch flag is
        // set.
        Assert.Equal((IngredientAvailabilityStatus.Available, true), Evaluate(Stock(1, UoM.kg), 500, UoM.g));
        // Against kg stock, tbsp rates Ignored.
        Assert.Equal((IngredientAvailabilityStatus.Ignored, true), Evaluate(Stock(1, UoM.kg), 2, UoM.tbsp));
    }

    [Fact]
    public void IgnoredIngredientsStayOutOfTheMatch()
    {
        var flour = Stock(1, UoM.kg);
        var milk = Stock(0.5m, UoM.L);
        var recipe = new Recipe { Id = Guid.NewGuid() };
        recipe.Ingredients.Add(new RecipeIngredient { InventoryItemId = flour.Id, Quantity = 2, UnitOfMeasure = UoM.cup });
        recipe.Ingredients.Add(new RecipeIngredient { InventoryItemId = milk.Id, Quantity = 250, UnitOfMeasure = UoM.mL });

        var result = new RecipeAvailabilityService().Evaluate(recipe, [flour, milk]);

        // Flour asked for in cups against kg stock is ignored, leaving only the milk to compare.
        // 0.5 L covers 250 mL, so one of one gives a full match.
        Assert.Equal(1, result.ComparableCount);
        Assert.True(result.CanMake);
        Assert.Equal(1.0, result.MatchPercentage);
    }
}
