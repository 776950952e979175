using LarderApp.Core.Models;

namespace LarderApp.MAUI.Sync;

// Narrow read-only projection of a synced row: the three fields needed to reconcile local rows
// with the server's view. It carries no domain fields.

public record SyncSnapshot(Guid Id, SyncStatus SyncStatus, DateTime LastModifiedUtc);
