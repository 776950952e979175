using System.Text.Json;
using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Sync;
using LarderApp.MAUI.Sync.Interface;

namespace LarderApp.MAUI.Services;

/// <summary>
/// Thin orchestrator wiring the sync pipeline to the UI layer.
/// Collects pending items from each repository, delegates sending to <see cref="SyncEngine"/>,
/// then marks synced rows locally and hard-deletes rows whose deletion was confirmed.
/// </summary>
public class SyncOutboxService
{
    /// <summary>
    /// Matching is case-insensitive and enums are written as names, so the payload does not depend
    /// on enum numeric values.
    /// </summary>
    public static readonly JsonSerializerOptions JsonPayloadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    private readonly ICategoryRepository _categoryRepository;
    private readonly IInventoryItemRepository _inventoryItemRepository;
    private readonly IRecipeRepository _recipeRepository;
    private readonly IRecipeSyncConfirmationRepository _recipeSyncConfirmationRepository;
    private readonly IRecipeTypeRepository _recipeTypeRepository;

    private readonly ICategoryPullRepository _categoryPullRepository;
    private readonly IInventoryItemPullRepository _inventoryItemPullRepository;
    private readonly IRecipePullRepository _recipePullRepository;
    private readonly IRecipeTypePullRepository _recipeTypePullRepository;
    private readonly IActiveUserProvider _activeUser;
    private readonly SyncEngine _syncEngine;
    private readonly IPendingSyncTracker _pendingSyncTracker;

    /// <summary>
    /// Only one sync cycle runs at a time; a second caller waits for the first cycle to finish
    /// rather than being turned away.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    
    public SyncOutboxService(
        ICategoryRepository categoryRepository,
        IInventoryItemRepository inventoryItemRepository,
        IRecipeRepository recipeRepository,
        IRecipeSyncConfirmationRepository recipeSyncConfirmationRepository,
        IRecipeTypeRepository recipeTypeRepository,
        ICategoryPullRepository categoryPullRepository,
        IInventoryItemPullRepository inventoryItemPullRepository,
        IRecipePullRepository recipePullRepository,
        IRecipeTypePullRepository recipeTypePullRepository,
        IActiveUserProvider activeUser,
        SyncEngine syncEngine,
        IPendingSyncTracker pendingSyncTracker)
    {
        _categoryRepository = categoryRepository;
        _inventoryItemRepository = inventoryItemRepository;
        _recipeRepository = recipeRepository;
        _recipeSyncConfirmationRepository = recipeSyncConfirmationRepository;
        _recipeTypeRepository = recipeTypeRepository;
        _categoryPullRepository = categoryPullRepository;
        _inventoryItemPullRepository = inventoryItemPullRepository;
        _recipePullRepository = recipePullRepository;
        _recipeTypePullRepository = recipeTypePullRepository;
        _pendingSyncTracker = pendingSyncTracker;
        _activeUser = activeUser;
        _syncEngine = syncEngine;
    }

    public async Task<SyncResult> RunSyncAsync()
    {
        await _syncLock.WaitAsync();
        try
        {
            return await RunSyncCoreAsync();
        }
        finally
        {
            _syncLock.Release();
        }
    }

