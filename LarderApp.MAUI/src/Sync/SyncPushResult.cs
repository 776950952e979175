namespace LarderApp.MAUI.Sync;

// Outcome of a single push to the server.

/// <summary>
/// Only Outcome is required; the timestamp and Detail default to null.
/// </summary>
public record SyncPushResult(
    SyncPushOutcome Outcome,
    // The server's timestamp for the pushed row, when the response carried one.
    DateTime? ServerLastModifiedUtc = null,
    string? Detail = null);
