/*
 * Stores recipes with their ingredient and step children in the local database and serves both
 * in-app edits and the sync pull and confirmation paths. Each method opens its own short-lived
 * context from the factory, so entities passed in or returned are not tracked between calls. User
 * edits save through SaveChangesAsync. Pull and confirmation paths save through
 * SaveChangesBypassingSyncStampingAsync so that server timestamps and the Synced status they set
 * are written as given. UpdateAsync and UpdateFromPullAsync load the full tree and reconcile
 * children by Id in place rather than replacing the collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;
using LarderApp.MAUI.Sync;
using LarderApp.MAUI.Sync.Interface;

namespace LarderApp.MAUI.Data.Repositories;

public class RecipeRepository :
    IRecipeRepository,
    IRecipePullRepository,
    IRecipeSyncConfirmationRepository
{
    /// <summary>
    /// Each method creates and disposes its own context from this factory, so no change tracking is
    /// shared across calls.
    /// </summary>
    private readonly IDbContextFactory<LarderLocalDbContext> _contextFactory;

    public RecipeRepository(IDbContextFactory<LarderLocalDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Prepares children before the save: a child without an Id gets a new Guid, and every child is
    /// linked to recipe.Id and timestamped. The recipe's own Id must already be set, because the
    /// children copy it here.
    /// </summary>
    public async Task AddAsync(Recipe recipe)
    {
        foreach (var ingredient in recipe.Ingredients)
        {
            if (ingredient.Id == Guid.Empty)
                ingredient.Id = Guid.NewGuid();
            ingredient.RecipeId = recipe.Id;
            ingredient.LastModifiedUtc = DateTime.UtcNow;
        }

        foreach (var step in recipe.Steps)
        {
            if (step.Id == Guid.Empty)
                step.Id = Guid.NewGuid();
            step.RecipeId = recipe.Id;
            step.LastModifiedUtc = DateTime.UtcNow;
        }

        await using var context = await _contextFactory.CreateDbContextAsync();
        context.Recipes.Add(recipe);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// A fresh context attaches the passed instance and deletes it by its key, so the caller's copy
    /// needs only a correct Id.
    /// </summary>
    public async Task DeleteAsync(Recipe recipe)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        context.Recipes.Remove(recipe);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Compares names case-insensitively by lowering both sides. With excludeId null, r.Id != null
    /// holds for every row, so nothing is excluded. On rename, passing the recipe's own Id stops it
    /// matching itself: "Soup" renamed to "SOUP" is not a duplicate.
    /// </summary>
    public async Task<bool> ExistsByNameAsync(string name, Guid userId, Guid? excludeId = null)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.Recipes
            .Where(r => r.UserId == userId && r.Id != excludeId)
            .AnyAsync(r => r.Name.ToLower() == name.ToLower());
    }

    /// <summary>
    /// Returns full trees, children included, for every recipe of the user; an unknown user gives
    /// an empty list.
    /// </summary>
    public async Task<IEnumerable<Recipe>> GetAllForUserAsync(Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.Recipes
            .Where(r => r.UserId == userId)
            .Include(r => r.Ingredients)
            .Include(r => r.Steps)
            .ToListAsync();
    }

    /// <summary>
    /// Matches on both id and userId, so another user's recipe yields null, as does a missing one.
    /// </summary>
    public async Task<Recipe?> GetByIdAsync(Guid id, Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.Recipes
            .Include(r => r.Ingredients)
            .Include(r => r.Steps)
            .FirstOrDefaultAsync(r => r.Id == id && r.UserId == userId);
    }

    /// <summary>
    /// FirstAsync throws if the recipe row is gone, and no userId check is made here. Only the
    /// listed scalar fields are copied; SyncStatus and LastModifiedUtc of the recipe are left to
    /// the save.
    /// </summary>
    public async Task UpdateAsync(Recipe recipe)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        var existing = await context.Recipes
            .Include(r => r.Ingredients)
            .Include(r => r.Steps)
            .FirstAsync(r => r.Id == recipe.Id);

        existing.TypeId = recipe.TypeId;
        existing.Name = recipe.Name;
        existing.Notes = recipe.Notes;
        existing.Servings = recipe.Servings;
        existing.IsSystemDefault = recipe.IsSystemDefault;

        // Both diffs work on the tracked collections of existing, so the single SaveChangesAsync
        // below writes the parent and child changes together.
        DiffIngredients(existing, recipe.Ingredients);
        DiffSteps(existing, recipe.Steps);

        await context.SaveChangesAsync();
    }

    // marks the parent and its whole tree Synced in one save, keeping the
    // LastModifiedUtc the server stamped; children still PendingDelete were left out of the
    // tree the server accepted, so they are removed locally
    public async Task MarkTreeSyncedAsync(Guid id, DateTime serverLastModifiedUtc)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var existing = await context.Recipes
            .Include(r => r.Ingredients)
            .Include(r => r.Steps)
            .FirstAsync(r => r.Id == id);

        existing.SyncStatus = SyncStatus.Synced;
        // Keeps the server's timestamp so later snapshot comparisons match the server, which is
        // why the save below bypasses stamping.
        existing.LastModifiedUtc = serverLastModifiedUtc;
        existing.Ingredients.RemoveAll(i => i.SyncStatus == SyncStatus.PendingDelete);
        existing.Steps.RemoveAll(s => s.SyncStatus == SyncStatus.PendingDelete);
        foreach (var ingredient in existing.Ingredients)
            ingredient.SyncStatus = SyncStatus.Synced;
        foreach (var step in existing.Steps)
            step.SyncStatus = SyncStatus.Synced;

        await context.SaveChangesBypassingSyncStampingAsync();
    }

    /// <summary>
    /// Runs one SQL UPDATE without loading or tracking the row. Children are not touched, and an
    /// unknown id changes nothing.
    /// </summary>
    public async Task MarkConflictAsync(Guid id)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        await context.Recipes
            .Where(r => r.Id == id)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.SyncStatus, SyncStatus.Conflict));
    }

    /// <summary>
    /// Example: stored {A, B}, incoming {A with edits, X with an empty Id}. B is removed, A's
    /// fields are copied onto the tracked row, and X gets a new Guid and is added.
    /// </summary>
    private void DiffIngredients(Recipe existing, List<RecipeIngredient> incoming)
    {
        var existingById = existing.Ingredients.ToDictionary(i => i.Id);
        var incomingIds = incoming.Where(i => i.Id != Guid.Empty).Select(i => i.Id).ToHashSet();

        // Remove ingredients no longer in the list
        foreach (var removed in existing.Ingredients.Where(i => !incomingIds.Contains(i.Id)).ToList())
            existing.Ingredients.Remove(removed);

        // Update existing / add new
        foreach (var ingredient in incoming)
        {
            // An incoming child whose non-empty Id is not among the stored ones is also treated as
            // new, and its Id is overwritten with a fresh Guid.
            if (ingredient.Id == Guid.Empty || !existingById.TryGetValue(ingredient.Id, out var current))
            {
                ingredient.Id = Guid.NewGuid();
                ingredient.RecipeId = existing.Id;
                ingredient.LastModifiedUtc = DateTime.UtcNow;
                existing.Ingredients.Add(ingredient);
            }
            else
            {
                current.InventoryItemId = ingredient.InventoryItemId;
                current.Quantity = ingredient.Quantity;
                current.UnitOfMeasure = ingredient.UnitOfMeasure;
                current.IsMainIngredient = ingredient.IsMainIngredient;
                current.LastModifiedUtc = DateTime.UtcNow;
                // The incoming child's SyncStatus is copied, so the caller decides the status of
                // an edited child.
                current.SyncStatus = ingredient.SyncStatus;
            }
        }
    }

    /// <summary>
    /// Mirrors DiffIngredients for steps: children missing from the incoming list are removed,
    /// matches get Text and StepNumber copied, and others get a fresh Id and are added.
    /// </summary>
    private void DiffSteps(Recipe existing, List<RecipeStep> incoming)
    {
        var existingById = existing.Steps.ToDictionary(s => s.Id);
        var incomingIds = incoming.Where(s => s.Id != Guid.Empty).Select(s => s.Id).ToHashSet();

        foreach (var removed in existing.Steps.Where(s => !incomingIds.Contains(s.Id)).ToList())
            existing.Steps.Remove(removed);

        foreach (var step in incoming)
        {
            if (step.Id == Guid.Empty || !existingById.TryGetValue(step.Id, out var current))
            {
                step.Id = Guid.NewGuid();
                step.RecipeId = existing.Id;
                step.LastModifiedUtc = DateTime.UtcNow;
                existing.Steps.Add(step);
            }
            else
            {
                current.Text = step.Text;
                current.StepNumber = step.StepNumber;
                current.LastModifiedUtc = DateTime.UtcNow;
                current.SyncStatus = step.SyncStatus;
            }
        }
    }

    /// <summary>
    /// Projects only Id, SyncStatus and LastModifiedUtc per recipe, without loading children, keyed
    /// by Id for lookup during a pull.
    /// </summary>
    public async Task<Dictionary<Guid, SyncSnapshot>> GetSyncSnapshotAsync(Guid userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var rows = await context.Recipes
            .Where(r => r.UserId == userId)
            .Select(r => new SyncSnapshot(r.Id, r.SyncStatus, r.LastModifiedUtc))
            .ToListAsync();

        return rows.ToDictionary(s => s.Id);
    }

    /// <summary>
    /// Keeps the server's Ids and timestamps and marks the whole tree Synced; the bypassing save
    /// stops these from being restamped.
    /// </summary>
    public async Task InsertFromPullAsync(Recipe recipe)
    {
        recipe.SyncStatus = SyncStatus.Synced;
        foreach (var ingredient in recipe.Ingredients)
        {
            ingredient.RecipeId = recipe.Id;
            ingredient.SyncStatus = SyncStatus.Synced;
        }

        foreach (var step in recipe.Steps)
        {
            step.RecipeId = recipe.Id;
            step.SyncStatus = SyncStatus.Synced;
        }

        await using var context = await _contextFactory.CreateDbContextAsync();
        context.Recipes.Add(recipe);
        await context.SaveChangesBypassingSyncStampingAsync();
    }

    // Synced local child rows are replaced by the server tree (diffed in
    // place); child rows that are not Synced are left alone
    public async Task UpdateFromPullAsync(Recipe recipe)
    {
        // FirstAsync throws if the recipe is not stored locally, so the caller must already know
        // the row exists.
        await using var context = await _contextFactory.CreateDbContextAsync();
        var existing = await context.Recipes
            .Include(r => r.Ingredients)
            .Include(r => r.Steps)
            .FirstAsync(r => r.Id == recipe.Id);

        existing.TypeId = recipe.TypeId;
        existing.Name = recipe.Name;
        existing.Notes = recipe.Notes;
        existing.Servings = recipe.Servings;
        existing.IsSystemDefault = recipe.IsSystemDefault;
        // The parent takes the server's timestamp and Synced status whatever its local state was.
        existing.LastModifiedUtc = recipe.LastModifiedUtc;
        existing.SyncStatus = SyncStatus.Synced;

        DiffIngredientsFromPull(existing, recipe.Ingredients);
        DiffStepsFromPull(existing, recipe.Steps);

        await context.SaveChangesBypassingSyncStampingAsync();
    }

    /// <summary>
    /// Runs one SQL DELETE without loading the row; an unknown id deletes nothing.
    /// </summary>
    public async Task DeleteLocalAsync(Guid id)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        await context.Recipes.Where(r => r.Id == id).ExecuteDeleteAsync();
    }

    /// <summary>
    /// Example: local {A Synced, B Synced, C not Synced}, remote {A edited, D}. B is removed, A
    /// takes the remote values, C is left as is, and D is added with its remote Id. A remote row
    /// whose Id matches a local row that is not Synced is skipped, so local pending edits win.
    /// Duplicate remote Ids make the ToDictionary call throw.
    /// </summary>
    private void DiffIngredientsFromPull(Recipe existing, List<RecipeIngredient> incoming)
    {
        var existingById = existing.Ingredients.ToDictionary(i => i.Id);
        var incomingById = incoming
            .Where(i => i.Id != Guid.Empty)
            .ToDictionary(i => i.Id);

        // the server tree replaces the Synced local tree: rows absent from the
        // remote tree are removed, Synced rows present on both sides are replaced
        // in place (Id preserved from the remote tree)
        foreach (var removed in existing.Ingredients
                     .Where(i => i.SyncStatus == SyncStatus.Synced && !incomingById.ContainsKey(i.Id))
                     .ToList())
            existing.Ingredients.Remove(removed);

        foreach (var ingredient in incoming)
        {
            // Unlike DiffIngredients, a row not found locally keeps the Id the server sent, so
            // both sides share it.
            if (ingredient.Id == Guid.Empty || !existingById.TryGetValue(ingredient.Id, out var current))
            {
                ingredient.RecipeId = existing.Id;
                ingredient.SyncStatus = SyncStatus.Synced;
                existing.Ingredients.Add(ingredient);
            }
            else if (current.SyncStatus == SyncStatus.Synced)
            {
                current.InventoryItemId = ingredient.InventoryItemId;
                current.Quantity = ingredient.Quantity;
                current.UnitOfMeasure = ingredient.UnitOfMeasure;
                current.IsMainIngredient = ingredient.IsMainIngredient;
                current.LastModifiedUtc = ingredient.LastModifiedUtc;
                current.SyncStatus = SyncStatus.Synced;
            }
        }
    }

    /// <summary>
    /// Same rules as DiffIngredientsFromPull, applied to steps, copying Text, StepNumber and the
    /// server timestamp onto Synced matches.
    /// </summary>
    private void DiffStepsFromPull(Recipe existing, List<RecipeStep> incoming)
    {
        var existingById = existing.Steps.ToDictionary(s => s.Id);
        var incomingById = incoming
            .Where(s => s.Id != Guid.Empty)
            .ToDictionary(s => s.Id);

        // same replacement semantics as ingredients
        foreach (var removed in existing.Steps
                     .Where(s => s.SyncStatus == SyncStatus.Synced && !incomingById.ContainsKey(s.Id))
                     .ToList())
            existing.Steps.Remove(removed);

        foreach (var step in incoming)
        {
            if (step.Id == Guid.Empty || !existingById.TryGetValue(step.Id, out var current))
            {
                step.RecipeId = existing.Id;
                step.SyncStatus = SyncStatus.Synced;
                existing.Steps.Add(step);
            }
            else if (current.SyncStatus == SyncStatus.Synced)
            {
                current.Text = step.Text;
                current.StepNumber = step.StepNumber;
                current.LastModifiedUtc = step.LastModifiedUtc;
                current.SyncStatus = SyncStatus.Synced;
            }
        }
    }
}