    /// <summary>
    /// Executes one sync cycle: gathers pending rows, hands them to the sync engine,
    /// then updates local tracking (and recipe confirmations) for the rows that synced.
    ///
    /// Rows are sent in the order categories, recipe types, inventory items, recipes,
    /// with creates and updates first; deletes are deferred to the end of the array in
    /// reverse order.
    /// </summary>
    private async Task<SyncResult> RunSyncCoreAsync()
    {
        // With no active user there is nothing to send, and local state is left unchanged.
        var activeUserId = await _activeUser.GetActiveUserIdAsync();
        if (activeUserId == null)
        {
            return SyncResult.Empty;
        }

        var rows = new List<PendingSyncRow>();

        // Collect all pending items from each repository.
        rows.AddRange(await BuildRowsAsync(
            await _categoryRepository.GetAllForUserAsync(activeUserId.Value), activeUserId.Value, "/api/categories"));

        // Recipe types come before inventory items and recipes, so within creates and updates
        // referenced rows reach the server first.
        rows.AddRange(await BuildRowsAsync(
            await _recipeTypeRepository.GetAllForUserAsync(activeUserId.Value), activeUserId.Value, "/api/recipe-types"));

        rows.AddRange(await BuildRowsAsync(
            await _inventoryItemRepository.GetAllForUserAsync(activeUserId.Value), activeUserId.Value, "/api/inventory-items"));

        // Collect recipe and its nested children.
        rows.AddRange(await BuildRowsAsync(
            await _recipeRepository.GetAllForUserAsync(activeUserId.Value), activeUserId.Value, "/api/recipes"));

        // Order: Create/Update first, then Deletes sent last in reverse order.
        var createsAndUpdates = rows.Where(r => r.Operation.Verb != SyncVerb.Delete).ToList();
        // Reversing the deletes removes recipes before inventory items, recipe types and
        // categories, so a row is never deleted while something sent earlier still points to it.
        var deletes = rows.Where(r => r.Operation.Verb == SyncVerb.Delete).Reverse().ToList();

        // The steps after this read each entity's SyncStatus, so they depend on the engine having
        // set Synced on the rows it sent successfully.
        var result = await _syncEngine.SyncAsync(createsAndUpdates.Concat(deletes).ToList(), activeUserId.Value);

        // Apply recipe confirmations for recipes now marked SyncStatus.Synced.
        foreach (var row in rows)
        {
            // Recipes are confirmed through the tree repository rather than the switch below,
            // because that switch has no Recipe case.
            if (row.Entity is Recipe recipe && recipe.SyncStatus == SyncStatus.Synced)
            {
                // The LastModifiedUtc captured at send time is passed along with the id.
                await _recipeSyncConfirmationRepository.MarkTreeSyncedAsync(recipe.Id, recipe.LastModifiedUtc);
            }
        }

        // Mark non-hard-delete synced entities.
        foreach (var row in rows.Where(r => !r.HardDeleteRequested && r.Entity.SyncStatus == SyncStatus.Synced))
        {
            switch (row.Entity)
            {
                case Category category:
                    await _categoryRepository.MarkSyncedAsync(category.Id, category.LastModifiedUtc);
                    break;
                case InventoryItem inventoryItem:
                    await _inventoryItemRepository.MarkSyncedAsync(inventoryItem.Id, inventoryItem.LastModifiedUtc);
                    break;
                case RecipeType recipeType:
                    await _recipeTypeRepository.MarkSyncedAsync(recipeType.Id, recipeType.LastModifiedUtc);
                    break;
            }
        }

        // Hard-delete locally the rows whose delete was requested.
        foreach (var row in deletes.Where(r => r.HardDeleteRequested))
        {
            // Deleted rows skip the marking loop above, so they go straight to local removal here.
            await HardDeleteAsync(row);
        }
        
        // Refresh the UI sync icon!
        await _pendingSyncTracker.RefreshAsync();

        return result;
    }

