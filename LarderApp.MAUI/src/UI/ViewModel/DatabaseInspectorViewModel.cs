/*
 * Loads per-entity sync snapshots from the local database admin service into a bindable collection
 * and builds a one-line summary of them. The refresh command sets IsRefreshing, fetches the
 * snapshots, replaces the whole collection with them, and then counts distinct entity types and
 * user ids. The finally block clears the flag even when the fetch throws, and in that case the
 * previous rows and summary stay in place.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LarderApp.MAUI.Services;

namespace LarderApp.MAUI.UI.ViewModel;

public partial class DatabaseInspectorViewModel : ObservableObject
{
    private readonly LocalDatabaseAdminService _localDatabaseAdminService;

    public ObservableCollection<EntitySyncSnapshot> Snapshots { get; } = [];

    [ObservableProperty]
    public partial string Summary { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsRefreshing { get; set; }

    public DatabaseInspectorViewModel(LocalDatabaseAdminService localDatabaseAdminService)
    {
        _localDatabaseAdminService = localDatabaseAdminService;
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsRefreshing = true;
        try
        {
            var snapshots = await _localDatabaseAdminService.GetSyncSnapshotsAsync();

            Snapshots.Clear();
            foreach (var snapshot in snapshots)
            {
                Snapshots.Add(snapshot);
            }

            // Example: three rows covering two entity types for one user give "3 row(s) across 2
            // entity type(s) and 1 cached account(s)."
            Summary = $"{Snapshots.Count} row(s) across {Snapshots.Select(s => s.EntityType).Distinct().Count()} entity type(s) " +
                      $"and {Snapshots.Select(s => s.UserId).Distinct().Count()} cached account(s).";
        }
        finally
        {
            IsRefreshing = false;
        }
    }
}
