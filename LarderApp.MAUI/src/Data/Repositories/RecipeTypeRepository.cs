/*
 * Stores recipe types in the local EF Core database, both for ordinary edits and for applying rows
 * pulled from the server. Every method creates its own short-lived context from the factory and
 * disposes it before returning, so no tracked entities carry over between calls. Local edits save
 * with SaveChangesAsync, while the pull methods set SyncStatus to Synced themselves and save
 * through a separate context method. GetSyncSnapshotAsync returns each row's id, status and
 * timestamp for comparison during sync.
 */
using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;
using LarderApp.MAUI.Sync;
using LarderApp.MAUI.Sync.Interface;
using Microsoft.EntityFrameworkCore;

namespace LarderApp.MAUI.Data.Repositories;

public class RecipeTypeRepository : IRecipeTypeRepository, IRecipeTypePullRepository
{
    private readonly IDbContextFactory<LarderLocalDbContext> _contextFactory;

    public RecipeTypeRepository(
        IDbContextFactory<LarderLocalDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task AddAsync(RecipeType recipeType)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        context.RecipeTypes.Add(recipeType);
        await context.SaveChangesAsync();
    }

    public async Task<int> CountReferencingRecipesAsync(Guid recipeTypeId, Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Counts only this user's recipes whose TypeId is the given type, so recipes of other
        // users are not counted.
        return await context.Recipes
            .CountAsync(r => r.TypeId == recipeTypeId && r.UserId == userId);
    }

    public async Task DeleteAsync(RecipeType recipeType)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Remove attaches the passed entity, even if it was loaded by another context, and deletes
        // it by key on save without loading it first.
        context.RecipeTypes.Remove(recipeType);
        await context.SaveChangesAsync();
    }

    public async Task<bool> ExistsByNameAsync(
        string name, Guid userId, Guid? excludeId = null)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // A null excludeId keeps every row, because no Id equals null; passing an id skips that
        // row, so renaming a type to its own name is not a duplicate. Both sides are lowered, so
        // "Soup" and "soup" clash.
        return await context.RecipeTypes
            .Where(rt => rt.UserId == userId && rt.Id != excludeId)
            .AnyAsync(rt => rt.Name.ToLower() == name.ToLower());
    }

    public async Task<IEnumerable<RecipeType>> GetAllForUserAsync(Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.RecipeTypes
            .Where(rt => rt.UserId == userId)
            .ToListAsync();
    }

    public async Task<RecipeType?> GetByIdAsync(Guid id, Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.RecipeTypes
            .FirstOrDefaultAsync(rt => rt.Id == id && rt.UserId == userId);
    }

    public async Task UpdateAsync(RecipeType recipeType)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Update attaches the detached entity and marks all of its properties modified, so every
        // column is written.
        context.RecipeTypes.Update(recipeType);
        await context.SaveChangesAsync();
    }

    public async Task MarkSyncedAsync(Guid id, DateTime serverLastModifiedUtc)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // ExecuteUpdateAsync sends one UPDATE straight to the database without loading or tracking
        // the row and without passing through SaveChanges; the server's timestamp replaces the
        // local one.
        await context.RecipeTypes
            .Where(rt => rt.Id == id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(rt => rt.SyncStatus, SyncStatus.Synced)
                .SetProperty(rt => rt.LastModifiedUtc, serverLastModifiedUtc));
    }

    public async Task MarkConflictAsync(Guid id)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Only the status changes here; LastModifiedUtc keeps its local value.
        await context.RecipeTypes
            .Where(rt => rt.Id == id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(rt => rt.SyncStatus, SyncStatus.Conflict));
    }

    public async Task<Dictionary<Guid, SyncSnapshot>> GetSyncSnapshotAsync(Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var rows = await context.RecipeTypes
            .Where(rt => rt.UserId == userId)
            .Select(rt => new SyncSnapshot(rt.Id, rt.SyncStatus, rt.LastModifiedUtc))
            .ToListAsync();
        // Keyed by Id so each pulled row's local state can be looked up directly.
        return rows.ToDictionary(s => s.Id);
    }

    public async Task InsertFromPullAsync(RecipeType recipeType)
    {
        // Status is set before Add so the inserted row is already marked Synced when it is saved.
        recipeType.SyncStatus = SyncStatus.Synced;
        await using var context = await _contextFactory.CreateDbContextAsync();
        context.RecipeTypes.Add(recipeType);
        await context.SaveChangesBypassingSyncStampingAsync();
    }

    public async Task UpdateFromPullAsync(RecipeType recipeType)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // FirstAsync throws if no row has this id, so this must only be called for ids already
        // stored locally. Only name, default flag, timestamp and status are copied onto the
        // tracked entity, and every other column keeps its local value.
        var entity = await context.RecipeTypes.FirstAsync(rt => rt.Id == recipeType.Id);
        entity.Name = recipeType.Name;
        entity.IsSystemDefault = recipeType.IsSystemDefault;
        entity.LastModifiedUtc = recipeType.LastModifiedUtc;
        entity.SyncStatus = SyncStatus.Synced;
        await context.SaveChangesBypassingSyncStampingAsync();
    }

    public async Task DeleteLocalAsync(Guid id)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Deletes by id in a single statement whatever the row's owner or status; an id with no
        // row deletes nothing.
        await context.RecipeTypes
            .Where(rt => rt.Id == id)
            .ExecuteDeleteAsync();
    }
}
