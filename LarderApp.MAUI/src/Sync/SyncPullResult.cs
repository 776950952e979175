namespace LarderApp.MAUI.Sync;

// Outcome of a single GET /{resource}. JsonArrayPayload is the raw JSON array body returned by
// the server, unparsed, so the HTTP step stays entity-agnostic.

public record SyncPullResult(bool Success, string? JsonArrayPayload = null, string? Detail = null);
