/*
 * The storage contracts for the four editable row kinds and for the availability check. Each
 * repository adds, updates, deletes and looks up one kind of row and checks names for duplicates.
 * It also counts the rows that still refer to a given row, so a caller can see whether deleting it
 * is possible. The Mark methods record how a push ended.
 */
using LarderApp.Core.Models;

namespace LarderApp.Core.Interfaces;

public interface ICategoryRepository
{
    Task AddAsync(Category category);
    Task UpdateAsync(Category category);
    Task DeleteAsync(Category category);
    /// <summary>
    /// The result is nullable; the ingredient form treats null as a row that no longer exists.
    /// </summary>
    Task<Category?> GetByIdAsync(Guid id, Guid userId);
    Task<IEnumerable<Category>> GetAllForUserAsync(Guid userId);
    /// <summary>
    /// The ingredient form passes the edited item's id here so that the item's own name does not
    /// count as taken; it passes null when adding.
    /// </summary>
    Task<bool> ExistsByNameAsync(string name, Guid userId, Guid? excludeId = null);
    Task<int> CountReferencingInventoryItemsAsync(Guid categoryId, Guid userId);
    /// <summary>
    /// Takes the server's time, the same value a successful push result can carry back.
    /// </summary>
    Task MarkSyncedAsync(Guid id, DateTime serverLastModifiedUtc);
    Task MarkConflictAsync(Guid id);
}

public interface IRecipeTypeRepository
{
    Task AddAsync(RecipeType recipeType);
    Task UpdateAsync(RecipeType recipeType);
    Task DeleteAsync(RecipeType recipeType);
    Task<RecipeType?> GetByIdAsync(Guid id, Guid userId);
    Task<IEnumerable<RecipeType>> GetAllForUserAsync(Guid userId);
    Task<bool> ExistsByNameAsync(string name, Guid userId, Guid? excludeId = null);
    Task<int> CountReferencingRecipesAsync(Guid recipeTypeId, Guid userId);
    Task MarkSyncedAsync(Guid id, DateTime serverLastModifiedUtc);
    Task MarkConflictAsync(Guid id);
}

public interface IInventoryItemRepository
{
    Task AddAsync(InventoryItem inventoryItem);
    Task UpdateAsync(InventoryItem inventoryItem);
    Task DeleteAsync(InventoryItem inventoryItem);
    Task<InventoryItem?> GetByIdAsync(Guid id, Guid userId);
    Task<IEnumerable<InventoryItem>> GetAllForUserAsync(Guid userId);
    Task<bool> ExistsByNameAsync(string name, Guid userId, Guid? excludeId = null);
    Task<int> CountReferencingRecipeIngredientsAsync(Guid inventoryItemId, Guid userId);
    Task MarkSyncedAsync(Guid id, DateTime serverLastModifiedUtc);
    Task MarkConflictAsync(Guid id);
}

/// <summary>
/// No MarkSyncedAsync here; MauiProgram registers the recipe repository again as
/// IRecipeSyncConfirmationRepository.
/// </summary>
public interface IRecipeRepository
{
    Task AddAsync(Recipe recipe);
    Task UpdateAsync(Recipe recipe);
    Task DeleteAsync(Recipe recipe);
    Task<Recipe?> GetByIdAsync(Guid id, Guid userId);
    Task<IEnumerable<Recipe>> GetAllForUserAsync(Guid userId);
    Task<bool> ExistsByNameAsync(string name, Guid userId, Guid? excludeId = null);
    Task MarkConflictAsync(Guid id);
}

public interface IRecipeAvailabilityService
{
    /// <summary>
    /// Synchronous and given all of its data, so it does no storage access of its own.
    /// </summary>
    RecipeAvailabilityResult Evaluate(Recipe recipe, IReadOnlyList<InventoryItem> inventory);
}
