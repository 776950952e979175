/*
 * View model for the sync settings screen. It shows the pending-change count, a last-synced line
 * and a status log with the newest entry first. It offers three commands: sync now, delete local
 * data, and delete local and cloud data. Each command returns early while IsBusy is set, and
 * IsBusy is held while its work runs. Progress and any exception are written to StatusLog instead
 * of being thrown to the caller. The count and the last-synced text follow tracker events
 * subscribed in the constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using LarderApp.MAUI.Sync.Interface;
using LarderApp.MAUI.Services;

namespace LarderApp.MAUI.UI.ViewModel
{
    public partial class SyncSettingsViewModel : ObservableObject
    {
        private readonly IPendingSyncTracker _pendingSyncTracker;
        private readonly ISyncTimestampTracker _syncTimestampTracker;
        private readonly SyncOutboxService _syncOutboxService;
        private readonly SyncPullService _syncPullService;
        private readonly AccountDataService _accountDataService;

        [ObservableProperty]
        private int pendingCount;

        [ObservableProperty]
        private string statusLog = "Ready.";

        [ObservableProperty]
        private bool isBusy;

        public SyncSettingsViewModel(
            IPendingSyncTracker pendingSyncTracker,
            ISyncTimestampTracker syncTimestampTracker,
            SyncOutboxService syncOutboxService,
            SyncPullService syncPullService,
            AccountDataService accountDataService)
        {
            _pendingSyncTracker = pendingSyncTracker;
            _syncTimestampTracker = syncTimestampTracker;
            _syncOutboxService = syncOutboxService;
            _syncPullService = syncPullService;
            _accountDataService = accountDataService;

            // Seeded once here because the tracker event only reports later changes.
            PendingCount = _pendingSyncTracker.PendingCount;

            _pendingSyncTracker.PendingCountChanged += (_, _) =>
                PendingCount = _pendingSyncTracker.PendingCount;

            // The notification is posted to the main thread so that bindings to LastSyncedDisplay
            // refresh on the UI thread.
            _syncTimestampTracker.LastSyncedChanged += (_, _) =>
                MainThread.BeginInvokeOnMainThread(
                    () => OnPropertyChanged(nameof(LastSyncedDisplay)));
        }

        /// <summary>
        /// Has no backing field, so the UI sees a new value only when OnPropertyChanged is raised
        /// for it: from the tracker event or after a successful sync. The "g" format gives the
        /// short local date and time.
        /// </summary>
        public string LastSyncedDisplay => _syncTimestampTracker.LastSyncedUtc is { } utc
            ? $"Last synced: {utc.ToLocalTime():g}"
            : "Last synced: never";

        private void AppendLog(string message)
        {
            // Each entry is put in front of the existing text, so the newest line is at the top.
            StatusLog = $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}{StatusLog}";
        }

        /// <summary>
        /// Follows InnerException down to the innermost exception. If an outer "Request failed"
        /// wraps an inner "Timeout", the result is "Request failed -&gt; Timeout". With no inner
        /// exception, only the outer message is returned.
        /// </summary>
        private static string DescribeError(Exception ex)
        {
            Exception root = ex;
            while (root.InnerException != null) root = root.InnerException;
            return root != ex ? $"{ex.Message} -> {root.Message}" : ex.Message;
        }

        [RelayCommand]
        private async Task SyncNowAsync()
        {
            if (IsBusy) return;
            IsBusy = true;

            AppendLog($"Sync started - {PendingCount} pending.");
            try
            {
                // Push runs before pull. If the push throws, the pull is skipped and the catch
                // block logs the error.
                var result = await _syncOutboxService.RunSyncAsync();

                // A TotalAttempted of zero means the outbox was empty, so no counts are shown.
                if (result.TotalAttempted == 0)
                    AppendLog("Push complete - nothing to push.");
                else
                    AppendLog($"Push complete - {result.SuccessCount} succeeded, {result.ConflictCount} conflicted, {result.TransientFailureCount} failed to reach the server.");

                await _syncPullService.PullAsync();

                // Reached only when both push and pull complete without throwing.
                OnPropertyChanged(nameof(LastSyncedDisplay));
                AppendLog("Pull complete - up to date with the server.");
            }
            catch (Exception ex)
            {
                AppendLog("Sync failed: " + DescribeError(ex));
            }
            finally
            {
                // Runs on success and on failure, so the commands are not left locked after an
                // exception.
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task DeleteLocalDataAsync()
        {
            if (IsBusy) return;

            // Confirmation is asked before IsBusy is set. Cancelling returns without writing
            // anything to the log.
            var confirmed = await Shell.Current.DisplayAlert(
                "Delete Local Data",
                "This clears everything cached on this device. Your account's data on the server is not affected, " +
                "and will come back the next time you sync.",
                "Delete Local Data",
                "Cancel");

            if (!confirmed) return;
            IsBusy = true;

            AppendLog("Deleting local data...");
            try
            {
                var rows = await _accountDataService.DeleteLocalDataAsync();
                AppendLog($"Local data deleted - {rows} row(s) removed.");
            }
            catch (Exception ex)
            {
                AppendLog("Delete local data failed: " + DescribeError(ex));
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task DeleteLocalAndCloudDataAsync()
        {
            if (IsBusy) return;

            // Two separate confirmations are needed. Cancelling either one returns before any
            // deletion or log entry.
            var first = await Shell.Current.DisplayAlert(
                "Delete Everything",
                "This permanently deletes ALL of your data, on this device AND on the server. This cannot be undone.",
                "Continue",
                "Cancel");

            if (!first) return;

            var second = await Shell.Current.DisplayAlert(
                "Are You Sure?",
                "Last chance - this really does delete everything, everywhere, right now.",
                "Delete Everything",
                "Cancel");

            if (!second) return;
            IsBusy = true;

            AppendLog("Deleting local and cloud data...");
            try
            {
                var result = await _accountDataService.DeleteLocalAndCloudDataAsync();

                // A signed-out user gets a local-only wipe. A server error message takes priority
                // over the per-item sync counts.
                if (!result.WasSignedIn)
                    AppendLog("Not signed in - deleted local data only.");
                else if (result.ServerError != null)
                    AppendLog("Server delete failed, your local device is clear but some data may remain on the server: " + result.ServerError);
                else
                {
                    var sync = result.ServerSyncResult;
                    // A missing sync result counts as full success. For example, 3 succeeded with
                    // 1 conflicted and 0 failed gives 1 + 0 > 0, which logs the partial message.
                    if (sync != null && sync.ConflictCount + sync.TransientFailureCount > 0)
                        AppendLog($"Server delete partially completed - {sync.SuccessCount} succeeded, {sync.ConflictCount} conflicted, {sync.TransientFailureCount} failed to reach the server. " +
                                  "Run Sync Now again to retry the rest.");
                    else
                        AppendLog("Server data deleted.");
                }
                // Logged after whichever server outcome applied, as long as nothing threw.
                AppendLog($"Local data deleted - {result.LocalRowsWiped} row(s) removed.");
            }
            catch (Exception ex)
            {
                AppendLog("Delete everywhere failed: " + DescribeError(ex));
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
