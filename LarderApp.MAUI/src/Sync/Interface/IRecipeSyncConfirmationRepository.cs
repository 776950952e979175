using System;
using System.Threading.Tasks;

namespace LarderApp.MAUI.Sync.Interface;

/// <summary>
/// Local-store bookkeeping that backs the tree-level (recipe + every step + every ingredient) pull skip.
/// </summary>
public interface IRecipeSyncConfirmationRepository
{
    /// <summary>
    /// Marks the recipe <paramref name="id"/> and its steps/ingredients as synced at
    /// <paramref name="serverLastModifiedUtc"/>.
    /// </summary>
    Task MarkTreeSyncedAsync(Guid id, DateTime serverLastModifiedUtc);
}
