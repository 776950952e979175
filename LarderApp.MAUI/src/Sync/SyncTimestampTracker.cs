/*
 * Stores the time of the last completed sync in preferences as UTC ticks and raises an event each
 * time it is updated.
 */
using LarderApp.MAUI.Sync.Interface;

namespace LarderApp.MAUI.Sync;

public class SyncTimestampTracker : ISyncTimestampTracker
{
    private const string PreferenceKey = "LastSyncedUtc";

    public DateTime? LastSyncedUtc
    {
        get
        {
            var ticks = Preferences.Default.Get(PreferenceKey, 0L);
            // A stored value of 0, which is also the default, means no sync has been recorded, so
            // this returns null.
            return ticks != 0 ? new DateTime(ticks, DateTimeKind.Utc) : null;
        }
    }

    public event EventHandler? LastSyncedChanged;

    public void RecordSyncCompleted()
    {
        Preferences.Default.Set(PreferenceKey, DateTime.UtcNow.Ticks);
        LastSyncedChanged?.Invoke(this, EventArgs.Empty);
    }
}
