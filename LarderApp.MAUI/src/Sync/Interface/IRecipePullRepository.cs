/*
 * Recipe counterpart of the category pull store: a per-user snapshot keyed by id, then insert,
 * update or delete by id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LarderApp.Core.Models;

namespace LarderApp.MAUI.Sync.Interface;

public interface IRecipePullRepository
{
    Task<Dictionary<Guid, SyncSnapshot>> GetSyncSnapshotAsync(Guid userId);

    Task InsertFromPullAsync(Recipe recipe);

    Task UpdateFromPullAsync(Recipe recipe);

    Task DeleteLocalAsync(Guid id);
}
