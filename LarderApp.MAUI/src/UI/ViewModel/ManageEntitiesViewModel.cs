/*
 * One management page serves both categories and recipe types. The entityType query picks the
 * adapter, and every command goes through it. Rows are always reloaded from the adapter after a
 * change instead of being edited in place. Names are trimmed and then checked for being empty or
 * already taken before an add or rename. A delete first moves any users of the row to another row,
 * so nothing refers to a deleted row.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Services;
using LarderApp.MAUI.Services.Interfaces;

namespace LarderApp.MAUI.UI.ViewModel;

/// <summary>
/// One page for categories and recipe types: the entityType query ("Category" or "RecipeType")
/// picks the adapter.
/// </summary>
[QueryProperty(nameof(EntityType), "entityType")]
public partial class ManageEntitiesViewModel : ObservableObject
{
    private readonly CategoryManagementAdapter _categoryAdapter;
    private readonly RecipeTypeManagementAdapter _recipeTypeAdapter;
    private readonly IActiveUserProvider _activeUserProvider;
    private IManagedEntityAdapter _adapter;

    public ManageEntitiesViewModel(
        CategoryManagementAdapter categoryAdapter,
        RecipeTypeManagementAdapter recipeTypeAdapter,
        IActiveUserProvider activeUserProvider)
    {
        _categoryAdapter = categoryAdapter;
        _recipeTypeAdapter = recipeTypeAdapter;
        _activeUserProvider = activeUserProvider;
        // Categories until Shell sets EntityType from the query.
        _adapter = categoryAdapter;
        Title = _adapter.EntityLabelPlural;
    }

    public ObservableCollection<ManagedEntityRow> Rows { get; } = [];

    [ObservableProperty]
    private string title = string.Empty;

    /// <summary>
    /// Write-only, for the query. Any value other than "RecipeType", including a wrong spelling,
    /// picks categories.
    /// </summary>
    public string EntityType
    {
        set
        {
            _adapter = value == "RecipeType" ? _recipeTypeAdapter : _categoryAdapter;
            Title = _adapter.EntityLabelPlural;
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        // The list is cleared before the user check, so with no active user the page shows
        // nothing.
        Rows.Clear();
        if (userId is null) return;
        foreach (var row in await _adapter.GetAllAsync(userId.Value))
            Rows.Add(row);
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        var name = await Shell.Current.DisplayPromptAsync($"Add {_adapter.EntityLabel}", "Name:");
        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        // A cancelled prompt returns null and stops here.
        if (name is null || userId is null || !await IsNameAcceptedAsync(name.Trim(), userId.Value, null)) return;

        await _adapter.AddAsync(name.Trim(), userId.Value);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task RenameAsync(ManagedEntityRow row)
    {
        var name = await Shell.Current.DisplayPromptAsync($"Rename {_adapter.EntityLabel}", "New name:", initialValue: row.Name);
        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        // The row's own id is excluded, so keeping the current name passes the duplicate check.
        if (name is null || userId is null || !await IsNameAcceptedAsync(name.Trim(), userId.Value, row.Id)) return;

        await _adapter.RenameAsync(row.Id, name.Trim(), userId.Value);
        await LoadAsync();
    }

    /// <summary>
    /// An unused row is deleted after a confirmation; a used one first has its users moved to
    /// another row picked from an action sheet.
    /// </summary>
    [RelayCommand]
    private async Task DeleteAsync(ManagedEntityRow row)
    {
        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        if (userId is null) return;

        var usageNames = await _adapter.GetUsageNamesAsync(row.Id, userId.Value);
        if (usageNames.Count == 0)
        {
            if (!await Shell.Current.DisplayAlert($"Delete {_adapter.EntityLabel}", $"Delete '{row.Name}'?", "Delete", "Cancel"))
                return;
        }
        else
        {
            // Targets come from the rows on screen, minus the row being deleted.
            var targets = Rows.Where(r => r.Id != row.Id).ToList();
            var usedBy = $"'{row.Name}' is used by {usageNames.Count} {_adapter.UsageLabelPlural}: {string.Join(", ", usageNames)}.";
            if (targets.Count == 0)
            {
                await Shell.Current.DisplayAlert($"Delete {_adapter.EntityLabel}", $"{usedBy} Add another {_adapter.EntityLabel} to move them to first.", "OK");
                return;
            }

            var choice = await Shell.Current.DisplayActionSheet($"{usedBy} Move them to:", "Cancel", null, targets.Select(r => r.Name).ToArray());
            // The choice is matched by name. Cancel or dismissing the sheet matches no row, and
            // the delete stops before anything changes.
            var target = targets.FirstOrDefault(r => r.Name == choice);
            if (target is null) return;

            // The users are moved before the delete, so nothing is left referring to the removed
            // row.
            await _adapter.ReassignAsync(row.Id, target.Id, userId.Value);
        }

        // Reached both after confirming an unused row and after moving a used row's users.
        await _adapter.DeleteAsync(row.Id, userId.Value);
        await LoadAsync();
    }

    private async Task<bool> IsNameAcceptedAsync(string name, Guid userId, Guid? excludeId)
    {
        // An empty name is reported first. The duplicate check runs only for a non-empty name. The
        // method returns true only when there is no problem.
        string? problem = name.Length == 0
            ? "The name can't be empty."
            : await _adapter.ExistsByNameAsync(name, userId, excludeId)
                ? $"A {_adapter.EntityLabel} named '{name}' already exists."
                : null;
        if (problem is not null)
            await Shell.Current.DisplayAlert(_adapter.EntityLabel, problem, "OK");
        return problem is null;
    }
}
