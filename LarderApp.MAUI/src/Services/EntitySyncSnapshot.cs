/*
 * Immutable, value-compared record holding one entity's identity, label, optional user, sync
 * status and last UTC modification.
 */
namespace LarderApp.MAUI.Services;

public record EntitySyncSnapshot(
    string EntityType,
    Guid   Id,
    string Label,
    Guid?  UserId,
    LarderApp.Core.Models.SyncStatus SyncStatus,
    DateTime LastModifiedUtc);
