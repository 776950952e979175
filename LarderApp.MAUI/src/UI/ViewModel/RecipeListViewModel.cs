using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Services.Interfaces;
using LarderApp.MAUI.Sync.Interface;

namespace LarderApp.MAUI.UI.ViewModel;

public partial class RecipeListViewModel : ObservableObject
{
    private readonly IRecipeService _recipeService;
    private readonly IInventoryItemService _inventoryItemService;
    private readonly IRecipeAvailabilityService _recipeAvailabilityService;
    /// <summary>Supplies the active user id (null when nobody is signed in).</summary>
    private readonly IActiveUserProvider _activeUserProvider;
    /// <summary>Signals pending local changes so we can refresh when the queue size changes.</summary>
    private readonly IPendingSyncTracker _pendingSyncTracker;
    /// <summary>Opens the recipe-filter popup.</summary>
    private readonly IPopupService _popupService;

    [ObservableProperty]
    private bool isRefreshing;

    [ObservableProperty]
    private bool isEmpty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    /// <summary>Free-text recipe search applied from the filter popup.</summary>
    [ObservableProperty]
    private string? appliedSearchText;

    /// <summary>Recipe-type filter applied from the filter popup. Null = all types.</summary>
    [ObservableProperty]
    private Guid? appliedTypeId;
    /// <summary>
    /// Set together with AppliedTypeId from the popup result.
    /// </summary>
    [ObservableProperty]
    private string? appliedTypeName;

    /// <summary>How the list is ordered; applied from the filter popup.</summary>
    [ObservableProperty]
    private RecipeSortOrder appliedSortOrder = RecipeSortOrder.LastModifiedDescending;

    /// <summary>Human-readable summary of the active filter for the control bar label.</summary>
    [ObservableProperty]
    private string filterSummary = "All Types";

    /// <summary>
    /// Recipes matching the active search and type filter, ordered as specified.
    /// </summary>
    public ObservableCollection<RecipeListItemViewModel> Items { get; } = new();

    public RecipeListViewModel(
        IRecipeService recipeService,
        IInventoryItemService inventoryItemService,
        IRecipeAvailabilityService recipeAvailabilityService,
        IActiveUserProvider activeUserProvider,
        IPendingSyncTracker pendingSyncTracker,
        IPopupService popupService)
    {
        _recipeService = recipeService;
        _inventoryItemService = inventoryItemService;
        _recipeAvailabilityService = recipeAvailabilityService;
        _activeUserProvider = activeUserProvider;
        _pendingSyncTracker = pendingSyncTracker;
        _popupService = popupService;

        // A background sync pass (auto on foreground) changes pending-count and server data +
        // conflict resolutions silently. Reload so the list reflects freshly-pulled server
        // state and the merged winners without requiring the user to hit Refresh themselves.
        _pendingSyncTracker.PendingCountChanged += async (_, _) =>
            await MainThread.InvokeOnMainThreadAsync(LoadItemsAsync);
    }



    /// <summary>
    /// Rebuilds the whole list from the services on every call. It is invoked by the sync handler,
    /// Refresh, Delete and the filter popup.
    /// </summary>
    [RelayCommand]
    public async Task LoadItemsAsync()
    {

        // With nobody signed in, the list is cleared so no cards from an earlier user remain.
        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        if (userId is null)
        {
            Items.Clear();
            IsEmpty = true;
            StatusMessage = "Not signed in - use Sign In on the Sync Test page first.";
            return;
        }

        // push the search + type filter down to the service level.
       
        var search = string.IsNullOrWhiteSpace(AppliedSearchText) ? null : AppliedSearchText;
        // Whitespace-only search text is sent as null and so filters nothing. A null AppliedTypeId
        // means all types.
        var recipes = await _recipeService.SearchAsync(userId.Value, search, AppliedTypeId);

        // Project each recipe into a card, evaluating ingredient availability against
        // the owner's current inventory.

        var inventory = (await _inventoryItemService.GetAllForUserAsync(userId.Value)).ToList();
        // Inventory is loaded once per reload and shared by every Evaluate call. Unknown sort
        // values fall back to last-modified order, and equal match percentages are ordered by
        // name, ignoring case.
        var projected = recipes
            .Select(r => RecipeListItemViewModel.FromAvailability(r, _recipeAvailabilityService.Evaluate(r, inventory)))
            .ToList();

        // Apply the user's chosen sort. Each branch returns a fresh List<> so the UI
        // sees the new order without needing to track reassignment separately.
        projected = AppliedSortOrder switch
        {
            RecipeSortOrder.NameAscending =>
                projected.OrderBy(r => r.Name).ToList(),
            RecipeSortOrder.MatchPercentageDescending =>
                projected.OrderByDescending(r => r.MatchPercentage)
                         .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                         .ToList(),
            RecipeSortOrder.LastModifiedDescending =>
                projected.OrderByDescending(r => r.LastModified).ToList(),
            _ => projected.OrderByDescending(r => r.LastModified).ToList(),
        };


        // Items is refilled in place rather than replaced because the property is get-only and the
        // view binds to this one instance.
        Items.Clear();
        foreach (var vm in projected)
        {
            Items.Add(vm);
        }

        // IsEmpty is derived only after the refill, so it matches what the view shows.
        IsEmpty = Items.Count == 0;
        StatusMessage = IsEmpty ? "No recipes found." : string.Empty;
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsRefreshing = true;
        try
        {
            await LoadItemsAsync();
        }
        finally
        {
            // Reset in finally so the refresh indicator stops even when loading throws.
            IsRefreshing = false;
        }
    }

