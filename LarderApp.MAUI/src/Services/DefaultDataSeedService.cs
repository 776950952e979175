/*
 * Seeds one user's account in four stages: default categories, default recipe types, example
 * inventory items, then example recipes. The stages must run in this order because each later
 * stage links to earlier entries by looking up their names in case-insensitive name-to-id maps.
 * Those maps hold both existing entries and the ones added during this call. Callers can use
 * IsLikelyFirstLoginAsync as a separate check to decide whether to seed.
 */
using LarderApp.Core.Models;
using LarderApp.MAUI.Services.Interfaces;

namespace LarderApp.MAUI.Services;

/// <summary>
/// Seeds a new account with system-default categories, recipe types and a small set of example
/// ingredients and recipes.
/// Idempotent - existing categories, recipe types, items and recipes are left untouched.
/// </summary>
public class DefaultDataSeedService
{
    /// <summary>
    /// These names must include every Category value used in ExampleItems, because items find their
    /// category only by looking up this name.
    /// </summary>
    private static readonly string[] DefaultCategoryNames = { "Produce", "Dairy", "Meat", "Pantry", "Frozen", "Beverages" };
    /// <summary>
    /// These names must include every RecipeType value used in ExampleRecipes, because recipes find
    /// their type only by looking up this name.
    /// </summary>
    private static readonly string[] DefaultRecipeTypeNames = { "Breakfast", "Lunch", "Dinner", "Snack", "Dessert" };

    /// <summary>
    /// Every ingredient ItemName in ExampleRecipes must match one of these names, ignoring case, or
    /// that recipe is skipped.
    /// </summary>
    private static readonly ExampleItem[] ExampleItems =
    {
        new("Eggs", "Dairy", 12, UoM.EA, true),
        new("Milk", "Dairy", 1, UoM.L, false),
        new("Onion", "Produce", 3, UoM.EA, true),
        new("Garlic", "Produce", 1, UoM.EA, true),
        new("Chicken Breast", "Meat", 2, UoM.kg, false),
        new("Olive Oil", "Pantry", 1, UoM.L, true),
        new("Salt", "Pantry", 1, UoM.kg, true),
    };

    private static readonly ExampleRecipe[] ExampleRecipes =
    {
        new("Scrambled Eggs", "Breakfast", 2,
            new ExampleIngredient[]
            {
                new("Eggs", 3, UoM.EA, true),
                new("Milk", 2, UoM.tbsp, false),
            },
            new[]
            {
                "Crack the eggs into a bowl, add the milk, and whisk until combined.",
                "Heat a lightly oiled pan over medium heat.",
                "Pour in the eggs and gently stir until just set, then serve.",
            }),
        new("Garlic Butter Chicken", "Dinner", 4,
            new ExampleIngredient[]
            {
                new("Chicken Breast", 2, UoM.kg, true),
                new("Garlic", 2, UoM.EA, false),
                new("Olive Oil", 2, UoM.tbsp, false),
                new("Salt", 1, UoM.tsp, false),
            },
            new[]
            {
                "Season the chicken breasts with salt on both sides.",
                "Heat the olive oil in a pan over medium-high heat and add the minced garlic.",
                "Cook the chicken 5-6 minutes per side until browned and cooked through.",
            }),
    };

    private readonly ICategoryService _categoryService;
    private readonly IInventoryItemService _inventoryItemService;
    private readonly IRecipeTypeService _recipeTypeService;
    private readonly IRecipeService _recipeService;

    public DefaultDataSeedService(
        ICategoryService categoryService,
        IInventoryItemService inventoryItemService,
        IRecipeTypeService recipeTypeService,
        IRecipeService recipeService)
    {
        _categoryService = categoryService;
        _inventoryItemService = inventoryItemService;
        _recipeTypeService = recipeTypeService;
        _recipeService = recipeService;
    }

