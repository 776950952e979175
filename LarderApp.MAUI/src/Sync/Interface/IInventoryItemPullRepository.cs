/*
 * Local store for inventory item pulls: GetSyncSnapshotAsync gives one user's map from id to
 * SyncSnapshot, and the other members write pulled items.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LarderApp.Core.Models;

namespace LarderApp.MAUI.Sync.Interface;

public interface IInventoryItemPullRepository
{
    Task<Dictionary<Guid, SyncSnapshot>> GetSyncSnapshotAsync(Guid userId);

    Task InsertFromPullAsync(InventoryItem inventoryItem);

    Task UpdateFromPullAsync(InventoryItem inventoryItem);

    Task DeleteLocalAsync(Guid id);
}
