namespace LarderApp.MAUI.Sync;

/// <summary>
/// The HTTP verb a queued <see cref="SyncOperation"/> maps to when it's finally pushed to the server.
/// </summary>
public enum SyncVerb
{
    /// <summary>
    /// Verbs map to create, update and delete calls in order.
    /// </summary>
    Create,
    Update,
    Delete
}
