using System;

namespace LarderApp.MAUI.Sync.Interface;

/// <summary>
/// Tracks when the last successful sync finished - surfaced on the Settings page as a freshness signal.
/// Relative to <see cref="IPendingSyncTracker"/>'s pending-changes count: that answers "how many local
/// changes are still waiting to reach the server right now", this answers the separate question of
/// "when did the device last check the server for changes at all".
/// </summary>
public interface ISyncTimestampTracker
{
    /// <summary>
    /// Null until the first sync completes.
    /// </summary>
    DateTime? LastSyncedUtc { get; }

    /// <summary>
    /// Raised each time a sync completes so the Settings page can refresh.
    /// </summary>
    event EventHandler? LastSyncedChanged;

    /// <summary>
    /// Stamps <see cref="LastSyncedUtc"/> with the current UTC time and raises
    /// <see cref="LastSyncedChanged"/>.
    /// </summary>
    void RecordSyncCompleted();
}
