using LarderApp.Core.Interfaces;

namespace LarderApp.MAUI.Sync;

// One local row waiting for the server: the entity, its owner and the operation that sends it.

public class PendingSyncRow(ISyncableEntity entity, Guid userId, SyncOperation operation)
{
    public ISyncableEntity Entity { get; } = entity;

    public Guid UserId { get; } = userId;

    public SyncOperation Operation { get; } = operation;

    /// <summary>
    /// Set for a delete: once the server confirms it, the row is removed locally.
    /// </summary>
    public bool HardDeleteRequested { get; set; }
}
