/*
 * Backs an ingredient list page. It loads the active user's inventory items through the service,
 * filters them by staple status, then sorts and groups them into Items for binding. It also
 * exposes commands for refresh, add, edit, delete, report navigation and the filter popup. Filter
 * state lives in the Applied* properties, which only the filter command overwrites, and it does so
 * before reloading. Every load reads them. Loads also run when the pending sync tracker reports a
 * changed count.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LarderApp.Core.Models;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Services.Interfaces;
using LarderApp.MAUI.Sync.Interface;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace LarderApp.MAUI.UI.ViewModel;

public partial class IngredientListViewModel : ObservableObject
{
    private readonly IInventoryItemService _inventoryItemService;
    private readonly IActiveUserProvider _activeUserProvider;
    private readonly IPendingSyncTracker _pendingSyncTracker;
    private readonly IPopupService _popupService;

    /// <summary>
    /// Items grouped by category when AppliedGroupByCategory is on,
    /// or a single unnamed group holding all items otherwise.
    /// </summary>
    public ObservableCollection<IngredientListItemGroup> Items { get; } = new();

    /// <summary>
    /// Each field backs a generated public property (IsRefreshing, AppliedSearchText and so on)
    /// that raises change notifications. Code sets the properties, not the fields.
    /// </summary>
    [ObservableProperty] private bool isRefreshing;
    [ObservableProperty] private bool isEmpty;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private string? appliedSearchText;
    [ObservableProperty] private Guid? appliedCategoryId;
    [ObservableProperty] private string? appliedCategoryName;
    [ObservableProperty] private StapleFilterOption appliedStapleFilter;
    /// <summary>
    /// Starts as true, so the first load shows category headers.
    /// </summary>
    [ObservableProperty] private bool appliedGroupByCategory = true;
    /// <summary>
    /// Starts as the text BuildFilterSummary gives for no category, no search and no staple filter.
    /// Only OpenFilterAsync rebuilds it.
    /// </summary>
    [ObservableProperty] private string filterSummary = "All Categories";

    public IngredientListViewModel(
        IInventoryItemService inventoryItemService,
        IActiveUserProvider activeUserProvider,
        IPendingSyncTracker pendingSyncTracker,
        IPopupService popupService)
    {
        _inventoryItemService = inventoryItemService;
        _activeUserProvider = activeUserProvider;
        _pendingSyncTracker = pendingSyncTracker;
        _popupService = popupService;

        // Refresh the ingredient list whenever the pending sync count changes.
        _pendingSyncTracker.PendingCountChanged += async (_, _) =>
        {
            // Items is bound to the view, so the reload is marshalled onto the main thread
            // whichever thread raises the event.
            await MainThread.InvokeOnMainThreadAsync(LoadItemsAsync);
        };
    }

    [RelayCommand]
    private async Task LoadItemsAsync()
    {
        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        // With no active user, the list is cleared and a message is shown instead of querying the
        // service.
        if (userId is null)
        {
            Items.Clear();
            IsEmpty = true;
            StatusMessage = "Not signed in - use Sign In on the Sync Test page first.";
            return;
        }

        // The service applies search text and category. A blank or whitespace search is sent as
        // null. The staple filter is applied in memory afterwards. Rows sort case-insensitively by
        // category, with null treated as "Uncategorized", then by name. For example, categories
        // "dairy", null and "Baking" order as Baking, dairy, Uncategorized.
        var rows = (await _inventoryItemService.SearchAsync(
                userId.Value,
                string.IsNullOrWhiteSpace(AppliedSearchText) ? null : AppliedSearchText,
                AppliedCategoryId))
            .Select(item => new IngredientListItemViewModel(item, _inventoryItemService))
            .Where(row => AppliedStapleFilter switch
            {
                StapleFilterOption.StaplesOnly    => row.IsStaple,
                StapleFilterOption.NonStaplesOnly => !row.IsStaple,
                _ => true
            })
            .OrderBy(row => row.CategoryName ?? "Uncategorized", StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        Items.Clear();
        if (AppliedGroupByCategory)
        {
            // GroupBy keeps first-seen order, so groups follow the sort above and names stay
            // sorted within each group. The key matches the sort key, so each category yields
            // exactly one group.
            foreach (var group in rows.GroupBy(row => row.CategoryName ?? "Uncategorized"))
                Items.Add(new IngredientListItemGroup(group.Key, group, true));
        }
        else if (rows.Count > 0)
        {
            // With no rows, no empty unnamed group is added and Items stays empty.
            Items.Add(new IngredientListItemGroup(string.Empty, rows, false));
        }

        // IsEmpty comes from the filtered row count, which also covers grouped mode.
        IsEmpty = rows.Count == 0;
        StatusMessage = string.Empty;
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsRefreshing = true;

        // The finally block clears the refresh indicator even when loading throws.
        try
        {
            await LoadItemsAsync();
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    [RelayCommand]
    private Task AddIngredientAsync()
        => Shell.Current.GoToAsync("//IngredientAdd");

    [RelayCommand]
    private Task EditIngredientAsync(IngredientListItemViewModel item)
        => Shell.Current.GoToAsync($"IngredientEdit?id={item.Id}");

    [RelayCommand]
    private async Task DeleteIngredientAsync(IngredientListItemViewModel item)
    {
        var confirm = await Shell.Current.DisplayAlert(
            "Delete Ingredient", $"Delete '{item.Name}'?", "Delete", "Cancel");
        if (!confirm) return;

        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        if (userId is null) return;

        var recipeCount = await _inventoryItemService.CountReferencingRecipeIngredientsAsync(item.Id, userId.Value);
        // A second confirmation appears only when a recipe references the item. A count of zero
        // skips it.
        if (recipeCount > 0)
        {
            var confirmInUse = await Shell.Current.DisplayAlert(
                "Used in Recipes",
                $"This incredient is used in {recipeCount} recipe(s). Deleting it may cause conflicts.",
                "Delete Anyway", "Cancel");
            if (!confirmInUse) return;
        }

        // The stored entity is fetched by id and user before deleting. If it is no longer found,
        // nothing is deleted, but the list still reloads.
        var inventoryItem = await _inventoryItemService.GetByIdAsync(item.Id, userId.Value);
        if (inventoryItem is not null)
            await _inventoryItemService.DeleteAsync(inventoryItem);

        await LoadItemsAsync();
    }

    [RelayCommand]
    private async Task ViewReportAsync()
    {
        // With no category applied, the report opens without query parameters.
        if (AppliedCategoryId is null)
        {
            await Shell.Current.GoToAsync("InventoryReport");
            return;
        }

        // The name is escaped so characters such as "&" cannot split the query. For example,
        // "Herbs & Spices" is sent as "Herbs%20%26%20Spices".
        await Shell.Current.GoToAsync(
            $"InventoryReport?categoryId={AppliedCategoryId}&categoryName={Uri.EscapeDataString(AppliedCategoryName ?? string.Empty)}");
    }

    [RelayCommand]
    private async Task OpenFilterAsync()
    {
        // The popup is seeded with the current filters. Any result that is not an
        // IngredientFilterResult returns early and leaves the filters unchanged.
        if (await _popupService.ShowPopupAsync<IngredientFilterPopupViewModel>(
                vm => vm.SetInitialFilter(AppliedSearchText, AppliedCategoryId, false, AppliedStapleFilter, ReportSortOrder.CategoryThenName, AppliedGroupByCategory),
                CancellationToken.None) is not IngredientFilterResult result) return;

        AppliedSearchText     = result.SearchText;
        AppliedCategoryId     = result.CategoryId;
        AppliedCategoryName   = result.CategoryName;
        AppliedStapleFilter   = result.StapleFilter;
        AppliedGroupByCategory = result.GroupByCategory;
        // The summary is rebuilt from the popup result before reloading, so it matches the filters
        // the reload uses.
        FilterSummary         = BuildFilterSummary(result.CategoryName, result.SearchText, result.StapleFilter);
        await LoadItemsAsync();
    }

    /// <summary>
    /// For example, category "Dairy", search "milk" and StaplesOnly give: Category: Dairy, Search:
    /// "milk", Staples Only. No category and a blank search give "All Categories" plus any staple
    /// suffix.
    /// </summary>
    private static string BuildFilterSummary(string? categoryName, string? searchText, StapleFilterOption stapleFilter)
    {
        var hasSearch = !string.IsNullOrWhiteSpace(searchText);
        var parts = categoryName is not null
            ? (!hasSearch ? $"Category: {categoryName}" : $"Category: {categoryName}, Search: \"{searchText}\"")
            : (!hasSearch ? "All Categories" : $"Search: \"{searchText}\"");

        return stapleFilter switch
        {
            StapleFilterOption.StaplesOnly    => $"{parts}, Staples Only",
            StapleFilterOption.NonStaplesOnly => $"{parts}, Non-Staples",
            _ => parts
        };
    }
}