    /// <summary>Creates any missing default data for the user; returns how many entries were created.</summary>
    public async Task<int> SeedDefaultsAsync(Guid userId)
    {
        var created = 0;

        // The comparer makes an existing category named "dairy" count as the default "Dairy". If
        // the user has two names that differ only in case, ToDictionary throws on the duplicate
        // key.
        var categories = (await _categoryService.GetAllForUserAsync(userId))
            .ToDictionary(c => c.Name, c => c.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var name in DefaultCategoryNames)
        {
            if (categories.ContainsKey(name))
                continue;

            var category = new Category { Id = Guid.NewGuid(), UserId = userId, Name = name, IsSystemDefault = true };
            await _categoryService.AddAsync(category);
            // Recording the new id lets the item stage below link items to categories created in
            // this same call.
            categories[name] = category.Id;
            created++;
        }

        var recipeTypes = (await _recipeTypeService.GetAllForUserAsync(userId))
            .ToDictionary(rt => rt.Name, rt => rt.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var name in DefaultRecipeTypeNames)
        {
            if (recipeTypes.ContainsKey(name))
                continue;

            var type = new RecipeType { Id = Guid.NewGuid(), UserId = userId, Name = name, IsSystemDefault = true };
            await _recipeTypeService.AddAsync(type);
            recipeTypes[name] = type.Id;
            created++;
        }

        var items = (await _inventoryItemService.GetAllForUserAsync(userId))
            .ToDictionary(i => i.Name, i => i.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var example in ExampleItems)
        {
            // If an item's category name is missing from the map, the item is skipped and not
            // counted. Every category used by ExampleItems is a default one, so after the stage
            // above that lookup always succeeds.
            if (items.ContainsKey(example.Name) || !categories.TryGetValue(example.Category, out var categoryId))
                continue;

            var item = new InventoryItem
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                CategoryId = categoryId,
                Name = example.Name,
                Quantity = example.Quantity,
                UnitOfMeasure = example.Unit,
                IsStaple = example.IsStaple,
                DateAdded = DateTime.UtcNow,
            };
            await _inventoryItemService.AddAsync(item);
            // Recipes resolve ingredient ids from this map, so a user's own item with the same
            // name, ignoring case, is reused rather than duplicated.
            items[example.Name] = item.Id;
            created++;
        }

        // Recipes are matched by name alone, so only the names are kept.
        var recipeNames = (await _recipeService.GetAllForUserAsync(userId))
            .Select(r => r.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var example in ExampleRecipes)
        {
            if (recipeNames.Contains(example.Name) || !recipeTypes.TryGetValue(example.RecipeType, out var typeId))
                continue;
            // A recipe is skipped entirely if any ingredient's item is missing from the map, which
            // guarantees the items[i.ItemName] lookup below cannot throw.
            if (!example.Ingredients.All(i => items.ContainsKey(i.ItemName)))
                continue;

            var recipe = new Recipe
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                TypeId = typeId,
                Name = example.Name,
                Servings = example.Servings,
                IsSystemDefault = true,
                Ingredients = example.Ingredients.Select(i => new RecipeIngredient
                {
                    Id = Guid.NewGuid(),
                    InventoryItemId = items[i.ItemName],
                    Quantity = i.Quantity,
                    UnitOfMeasure = i.Unit,
                    IsMainIngredient = i.IsMain,
                }).ToList(),
                Steps = example.Steps.Select((text, index) => new RecipeStep
                {
                    Id = Guid.NewGuid(),
                    StepNumber = index + 1,
                    Text = text,
                }).ToList(),
            };
            await _recipeService.AddAsync(recipe);
            // A recipe counts as one entry, however many ingredients and steps it holds.
            created++;
        }

        // On an empty account the count is 6 categories + 5 recipe types + 7 items + 2 recipes =
        // 20. A repeat call then returns 0.
        return created;
    }

    /// <summary>Heuristic: nothing in stock and no recipes - a fresh, unseeded account.</summary>
    public async Task<bool> IsLikelyFirstLoginAsync(Guid userId)
    {
        // Only items and recipes are checked, so an account with nothing but categories or recipe
        // types still reads as a first login.
        var hasItems = (await _inventoryItemService.GetAllForUserAsync(userId)).Any();
        var hasRecipes = (await _recipeService.GetAllForUserAsync(userId)).Any();
        return !hasItems && !hasRecipes;
    }

    /// <summary>
    /// The records below exist only to describe the seed tables above, and all cross-references
    /// between them are by name.
    /// </summary>
    private sealed record ExampleItem(string Name, string Category, decimal Quantity, UoM Unit, bool IsStaple);

    private sealed record ExampleIngredient(string ItemName, decimal Quantity, UoM Unit, bool IsMain);

    private sealed record ExampleRecipe(string Name, string RecipeType, int Servings,
        ExampleIngredient[] Ingredients, string[] Steps);
}