    /// <summary>
    /// Builds outbox rows from dirty local entities, validates SyncStatus, and validates child states.
    /// </summary>
    private async Task<IEnumerable<PendingSyncRow>> BuildRowsAsync(
        IEnumerable<ISyncableEntity> entities,
        Guid userId,
        string endpoint)
    {
        var rows = new List<PendingSyncRow>();

        foreach (var entity in entities)
        {
            // For recipes, check if any child or the tree itself is dirty to decide whether to sync the tree.
            if (entity is Recipe recipe)
            {
                // A recipe whose header is Synced but which has a dirty ingredient or step is
                // still sent, as a whole tree.
                if (!IsRecipeDirty(recipe))
                {
                    continue;
                }

                if (recipe.SyncStatus is not SyncStatus.PendingDelete)
                {
                    if (recipe.SyncStatus is not SyncStatus.PendingCreate)
                    {
                        // The header is raised to PendingUpdate when only children changed, so the
                        // tree is sent as an update; a new recipe stays a create.
                        recipe.SyncStatus = SyncStatus.PendingUpdate;
                    }

                    // Drop children marked PendingDelete before serializing
                    recipe.Ingredients.RemoveAll(i => i.SyncStatus is SyncStatus.PendingDelete);
                    // This changes the in-memory lists only, so removed children are left out of
                    // the serialized tree.
                    recipe.Steps.RemoveAll(s => s.SyncStatus is SyncStatus.PendingDelete);
                }
            }


            SyncVerb verb;
            try
            {
                // Only the three pending states map to a verb; any other status throws and the row
                // is skipped in the catch below.
                verb = entity.SyncStatus switch
                {
                    SyncStatus.PendingCreate => SyncVerb.Create,
                    SyncStatus.PendingUpdate => SyncVerb.Update,
                    SyncStatus.PendingDelete => SyncVerb.Delete,
                    _ => throw new InvalidOperationException($"SyncStatus: {entity.SyncStatus}")
                };
            }
            catch (Exception)
            {
                // This catches non-pending states such as Synced or Conflict appearing in the queue.
                if (entity.SyncStatus == SyncStatus.Conflict)
                    Console.WriteLine($"Conflict detected for entity {entity.Id}. Skipping sync operation.");
                // A skipped row stays unsent and is gathered again on the next cycle.
                continue;
            }

            string? payload;
            try
            {
                if (entity is null)
                    throw new ArgumentNullException(nameof(entity), "Entity cannot be null.");

                // Deletes carry no body; the endpoint, verb and id are enough. Serializing with
                // the runtime type keeps subtype properties that the interface type would drop.
                payload = entity.SyncStatus == SyncStatus.PendingDelete
                    ? null
                    : JsonSerializer.Serialize(entity, entity.GetType(), JsonPayloadOptions);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error validating entity {entity?.Id}: {ex.Message}");
                // A row that fails to serialize is left out of this cycle and stays pending
                // locally.
                continue;
            }

            var operation = new SyncOperation(endpoint, verb, entity.Id, payload);
            var row = new PendingSyncRow(entity, userId, operation);
            if (entity.SyncStatus == SyncStatus.PendingDelete)
            {
                // Set at build time, so local removal can only happen after a cycle in which the
                // engine returned Synced for this row.
                row.HardDeleteRequested = true;
            }
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Checks whether a recipe tree (header, list of ingredients, list of steps) contains any dirty entity.
    /// </summary>
    private bool IsRecipeDirty(Recipe recipe)
    {
        // PendingDelete counts as dirty here, so a recipe being deleted is always sent.
        if (recipe.SyncStatus is SyncStatus.PendingCreate or SyncStatus.PendingUpdate or SyncStatus.PendingDelete)
        {
            return true;
        }

        if (recipe.Ingredients.Any(i => i.SyncStatus is SyncStatus.PendingCreate or SyncStatus.PendingUpdate or SyncStatus.PendingDelete))
        {
            return true;
        }

        if (recipe.Steps.Any(s => s.SyncStatus is SyncStatus.PendingCreate or SyncStatus.PendingUpdate or SyncStatus.PendingDelete))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Performs a hard local delete after the server confirms success.
    /// Only applies when <c>SyncStatus == Synced</c>.
    /// </summary>
    private async Task HardDeleteAsync(PendingSyncRow row)
    {
        // A delete that failed on the server leaves the status not Synced, so the row is kept and
        // retried on the next cycle.
        if (row.Entity.SyncStatus != SyncStatus.Synced)
        {
            Console.WriteLine($"Warning: Attempted to hard delete entity {row.Entity.Id} with SyncStatus {row.Entity.SyncStatus}. Skipping hard delete.");
            return;
        }

        switch (row.Entity)
        {
            case Category cat:
                await _categoryPullRepository.DeleteLocalAsync(cat.Id);
                break;
            case InventoryItem item:
                await _inventoryItemPullRepository.DeleteLocalAsync(item.Id);
                break;
            case Recipe recipe:
                await _recipePullRepository.DeleteLocalAsync(recipe.Id);
                break;
            case RecipeType type:
                await _recipeTypePullRepository.DeleteLocalAsync(type.Id);
                break;
            default:
                // Every entity type gathered in the cycle above has a case here, so this is only
                // reached by some other type.
                throw new InvalidOperationException($"Unknown entity type: {row.Entity.GetType().Name}");
        }
    }
}