    [RelayCommand]
    private async Task AddRecipeAsync()
    {
        // The leading // makes this an absolute Shell route. Detail and edit push relative routes
        // that carry the recipe id as a query parameter.
        await Shell.Current.GoToAsync("//RecipeAdd");
    }

    [RelayCommand]
    private async Task ViewRecipeAsync(RecipeListItemViewModel item)
    {
        await Shell.Current.GoToAsync($"RecipeDetail?id={item.Id}");
    }

    [RelayCommand]
    private async Task EditRecipeAsync(RecipeListItemViewModel item)
    {
        await Shell.Current.GoToAsync($"RecipeEdit?id={item.Id}");
    }

    [RelayCommand]
    private async Task DeleteRecipeAsync(RecipeListItemViewModel item)
    {
        // Declining the prompt returns before any lookup or delete.
        var confirmed = await Shell.Current.DisplayAlert(
            "Delete Recipe",
            $"Delete '{item.Name}'?",
            "Delete",
            "Cancel");
        if (!confirmed)
        {
            return;
        }

        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        if (userId is null)
        {
            return;
        }

        // The lookup is scoped to the signed-in user. A recipe that is already gone is skipped,
        // but the list still reloads.
        var recipe = await _recipeService.GetByIdAsync(item.Id, userId.Value);
        if (recipe is not null)
        {
            await _recipeService.DeleteAsync(recipe);
        }

        await LoadItemsAsync();
    }

    /// <summary>
    /// Opens the filter popup and applies whatever the user picks - search text, type
    /// and sort order. Cancel (dismiss) leaves the current filter untouched.
    /// </summary>
    [RelayCommand]
    private async Task OpenFilterAsync()
    {
        var result = await _popupService.ShowPopupAsync<RecipeFilterPopupViewModel>(vm =>
        {
            // The popup is seeded with the current filter so it opens showing what is applied.
            vm.SetInitialFilter(AppliedSearchText, AppliedTypeId, AppliedSortOrder);
        }) as RecipeFilterResult;

        // Cancel/dismiss leaves the current filter untouched.
        if (result is null)
        {
            return;
        }

        // All filter fields are set before the reload because LoadItemsAsync reads them.
        AppliedSearchText = result.SearchText;
        AppliedTypeId = result.TypeId;
        AppliedTypeName = result.TypeName;
        AppliedSortOrder = result.SortOrder;
        FilterSummary = BuildFilterSummary(result.TypeName, result.SearchText, result.SortOrder);
        await LoadItemsAsync();
    }

    /// <summary>Summarises the active filter for the control-bar label.</summary>
    private static string BuildFilterSummary(string? typeName, string? searchText, RecipeSortOrder sortOrder)
    {
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(typeName))
        {
            parts.Add(typeName);
        }

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            parts.Add($"\"{searchText}\"");
        }


        var sortLabel = sortOrder switch
        {
            RecipeSortOrder.NameAscending => "Sorted by Name (A-Z)",
            RecipeSortOrder.MatchPercentageDescending => "Sorted by Match %",
            RecipeSortOrder.LastModifiedDescending => "Sorted by Last Modified",
            _ => string.Empty,
        };
        if (!string.IsNullOrWhiteSpace(sortLabel))
        {
            parts.Add(sortLabel);
        }

        // Every known sort order adds a label, so "All Types" appears only for an unrecognised
        // sort value. For example, type Dairy, search soup and name sort give: Dairy, "soup",
        // Sorted by Name (A-Z).
        return parts.Count == 0 ? "All Types" : string.Join(", ", parts);
    }
}
