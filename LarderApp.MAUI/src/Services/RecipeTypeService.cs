/*
 * Wraps the recipe-type repository so that reads hide records marked PendingDelete, and every add,
 * update or delete is followed by a pending-sync tracker refresh. Counting referencing recipes and
 * checking whether a name exists pass straight through, so they do not exclude pending deletes.
 */
using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;
using LarderApp.MAUI.Services.Interfaces;
using LarderApp.MAUI.Sync.Interface;

namespace LarderApp.MAUI.Services;

public class RecipeTypeService : IRecipeTypeService
{
    private readonly IRecipeTypeRepository _repository;
    private readonly IPendingSyncTracker _pendingSyncTracker;

    public RecipeTypeService(IRecipeTypeRepository repository, IPendingSyncTracker pendingSyncTracker)
    {
        _repository = repository;
        _pendingSyncTracker = pendingSyncTracker;
    }

    public async Task<IEnumerable<RecipeType>> GetAllForUserAsync(Guid userId)
    {
        var all = await _repository.GetAllForUserAsync(userId);
        // A type deleted locally but not yet synced stays in storage with PendingDelete status
        // until sync hard-deletes it, so it is filtered out of listings here.
        return all.Where(rt => rt.SyncStatus != SyncStatus.PendingDelete);
    }

    public async Task<RecipeType?> GetByIdAsync(Guid id, Guid userId)
    {
        var recipeType = await _repository.GetByIdAsync(id, userId);
        return recipeType?.SyncStatus == SyncStatus.PendingDelete ? null : recipeType;
    }

    public async Task AddAsync(RecipeType recipeType)
    {
        await _repository.AddAsync(recipeType);
        // The refresh runs only after the repository write completes, so the tracker sees the new
        // pending row. If the write throws, no refresh happens.
        await _pendingSyncTracker.RefreshAsync();
    }

    public async Task UpdateAsync(RecipeType recipeType)
    {
        await _repository.UpdateAsync(recipeType);
        await _pendingSyncTracker.RefreshAsync();
    }

    public async Task DeleteAsync(RecipeType recipeType)
    {
        await _repository.DeleteAsync(recipeType);
        await _pendingSyncTracker.RefreshAsync();
    }

    public Task<int> CountReferencingRecipesAsync(Guid recipeTypeId, Guid userId) =>
        _repository.CountReferencingRecipesAsync(recipeTypeId, userId);

    public Task<bool> ExistsByNameAsync(string name, Guid userId, Guid? excludeId = null) =>
        _repository.ExistsByNameAsync(name, userId, excludeId);
}
