using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Services;
using LarderApp.MAUI.Sync.Interface;
using LarderApp.MAUI.UI.View;

namespace LarderApp.MAUI.UI.ViewModel;

public partial class SettingsViewModel : ObservableObject
{
    private readonly IActiveUserProvider _activeUserProvider;
    private readonly IPendingSyncTracker _pendingSyncTracker;
    private readonly ISyncTimestampTracker _syncTimestampTracker;   
    private readonly WebAuthenticator _webAuthenticator;
    private readonly DefaultDataSeedService _defaultDataSeedService;
    private readonly SyncOutboxService _syncOutboxService;

    [ObservableProperty]
    private string displayName = string.Empty;

    [ObservableProperty]
    private string email = string.Empty;

    public SettingsViewModel(
        IActiveUserProvider activeUserProvider,
        IPendingSyncTracker pendingSyncTracker,
        ISyncTimestampTracker syncTimestampTracker,
        WebAuthenticator webAuthenticator,
        DefaultDataSeedService defaultDataSeedService,
        SyncOutboxService syncOutboxService)
    {
        _activeUserProvider = activeUserProvider;
        _pendingSyncTracker = pendingSyncTracker;
        _syncTimestampTracker = syncTimestampTracker;
        _webAuthenticator = webAuthenticator;
        _defaultDataSeedService = defaultDataSeedService;
        _syncOutboxService = syncOutboxService;

        _pendingSyncTracker.PendingCountChanged += (_, _) => OnPropertyChanged(nameof(SyncStatusMessage));
        _syncTimestampTracker.LastSyncedChanged += (_, _) =>
            MainThread.BeginInvokeOnMainThread(() => OnPropertyChanged(nameof(LastSyncedDisplay)));
    }
    public bool IsDebugToolsVisible
#if DEBUG
        => true;
#else
        => false;
#endif

    public string SyncStatusMessage =>
        _pendingSyncTracker.PendingCount == 0
            ? "Everything is synced."
            : $"{_pendingSyncTracker.PendingCount} change(s) waiting to sync.";

    public string LastSyncedDisplay
    {
        get
        {
            var last = _syncTimestampTracker.LastSyncedUtc;
            return last == null
                ? "Last synced: never"
                : $"Last synced: {last.Value.ToLocalTime():g}";
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        var (email, displayName) = await _activeUserProvider.GetActiveUserDisplayInfoAsync();
        Email = email ?? string.Empty;
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? Email : displayName;
        OnPropertyChanged(nameof(SyncStatusMessage));
        OnPropertyChanged(nameof(LastSyncedDisplay));
    }

    [RelayCommand]
    private async Task GoToSyncSettingsAsync()
        => await Shell.Current.GoToAsync("SyncSettings");

    [RelayCommand]
    private async Task GoToSyncTestAsync()
    {
        await Shell.Current.GoToAsync("SyncTest");
    }

    [RelayCommand]
    private async Task GoToManageCategoriesAsync()
        => await Shell.Current.GoToAsync(
            "ManageEntities?entityType=Category");

    [RelayCommand]
    private async Task GoToManageRecipeTypesAsync()
        => await Shell.Current.GoToAsync(
            "ManageEntities?entityType=RecipeType");
    [RelayCommand]
    private async Task RestoreDefaultDataAsync()
    {
        bool confirm = await Shell.Current.DisplayAlert(
            "Restore Default Data",
            "This adds back the starter categories, recipe types, and " +
            "example ingredients/recipes for anything you've deleted. " +
            "It won't duplicate or touch anything you still have.",
            "Restore", "Cancel");

        if (!confirm) return;

        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        if (userId == null)
        {
            await Shell.Current.DisplayAlert("Restore Default Data", "Not signed in.", "OK");
            return;
        }

        // Deletes still pending are pushed first, so a default deleted since the last sync is gone
        // locally before seeding adds it back under the same name.
        await _syncOutboxService.RunSyncAsync();
        int created = await _defaultDataSeedService.SeedDefaultsAsync(userId.Value);
        await _syncOutboxService.RunSyncAsync();

        await Shell.Current.DisplayAlert(
            "Restore Default Data",
            created == 0
                ? "Everything was already there - nothing to restore."
                : $"Added back {created} item(s).",
            "OK");
    }
    [RelayCommand]
    private async Task LogOutAsync()
    {
        bool confirm = await Shell.Current.DisplayAlert(
            "Log Out",
            "You'll need to sign in again to see your kitchen. Your data stays saved on this device and reappears when you sign back in.",
            "Log Out", "Cancel");

        if (!confirm) return;

        await _webAuthenticator.SignOutAsync();

        // Swap back to the sign-in page as the whole app's root page
        var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
        if (window != null)
        {
            window.Page = Microsoft.Maui.IPlatformApplication.Current.Services.GetRequiredService<SignInPage>();
        }
    }
}
