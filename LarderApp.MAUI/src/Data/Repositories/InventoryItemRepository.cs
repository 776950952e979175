/*
 * Stores inventory items in the local EF Core database for two kinds of caller: the app's own
 * create, read, update and delete calls, and a sync pull that applies server rows. Every method
 * creates its own short-lived context from the factory and disposes it on return, so entities
 * passed in and returned are detached and nothing stays tracked between calls. Local edits save
 * through SaveChangesAsync. Pulled rows are saved with SaveChangesBypassingSyncStampingAsync and
 * marked Synced here. The sync status helpers and DeleteLocalAsync use ExecuteUpdateAsync or
 * ExecuteDeleteAsync, which run straight against the database without loading entities.
 */
using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;
using LarderApp.MAUI.Sync.Interface;
using LarderApp.MAUI.Sync;
using Microsoft.EntityFrameworkCore;

namespace LarderApp.MAUI.Data.Repositories
{
    public class InventoryItemRepository : IInventoryItemRepository, IInventoryItemPullRepository
    {
        private readonly IDbContextFactory<LarderLocalDbContext> _contextFactory;

        public InventoryItemRepository(IDbContextFactory<LarderLocalDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        public async Task AddAsync(InventoryItem inventoryItem)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            context.InventoryItems.Add(inventoryItem);
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Joins each ingredient to its recipe so that only recipes owned by this user are counted.
        /// An item used by three ingredient rows across two recipes gives 3.
        /// </summary>
        public async Task<int> CountReferencingRecipeIngredientsAsync(Guid inventoryItemId, Guid userId)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            return await context.RecipeIngredients
                .Join(context.Recipes,
                    ri => ri.RecipeId,
                    r => r.Id,
                    (ri, r) => new { ri, r })
                .Where(x => x.ri.InventoryItemId == inventoryItemId && x.r.UserId == userId)
                .Select(x => x.ri.Id)
                .CountAsync();
        }

        public async Task DeleteAsync(InventoryItem inventoryItem)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            context.InventoryItems.Remove(inventoryItem);
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Compares lower-cased names, so "Flour" and "flour" count as the same name within one
        /// user's items. An update passes the item's own id as excludeId so that keeping its
        /// current name is not reported as a duplicate. With null, no row is excluded.
        /// </summary>
        public async Task<bool> ExistsByNameAsync(string name, Guid userId, Guid? excludeId = null)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            return await context.InventoryItems
                .Where(i => i.UserId == userId &&
                            i.Id != excludeId &&
                            i.Name.ToLower() == name.ToLower())
                .AnyAsync();
        }

        public async Task<IEnumerable<InventoryItem>> GetAllForUserAsync(Guid userId)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            return await context.InventoryItems
                .Where(i => i.UserId == userId)
                .Include(i => i.Category)
                .ToListAsync();
        }

        /// <summary>
        /// An id that belongs to another user returns null, the same as an id that does not exist.
        /// </summary>
        public async Task<InventoryItem?> GetByIdAsync(Guid id, Guid userId)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            return await context.InventoryItems
                .Include(i => i.Category)
                .FirstOrDefaultAsync(i => i.Id == id && i.UserId == userId);
        }

        /// <summary>
        /// Attaching and then setting Modified marks every column as changed, so the whole row is
        /// overwritten with the values passed in, not just the edited fields.
        /// </summary>
        public async Task UpdateAsync(InventoryItem inventoryItem)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            context.Attach(inventoryItem);
            context.Entry(inventoryItem).State = EntityState.Modified;
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Writes the server's timestamp and the Synced status in one set-based update without
        /// loading the row. An unknown id updates nothing.
        /// </summary>
        public async Task MarkSyncedAsync(Guid id, DateTime serverLastModifiedUtc)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            await context.InventoryItems
                .Where(i => i.Id == id)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(i => i.LastModifiedUtc, serverLastModifiedUtc)
                    .SetProperty(i => i.SyncStatus, SyncStatus.Synced));
        }

        public async Task MarkConflictAsync(Guid id)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            await context.InventoryItems
                .Where(i => i.Id == id)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(i => i.SyncStatus, SyncStatus.Conflict));
        }

        /// <summary>
        /// Projects only id, status and timestamp, giving the pull a lookup by id without loading
        /// full entities. A duplicate id would make ToDictionary throw.
        /// </summary>
        public async Task<Dictionary<Guid, SyncSnapshot>> GetSyncSnapshotAsync(Guid userId)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var rows = await context.InventoryItems
                .Where(i => i.UserId == userId)
                .Select(i => new SyncSnapshot(i.Id, i.SyncStatus, i.LastModifiedUtc))
                .ToListAsync();

            return rows.ToDictionary(s => s.Id);
        }
        public async Task InsertFromPullAsync(InventoryItem inventoryItem)
        {
            // Clearing the navigation stops Add from also inserting or tracking a Category object.
            // The row links to its category only through CategoryId.
            inventoryItem.Category = null!;
            inventoryItem.SyncStatus = SyncStatus.Synced;
            await using var context = await _contextFactory.CreateDbContextAsync();
            context.InventoryItems.Add(inventoryItem);
            // The bypassing save keeps the pulled LastModifiedUtc and the Synced status as set
            // here.
            await context.SaveChangesBypassingSyncStampingAsync();
        }

        public async Task UpdateFromPullAsync(InventoryItem inventoryItem)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // FirstAsync throws when the row is missing locally, so this is only for ids already
            // present. New rows go through InsertFromPullAsync.
            var existing = await context.InventoryItems.FirstAsync(i => i.Id == inventoryItem.Id);

            existing.Name = inventoryItem.Name;
            existing.CategoryId = inventoryItem.CategoryId;
            existing.Quantity = inventoryItem.Quantity;
            existing.UnitOfMeasure = inventoryItem.UnitOfMeasure;
            existing.IsStaple = inventoryItem.IsStaple;
            existing.DateAdded = inventoryItem.DateAdded;
            existing.Notes = inventoryItem.Notes;
            existing.LastModifiedUtc = inventoryItem.LastModifiedUtc;
            existing.SyncStatus = SyncStatus.Synced;

            await context.SaveChangesBypassingSyncStampingAsync();
        }

        public async Task DeleteLocalAsync(Guid id)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Deletes by id without loading the entity. A missing id is a no-op.
            await context.InventoryItems.Where(i => i.Id == id).ExecuteDeleteAsync();
        }
    }
}
