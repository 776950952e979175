namespace LarderApp.MAUI.Sync;

public enum SyncPushOutcome
{
    /// <summary>
    /// The server accepted the operation.
    /// </summary>
    Success,

    /// <summary>
    /// 409 Conflict - the server's copy is newer than this operation's base.
    /// </summary>
    StaleNoOp,

    /// <summary>
    /// 403 Forbidden - the verb/entity combo isn't permitted at all for this caller's own data (not a
    /// merge conflict).
    /// </summary>
    OwnershipRejected,

    /// <summary>
    /// 409 Conflict with RestrictedBy populated - e.g. deleting a category an inventory item still
    /// references.
    /// </summary>
    RestrictRejected,

    /// <summary>
    /// Any other 4xx/5xx (or a genuinely unrecognized error body).
    /// </summary>
    UnexpectedFailure
}
