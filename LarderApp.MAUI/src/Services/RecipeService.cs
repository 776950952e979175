using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;
using LarderApp.MAUI.Services.Interfaces;
using LarderApp.MAUI.Sync.Interface;

namespace LarderApp.MAUI.Services;

/// <summary>
/// Front door for recipes: hides rows marked PendingDelete and refreshes the pending-sync tracker
/// after every write.
/// </summary>
public class RecipeService : IRecipeService
{
    private readonly IRecipeRepository _repository;
    private readonly IPendingSyncTracker _pendingSyncTracker;

    public RecipeService(IRecipeRepository repository, IPendingSyncTracker pendingSyncTracker)
    {
        _repository = repository;
        _pendingSyncTracker = pendingSyncTracker;
    }

    public async Task<IEnumerable<Recipe>> GetAllForUserAsync(Guid userId)
    {
        var recipes = await _repository.GetAllForUserAsync(userId);

        // Filter out soft-deleted recipes from the UI lists
        return recipes.Where(r => r.SyncStatus != SyncStatus.PendingDelete);
    }

    public async Task<Recipe?> GetByIdAsync(Guid id, Guid userId)
    {
        var recipe = await _repository.GetByIdAsync(id, userId);

        // If the recipe exists but is marked for deletion, hide it from the Details/Edit screens
        // so the user doesn't try to edit a recipe that's about to disappear on the next sync.
        return recipe?.SyncStatus == SyncStatus.PendingDelete ? null : recipe;
    }

    public async Task AddAsync(Recipe recipe)
    {
        await _repository.AddAsync(recipe);
        // Refresh only after the repository write completes, so the tracker counts the recipe just
        // added.
        await _pendingSyncTracker.RefreshAsync();
    }

    public async Task UpdateAsync(Recipe recipe)
    {
        await _repository.UpdateAsync(recipe);
        await _pendingSyncTracker.RefreshAsync();
    }

    public async Task DeleteAsync(Recipe recipe)
    {
        // Soft delete: repository sets SyncStatus to PendingDelete so the next sync pushes
        // the deletion to the API before removing the row locally.
        await _repository.DeleteAsync(recipe);
        // Refreshed after the soft delete so the pending count includes the queued deletion.
        await _pendingSyncTracker.RefreshAsync();
    }

    public Task<bool> ExistsByNameAsync(string name, Guid userId, Guid? excludeId = null) =>
        _repository.ExistsByNameAsync(name, userId, excludeId);

    // Composes the existing GetAllForUserAsync (which already filters soft-deleted rows)
    // with the Where clauses requested by the UI. IEnumerable<> rather than IQueryable<>
    // because the repository layer doesn't currently expose IQueryable.
    public async Task<IEnumerable<Recipe>> SearchAsync(Guid userId, string? nameContains, Guid? typeId)
    {
        var recipes = await GetAllForUserAsync(userId);

        // Null, empty or whitespace-only text applies no name filter; matching ignores case.
        if (!string.IsNullOrWhiteSpace(nameContains))
            recipes = recipes.Where(r => r.Name.Contains(nameContains, StringComparison.OrdinalIgnoreCase));

        // With no type given, recipes of every type are returned.
        if (typeId.HasValue)
            recipes = recipes.Where(r => r.TypeId == typeId.Value);

        return recipes;
    }

    // RecipeType deletion cleanup: moves every recipe of the deleted type to the replacement type.
    public async Task ReassignRecipeTypeAsync(Guid fromTypeId, Guid toTypeId, Guid userId)
    {
        // ToList snapshots the lazy query before the loop changes TypeId, so the list is not
        // re-filtered during the updates.
        var toReassign = (await SearchAsync(userId, null, fromTypeId)).ToList();
        foreach (var recipe in toReassign)
        {
            recipe.TypeId = toTypeId;
            // Each recipe is saved and the tracker refreshed one at a time; unlike the category
            // move, no navigation property is cleared here.
            await UpdateAsync(recipe);
        }
    }
}
