/*
 * Lightweight view model that exposes the pending-change count, a HasPending flag derived from it,
 * and a command that runs only the outbox push. Tracker events update PendingCount, and the
 * PendingCount change hook also raises a notification for HasPending.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LarderApp.MAUI.Services;
using LarderApp.MAUI.Sync.Interface;

namespace LarderApp.MAUI.UI.ViewModel
{
    public partial class SyncStatusViewModel : ObservableObject
    {
        private readonly SyncOutboxService _outboxService;
        private readonly IPendingSyncTracker _pendingSyncTracker;

        [ObservableProperty]
        private int pendingCount;

        public SyncStatusViewModel(SyncOutboxService outboxService, IPendingSyncTracker pendingSyncTracker)
        {
            _outboxService = outboxService;
            _pendingSyncTracker = pendingSyncTracker;

            _pendingSyncTracker.PendingCountChanged += OnPendingCountChanged;
            PendingCount = _pendingSyncTracker.PendingCount;
        }

        private void OnPendingCountChanged(object? sender, EventArgs e)
        {
            PendingCount = _pendingSyncTracker.PendingCount;
        }

        /// <summary>
        /// Called by the generated PendingCount setter. HasPending is computed, so bindings only
        /// refresh when it is notified here.
        /// </summary>
        partial void OnPendingCountChanged(int value)
        {
            OnPropertyChanged(nameof(HasPending));
        }

        public bool HasPending => PendingCount > 0;

        [RelayCommand]
        private async Task SyncNowAsync()
        {
            // Push only, with no pull. The returned result is not read here.
            await _outboxService.RunSyncAsync();
        }
    }
}
