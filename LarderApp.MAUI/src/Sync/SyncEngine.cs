using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;
using LarderApp.MAUI.Sync.Interface;

namespace LarderApp.MAUI.Sync;

/// <summary>
/// Pushes pending rows one by one and applies each outcome: a success leaves the entity Synced
/// with the server's time, a rejection marks the row Conflict, a failure leaves it pending.
/// </summary>
public class SyncEngine(
    ISyncApiClient syncApiClient,
    ICategoryRepository categoryRepository,
    IRecipeTypeRepository recipeTypeRepository,
    IInventoryItemRepository inventoryItemRepository,
    IRecipeRepository recipeRepository)
{
    public async Task<SyncResult> SyncAsync(List<PendingSyncRow> rows, Guid userId)
    {
        int successes = 0, conflicts = 0, failures = 0;

        // Rows go in the order given; the caller has already put creates and updates before deletes.
        foreach (var row in rows)
        {
            var result = await syncApiClient.PushAsync(row.Operation);
            switch (result.Outcome)
            {
                case SyncPushOutcome.Success:
                    // The caller reads these two fields to mark the row synced (or remove it).
                    row.Entity.SyncStatus = SyncStatus.Synced;
                    if (result.ServerLastModifiedUtc is DateTime serverTime)
                        row.Entity.LastModifiedUtc = serverTime;
                    successes++;
                    break;

                case SyncPushOutcome.UnexpectedFailure:
                    // Left pending, so the next cycle sends it again.
                    failures++;
                    break;

                default:
                    await MarkConflictAsync(row.Entity);
                    row.Entity.SyncStatus = SyncStatus.Conflict;
                    conflicts++;
                    break;
            }
        }

        return new SyncResult(successes, conflicts, failures);
    }

    private Task MarkConflictAsync(ISyncableEntity entity) => entity switch
    {
        Category => categoryRepository.MarkConflictAsync(entity.Id),
        RecipeType => recipeTypeRepository.MarkConflictAsync(entity.Id),
        InventoryItem => inventoryItemRepository.MarkConflictAsync(entity.Id),
        Recipe => recipeRepository.MarkConflictAsync(entity.Id),
        _ => throw new InvalidOperationException($"Unknown entity type: {entity.GetType().Name}")
    };
}
