using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;
using LarderApp.MAUI.Services.Interfaces;
using LarderApp.MAUI.Sync.Interface;

namespace LarderApp.MAUI.Services;

/// <summary>
/// Front door for inventory items: hides rows marked PendingDelete and refreshes the pending-sync
/// tracker after every write.
/// </summary>
public class InventoryItemService : IInventoryItemService
{
    private readonly IInventoryItemRepository _repository;
    private readonly IPendingSyncTracker _pendingSyncTracker;

    public InventoryItemService(IInventoryItemRepository repository, IPendingSyncTracker pendingSyncTracker)
    {
        _repository = repository;
        _pendingSyncTracker = pendingSyncTracker;
    }

    public async Task<IEnumerable<InventoryItem>> GetAllForUserAsync(Guid userId)
    {
        var items = await _repository.GetAllForUserAsync(userId);

        // Filter out soft-deleted items from the UI lists
        return items.Where(i => i.SyncStatus != SyncStatus.PendingDelete);
    }

    public async Task<InventoryItem?> GetByIdAsync(Guid id, Guid userId)
    {
        var item = await _repository.GetByIdAsync(id, userId);

        // If the item exists but is marked for deletion, hide it from the Details/Edit screens
        // so the user doesn't try to edit an item that's about to disappear on the next sync.
        return item?.SyncStatus == SyncStatus.PendingDelete ? null : item;
    }

    public async Task AddAsync(InventoryItem inventoryItem)
    {
        await _repository.AddAsync(inventoryItem);
        // Refresh only after the repository write completes, so the tracker counts the row just
        // added.
        await _pendingSyncTracker.RefreshAsync();
    }

    public async Task UpdateAsync(InventoryItem inventoryItem)
    {
        await _repository.UpdateAsync(inventoryItem);
        await _pendingSyncTracker.RefreshAsync();
    }

    public async Task DeleteAsync(InventoryItem inventoryItem)
    {
        // Soft delete: repository sets SyncStatus to PendingDelete so the next sync pushes
        // the deletion to the API before removing the row locally.
        await _repository.DeleteAsync(inventoryItem);
        // Refreshed after the soft delete so the pending count includes the queued deletion.
        await _pendingSyncTracker.RefreshAsync();
    }

    public Task<int> CountReferencingRecipeIngredientsAsync(Guid inventoryItemId, Guid userId) =>
        _repository.CountReferencingRecipeIngredientsAsync(inventoryItemId, userId);

    public Task<bool> ExistsByNameAsync(string name, Guid userId, Guid? excludeId = null) =>
        _repository.ExistsByNameAsync(name, userId, excludeId);

    // Composes the existing GetAllForUserAsync (which already filters soft-deleted rows)
    // with the Where clauses requested by the UI. IEnumerable<> rather than IQueryable<>
    // because the repository layer doesn't currently expose IQueryable.
    public async Task<IEnumerable<InventoryItem>> SearchAsync(Guid userId, string? nameContains, Guid? categoryId)
    {
        var items = await GetAllForUserAsync(userId);

        // Null, empty or whitespace-only text applies no name filter; matching ignores case, so
        // "rice" finds "Basmati Rice".
        if (!string.IsNullOrWhiteSpace(nameContains))
            items = items.Where(i => i.Name.Contains(nameContains, StringComparison.OrdinalIgnoreCase));

        // With no category given, items of every category are returned.
        if (categoryId.HasValue)
            items = items.Where(i => i.CategoryId == categoryId.Value);

        return items;
    }

    // Category deletion cleanup: the navigation property on each item is cleared alongside
    // the FK so the change tracker doesn't see a Category that contradicts the new CategoryId.
    public async Task ReassignCategoryAsync(Guid fromCategoryId, Guid toCategoryId, Guid userId)
    {
        // ToList snapshots the lazy query before the loop changes CategoryId, so the list is not
        // re-filtered during the updates.
        var toReassign = (await SearchAsync(userId, null, fromCategoryId)).ToList();
        foreach (var item in toReassign)
        {
            item.CategoryId = toCategoryId;
            item.Category = null;
            // Each item is saved and the tracker refreshed one at a time; with no matching items
            // nothing is written.
            await UpdateAsync(item);
        }
    }
}
