using System;
using System.Threading.Tasks;

namespace LarderApp.MAUI.Sync.Interface;

/// <summary>
/// Tracks how many local changes are still waiting to reach the server.
/// </summary>
public interface IPendingSyncTracker
{
    /// <summary>
    /// Local changes not yet pushed; zero means everything has reached the server.
    /// </summary>
    int PendingCount { get; }

    /// <summary>
    /// Raised when the pending count changes.
    /// </summary>
    event EventHandler? PendingCountChanged;

    Task RefreshAsync();
}
