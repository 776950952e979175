/*
 * The contract every stored row meets so that sync code can track changes to it.
 */
using LarderApp.Core.Models;

namespace LarderApp.Core.Interfaces;

public interface ISyncableEntity
{
    Guid Id { get; }
    SyncStatus SyncStatus { get; set; }
    DateTime LastModifiedUtc { get; set; }
}
