namespace LarderApp.MAUI.Sync;

// Outcome of a SyncEngine.SyncAsync call: success, conflict and transient-failure counts.

public sealed record SyncResult(int SuccessCount, int ConflictCount, int TransientFailureCount)
{
    public static readonly SyncResult Empty = new(0, 0, 0);

    /// <summary>
    /// Sums the three counts: 3 successes, 1 conflict, 2 failures give 6.
    /// </summary>
    public int TotalAttempted => SuccessCount + ConflictCount + TransientFailureCount;
}
