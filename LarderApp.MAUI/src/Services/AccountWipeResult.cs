using LarderApp.MAUI.Sync;

namespace LarderApp.MAUI.Services;

// Outcome of wiping the user's data: the server half (sync result and any error) is kept
// separate from the local half (number of local rows wiped).

public sealed record AccountWipeResult(
    bool WasSignedIn,
    SyncResult ServerSyncResult,
    string? ServerError,
    int LocalRowsWiped);
