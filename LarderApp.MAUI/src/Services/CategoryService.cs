/*
 * Wraps the category repository and hides rows whose sync status is PendingDelete from the two
 * read methods. After each add, update or delete it refreshes the pending-sync tracker. Counts and
 * name checks go straight to the repository without that filter.
 */
using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;
using LarderApp.MAUI.Sync.Interface;
using LarderApp.MAUI.Services.Interfaces;

namespace LarderApp.MAUI.Services;

public class CategoryService : ICategoryService
{
    private readonly ICategoryRepository _repository;
    private readonly IPendingSyncTracker _pendingSyncTracker;

    public CategoryService(ICategoryRepository repository, IPendingSyncTracker pendingSyncTracker)
    {
        _repository = repository;
        _pendingSyncTracker = pendingSyncTracker;
    }

    public async Task<IEnumerable<Category>> GetAllForUserAsync(Guid userId)
    {
        var categories = await _repository.GetAllForUserAsync(userId);
        // Rows marked PendingDelete are filtered here, after loading, so the repository may still return
        // them.
        return categories.Where(c => c.SyncStatus != SyncStatus.PendingDelete);
    }

    public async Task<Category?> GetByIdAsync(Guid id, Guid userId)
    {
        var category = await _repository.GetByIdAsync(id, userId);
        // A row that exists but is marked PendingDelete comes back as null, the same as an unknown
        // id.
        return category is null || category.SyncStatus == SyncStatus.PendingDelete ? null : category;
    }

    public async Task AddAsync(Category category)
    {
        await _repository.AddAsync(category);
        // The refresh runs only after the write completes, so the tracker reads the new state. If
        // the write throws, no refresh happens.
        await _pendingSyncTracker.RefreshAsync();
    }

    public async Task UpdateAsync(Category category)
    {
        await _repository.UpdateAsync(category);
        await _pendingSyncTracker.RefreshAsync();
    }

    public async Task DeleteAsync(Category category)
    {
        await _repository.DeleteAsync(category);
        await _pendingSyncTracker.RefreshAsync();
    }

    /// <summary>
    /// No PendingDelete filter is applied here, unlike the read methods above.
    /// </summary>
    public Task<int> CountReferencingInventoryItemsAsync(Guid categoryId, Guid userId)
        => _repository.CountReferencingInventoryItemsAsync(categoryId, userId);

    public Task<bool> ExistsByNameAsync(string name, Guid userId, Guid? excludeId = null)
        => _repository.ExistsByNameAsync(name, userId, excludeId);
}
