/*
 * Counts the local rows that still wait to be pushed, across categories, recipe types, inventory
 * items, recipes, ingredients and steps. It then tells listeners the count has changed. Callers
 * must call RefreshAsync to update the count, because nothing here watches the database.
 */
using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;
using LarderApp.MAUI.Data;
using LarderApp.MAUI.Sync.Interface;
using Microsoft.EntityFrameworkCore;

namespace LarderApp.MAUI.Sync;

/// <summary>
/// Counts the local rows of all six tables still waiting to be pushed.
/// </summary>
public class PendingSyncTracker(IDbContextFactory<LarderLocalDbContext> contextFactory) : IPendingSyncTracker
{
    public int PendingCount { get; private set; }

    public event EventHandler? PendingCountChanged;

    public async Task RefreshAsync()
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        // The counts run one after another on one context, which EF Core needs because a context
        // allows only one operation at a time.
        PendingCount = await CountPendingAsync(context.Categories)
                       + await CountPendingAsync(context.RecipeTypes)
                       + await CountPendingAsync(context.InventoryItems)
                       + await CountPendingAsync(context.Recipes)
                       + await CountPendingAsync(context.RecipeIngredients)
                       + await CountPendingAsync(context.RecipeSteps);
        // Raised after every refresh, even when the total has not changed.
        PendingCountChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Synced and Conflict rows are left out, so a conflicted row no longer shows as pending.
    /// </summary>
    private static Task<int> CountPendingAsync<TEntity>(IQueryable<TEntity> rows) where TEntity : ISyncableEntity =>
        rows.CountAsync(r => r.SyncStatus == SyncStatus.PendingCreate
                             || r.SyncStatus == SyncStatus.PendingUpdate
                             || r.SyncStatus == SyncStatus.PendingDelete);
}
