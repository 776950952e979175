/*
 * Local store for category pulls: a per-user snapshot keyed by id, plus insert, update and local
 * delete.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LarderApp.Core.Models;

namespace LarderApp.MAUI.Sync.Interface;

public interface ICategoryPullRepository
{
    Task<Dictionary<Guid, SyncSnapshot>> GetSyncSnapshotAsync(Guid userId);

    Task InsertFromPullAsync(Category category);

    Task UpdateFromPullAsync(Category category);

    Task DeleteLocalAsync(Guid id);
}
