using System.Threading;
using System.Threading.Tasks;

namespace LarderApp.MAUI.Sync.Interface;

/// <summary>
/// Thin HTTP client used to round-trip unsynced <see cref="SyncOperation"/>s and fetch per-entity
/// delta-pull changes.
/// </summary>
public interface ISyncApiClient
{
    /// <summary>
    /// One operation per call; the result tells success apart from each kind of rejection.
    /// </summary>
    Task<SyncPushResult> PushAsync(SyncOperation operation, CancellationToken token = default);

    /// <summary>
    /// resourcePath picks which entity's delta changes are fetched.
    /// </summary>
    Task<SyncPullResult> PullAsync(string resourcePath, CancellationToken token = default);
}
