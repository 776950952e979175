using System.Text.Json;
using LarderApp.Core.Models;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Sync;
using LarderApp.MAUI.Sync.Interface;

namespace LarderApp.MAUI.Services;

public class SyncPullService
{
    private readonly ISyncApiClient _syncApiClient;
    private readonly ICategoryPullRepository _categoryRepository;
    private readonly IRecipeTypePullRepository _recipeTypeRepository;
    private readonly IInventoryItemPullRepository _inventoryItemRepository;
    private readonly IRecipePullRepository _recipeRepository;
    private readonly IActiveUserProvider _activeUser;
    private readonly ISyncTimestampTracker _syncTimestampTracker;
    /// <summary>
    /// Serialises pulls so two overlapping calls never merge against the same local snapshot at
    /// once.
    /// </summary>
    private readonly SemaphoreSlim _pullLock = new(1, 1);

    public SyncPullService(
        ISyncApiClient syncApiClient,
        ICategoryPullRepository categoryRepository,
        IRecipeTypePullRepository recipeTypeRepository,
        IInventoryItemPullRepository inventoryItemRepository,
        IRecipePullRepository recipeRepository,
        IActiveUserProvider activeUser,
        ISyncTimestampTracker syncTimestampTracker)
    {
        _syncApiClient = syncApiClient;
        _categoryRepository = categoryRepository;
        _recipeTypeRepository = recipeTypeRepository;
        _inventoryItemRepository = inventoryItemRepository;
        _recipeRepository = recipeRepository;
        _activeUser = activeUser;
        _syncTimestampTracker = syncTimestampTracker;
    }

    /// <summary>
    /// Waits, with no timeout, for any pull already in progress, then runs a full pull of its own.
    /// </summary>
    public async Task PullAsync()
    {
        await _pullLock.WaitAsync();
        try
        {
            await PullCoreAsync();
        }
        finally
        {
            _pullLock.Release();
        }
    }

    private async Task PullCoreAsync()
    {
        var userId = await _activeUser.GetActiveUserIdAsync();
        // With no active user there is no user id for the local snapshots, so nothing is pulled or
        // recorded.
        if (userId == null)
        {
            return;
        }

        // Order matters: categories and recipe types must exist locally before the rows that
        // reference them are inserted.
        var completed = await MergeAsync<Category>(
            "/api/categories",
            userId.Value,
            _categoryRepository.GetSyncSnapshotAsync,
            _categoryRepository.InsertFromPullAsync,
            _categoryRepository.UpdateFromPullAsync,
            _categoryRepository.DeleteLocalAsync,
            c => c.Id,
            c => c.LastModifiedUtc);

        completed &= await MergeAsync<RecipeType>(
            "/api/recipe-types",
            userId.Value,
            _recipeTypeRepository.GetSyncSnapshotAsync,
            _recipeTypeRepository.InsertFromPullAsync,
            _recipeTypeRepository.UpdateFromPullAsync,
            _recipeTypeRepository.DeleteLocalAsync,
            rt => rt.Id,
            rt => rt.LastModifiedUtc);

        // InventoryItems reference Category via CategoryId; pull categories first.
        completed &= await MergeAsync<InventoryItem>(
            "/api/inventory-items",
            userId.Value,
            _inventoryItemRepository.GetSyncSnapshotAsync,
            _inventoryItemRepository.InsertFromPullAsync,
            _inventoryItemRepository.UpdateFromPullAsync,
            _inventoryItemRepository.DeleteLocalAsync,
            i => i.Id,
            i => i.LastModifiedUtc);

        // Recipes reference RecipeType via TypeId; pull recipe types first.
        completed &= await MergeAsync<Recipe>(
            "/api/recipes",
            userId.Value,
            _recipeRepository.GetSyncSnapshotAsync,
            _recipeRepository.InsertFromPullAsync,
            _recipeRepository.UpdateFromPullAsync,
            _recipeRepository.DeleteLocalAsync,
            r => r.Id,
            r => r.LastModifiedUtc);

        // Recorded only when all four merges completed; a merge that returned early on a failed
        // or missing response leaves the last sync time as it was.
        if (completed)
        {
            _syncTimestampTracker.RecordSyncCompleted();
        }
    }

    /// <summary>
    /// Merges one server collection into local storage. Only rows in Synced state may be overwritten
    /// or removed; rows with pending local changes always keep their local copy. Returns false when
    /// the server's collection could not be had, and the merge was skipped.
    /// </summary>
    private async Task<bool> MergeAsync<TEntity>(
        string resourcePath,
        Guid userId,
        Func<Guid, Task<Dictionary<Guid, SyncSnapshot>>> getLocalSnapshot,
        Func<TEntity, Task> insert,
        Func<TEntity, Task> update,
        Func<Guid, Task> deleteLocal,
        Func<TEntity, Guid> idOf,
        Func<TEntity, DateTime> lastModifiedOf)
    {
        var response = await _syncApiClient.PullAsync(resourcePath);
        // A failed call or missing payload leaves local data untouched; treating it as an empty
        // list would delete every Synced row.
        if (!response.Success || response.JsonArrayPayload == null)
        {
            return false;
        }

        // A JSON null payload is a missing payload too, not an empty list.
        var pulled = JsonSerializer.Deserialize<List<TEntity>>(response.JsonArrayPayload, SyncOutboxService.JsonPayloadOptions);
        if (pulled == null)
        {
            return false;
        }

        var localSnapshot = await getLocalSnapshot(userId);
        // Collects every id the server returned, so the second pass can tell which local rows are
        // gone from the server.
        var pulledIds = new HashSet<Guid>();

        foreach (var entity in pulled)
        {
            var id = idOf(entity);
            pulledIds.Add(id);

            // Equal timestamps keep the local copy; only a strictly newer server time overwrites a
            // Synced row.
            if (!localSnapshot.TryGetValue(id, out var local))
            {
                // New on the server: insert.
                await insert(entity);
            }
            else if (local.SyncStatus == LarderApp.Core.Models.SyncStatus.Synced
                     && lastModifiedOf(entity) > local.LastModifiedUtc)
            {
                // LWW: server is newer than our last-saved local copy. Overwrite.
                await update(entity);
            }
            // else: local has pending changes, or local is at least as new -> keep local.
        }

        // The snapshot was taken before any inserts, so rows inserted above are never checked
        // here.
        foreach (var (id, snapshot) in localSnapshot)
        {
            if (snapshot.SyncStatus == LarderApp.Core.Models.SyncStatus.Synced && !pulledIds.Contains(id))
            {
                // Deleted remotely: remove the Synced row locally.
                await deleteLocal(id);
            }
        }

        return true;
    }
}
