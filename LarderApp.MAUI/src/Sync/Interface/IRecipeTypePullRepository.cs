/*
 * Pull-side storage for recipe types: reads one user's SyncSnapshot per id and applies pulled
 * inserts, updates and local deletes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LarderApp.Core.Models;

namespace LarderApp.MAUI.Sync.Interface;

public interface IRecipeTypePullRepository
{
    Task<Dictionary<Guid, SyncSnapshot>> GetSyncSnapshotAsync(Guid userId);

    Task InsertFromPullAsync(RecipeType recipeType);

    Task UpdateFromPullAsync(RecipeType recipeType);

    Task DeleteLocalAsync(Guid id);
}
