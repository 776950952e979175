/*
 * Stores categories in the local database and opens a new context from the factory for every call,
 * so methods share no tracked entities. The UI-facing methods add, update, delete, count and look
 * up categories for one user through SaveChangesAsync. The sync-facing methods do three jobs: they
 * read a per-user snapshot of sync state keyed by id, write pulled rows as Synced through
 * SaveChangesBypassingSyncStampingAsync, and set the status of a single row by id.
 */
using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;
using LarderApp.MAUI.Sync;
using LarderApp.MAUI.Sync.Interface;
using Microsoft.EntityFrameworkCore;

namespace LarderApp.MAUI.Data.Repositories;

/// <summary>
/// Local SQLite implementation of <see cref="ICategoryRepository"/>.
/// </summary>
public class CategoryRepository : ICategoryRepository, ICategoryPullRepository
{
    private readonly IDbContextFactory<LarderLocalDbContext> _contextFactory;

    public CategoryRepository(IDbContextFactory<LarderLocalDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    // ──────────────────────────────────────────────────
    // ICategoryRepository — UI-facing
    // ──────────────────────────────────────────────────

    public async Task AddAsync(Category category)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        context.Categories.Add(category);
        await context.SaveChangesAsync();
    }

    public async Task<int> CountReferencingInventoryItemsAsync(Guid categoryId, Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.InventoryItems
            .CountAsync(i => i.CategoryId == categoryId && i.UserId == userId);
    }

    public async Task DeleteAsync(Category category)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Remove attaches the detached entity and marks it Deleted, so the row is removed outright
        // when saved.
        context.Categories.Remove(category);
        await context.SaveChangesAsync();
    }

    public async Task<bool> ExistsByNameAsync(
        string name, Guid userId, Guid? excludeId = null)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Both sides are lowered, so the match ignores case. When a category is renamed, excludeId
        // keeps it from matching itself; when excludeId is null, c.Id != excludeId holds for every
        // row. Rows in PendingDelete are skipped, so their names count as free.
        return await context.Categories
            .Where(c => c.UserId == userId && c.Id != excludeId && c.SyncStatus != SyncStatus.PendingDelete)
            .AnyAsync(c => c.Name.ToLower() == name.ToLower());
    }

    public async Task<IEnumerable<Category>> GetAllForUserAsync(Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Returns rows of every sync status for the user, including PendingDelete and Conflict.
        return await context.Categories
            .Where(c => c.UserId == userId)
            .ToListAsync();
    }

    public async Task<Category?> GetByIdAsync(Guid id, Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.Categories
            .FirstOrDefaultAsync(c => c.Id == id && c.UserId == userId);
    }

    public async Task UpdateAsync(Category category)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Update marks every property of the detached entity as modified, so the whole row is
        // overwritten.
        context.Categories.Update(category);
        await context.SaveChangesAsync();
    }

    // ──────────────────────────────────────────────────
    // ICategoryPullRepository — sync engine only
    // ──────────────────────────────────────────────────

    public async Task MarkSyncedAsync(Guid id, DateTime serverLastModifiedUtc)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // ExecuteUpdateAsync issues a single UPDATE without loading the entity or calling
        // SaveChanges. It matches on id alone, not on user, and does nothing if no row has that
        // id.
        await context.Categories
            .Where(c => c.Id == id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(c => c.SyncStatus,       SyncStatus.Synced)
                .SetProperty(c => c.LastModifiedUtc,  serverLastModifiedUtc));
    }

    public async Task MarkConflictAsync(Guid id)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        await context.Categories
            .Where(c => c.Id == id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(c => c.SyncStatus, SyncStatus.Conflict));
    }

    public async Task<Dictionary<Guid, SyncSnapshot>> GetSyncSnapshotAsync(Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Projects only id, status and timestamp rather than loading full entities; the dictionary
        // lets callers look up local state by id.
        var snapshots = await context.Categories
            .Where(c => c.UserId == userId)
            .Select(c => new SyncSnapshot(c.Id, c.SyncStatus, c.LastModifiedUtc))
            .ToListAsync();
        return snapshots.ToDictionary(s => s.Id);
    }

    public async Task InsertFromPullAsync(Category category)
    {
        // The status is set before Add so the row is inserted as Synced.
        category.SyncStatus = SyncStatus.Synced;
        await using var context = await _contextFactory.CreateDbContextAsync();
        context.Categories.Add(category);
        await context.SaveChangesBypassingSyncStampingAsync();
    }

    public async Task UpdateFromPullAsync(Category category)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // FirstAsync throws if no local row has this id, so callers must use it only for rows
        // already stored. Only Name, IsSystemDefault and LastModifiedUtc are copied; other columns
        // keep their local values.
        var existing = await context.Categories.FirstAsync(c => c.Id == category.Id);
        existing.Name             = category.Name;
        existing.IsSystemDefault  = category.IsSystemDefault;
        existing.LastModifiedUtc  = category.LastModifiedUtc;
        existing.SyncStatus       = SyncStatus.Synced;
        await context.SaveChangesBypassingSyncStampingAsync();
    }

    public async Task DeleteLocalAsync(Guid id)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Deletes directly in the database and does nothing when the id is absent.
        await context.Categories.Where(c => c.Id == id).ExecuteDeleteAsync();
    }
}
