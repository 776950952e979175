namespace LarderApp.MAUI.Sync;

// One unit of upstream sync work the SyncEngine will apply to the server: the resource path,
// the verb, the row's own primary key and the serialised body.

/// <summary>
/// Record equality compares all four fields, so identical operations are equal.
/// </summary>
public record SyncOperation(string ResourcePath, SyncVerb Verb, Guid Id, string JsonPayload);
