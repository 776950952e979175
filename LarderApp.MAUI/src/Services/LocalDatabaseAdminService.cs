using LarderApp.Core.Models;
using LarderApp.MAUI.Data;
using Microsoft.EntityFrameworkCore;

namespace LarderApp.MAUI.Services;

/// <summary>
/// Admin tools over the local SQLite store: a full wipe and a read-only view of each row's sync
/// state.
/// </summary>
public class LocalDatabaseAdminService
{
    private readonly IDbContextFactory<LarderLocalDbContext> _contextFactory;

    public LocalDatabaseAdminService(IDbContextFactory<LarderLocalDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    // ExecuteDeleteAsync issues set-based DELETE statements — no entities materialize and
    // no change tracking runs. Children are deleted before their parents.
    // Single context reused for all six deletes.
    public async Task<int> WipeAllLocalDataAsync()
    {
        // Disposed on return; each call gets its own short-lived context from the factory.
        await using var context = await _contextFactory.CreateDbContextAsync();

        int deleted = 0;
        // Recipe steps and ingredients go first because they point at recipes; recipes and items
        // go before the types and categories they reference.
        deleted += await context.RecipeSteps.ExecuteDeleteAsync();
        deleted += await context.RecipeIngredients.ExecuteDeleteAsync();
        deleted += await context.Recipes.ExecuteDeleteAsync();
        deleted += await context.InventoryItems.ExecuteDeleteAsync();
        deleted += await context.RecipeTypes.ExecuteDeleteAsync();
        deleted += await context.Categories.ExecuteDeleteAsync();

        // Sum of rows removed across all six tables; zero on an empty database.
        return deleted;
    }

    // Read-only snapshot of every row across all six tables, shaped for the DB Inspector view.
    // AsNoTracking because these are display-only reads.
    public async Task<IReadOnlyList<EntitySyncSnapshot>> GetSyncSnapshotsAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        var snapshots = new List<EntitySyncSnapshot>();

        // Each table is fully loaded then projected in memory, so the cost grows with total row
        // count.
        snapshots.AddRange((await context.Categories.AsNoTracking().ToListAsync())
            .Select(c => new EntitySyncSnapshot("Category", c.Id, c.Name, c.UserId, c.SyncStatus, c.LastModifiedUtc)));

        snapshots.AddRange((await context.RecipeTypes.AsNoTracking().ToListAsync())
            .Select(rt => new EntitySyncSnapshot("RecipeType", rt.Id, rt.Name, rt.UserId, rt.SyncStatus, rt.LastModifiedUtc)));

        snapshots.AddRange((await context.InventoryItems.AsNoTracking().ToListAsync())
            .Select(i => new EntitySyncSnapshot("InventoryItem", i.Id, i.Name, i.UserId, i.SyncStatus, i.LastModifiedUtc)));

        snapshots.AddRange((await context.Recipes.AsNoTracking().ToListAsync())
            .Select(r => new EntitySyncSnapshot("Recipe", r.Id, r.Name, r.UserId, r.SyncStatus, r.LastModifiedUtc)));

        // Entities below have no display name, so fall back to a composite label.
        snapshots.AddRange((await context.RecipeIngredients.AsNoTracking().ToListAsync())
            .Select(ri => new EntitySyncSnapshot("RecipeIngredient", ri.Id, $"(recipe {ri.RecipeId})", null, ri.SyncStatus, ri.LastModifiedUtc)));

        snapshots.AddRange((await context.RecipeSteps.AsNoTracking().ToListAsync())
            .Select(rs => new EntitySyncSnapshot("RecipeStep", rs.Id, $"(recipe {rs.RecipeId}, step {rs.StepNumber})", null, rs.SyncStatus, rs.LastModifiedUtc)));

        // Grouped by entity type name alphabetically, newest change first within each group.
        return snapshots
            .OrderBy(s => s.EntityType)
            .ThenByDescending(s => s.LastModifiedUtc)
            .ToList();
    }
}
