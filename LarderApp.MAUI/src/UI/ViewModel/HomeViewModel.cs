/*
 * Builds the home screen's recipe list for the active user, ranked by how well the current
 * inventory covers each recipe. LoadAsync fetches recipes and inventory and evaluates each recipe
 * against the inventory through the availability service. It sorts the results best match first,
 * replaces Items, and sets IsEmpty and a status message. It runs again on the main thread whenever
 * the pending sync tracker reports a count change, and the refresh command wraps it with the
 * IsRefreshing flag. The remaining commands navigate through Shell routes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Services.Interfaces;
using LarderApp.MAUI.Sync.Interface;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace LarderApp.MAUI.UI.ViewModel;

public partial class HomeViewModel : ObservableObject
{
    private readonly IRecipeService _recipeService;
    private readonly IInventoryItemService _inventoryItemService;
    private readonly IRecipeAvailabilityService _recipeAvailabilityService;
    private readonly IActiveUserProvider _activeUserProvider;
    private readonly IPendingSyncTracker _pendingSyncTracker;

    public ObservableCollection<RecipeListItemViewModel> Items { get; } = [];

    [ObservableProperty]
    public partial bool IsRefreshing { get; set; }

    [ObservableProperty]
    public partial bool IsEmpty { get; set; }

    [ObservableProperty]
    public partial string StatusMessage { get; set; } = string.Empty;

    public HomeViewModel(
        IRecipeService recipeService,
        IInventoryItemService inventoryItemService,
        IRecipeAvailabilityService recipeAvailabilityService,
        IActiveUserProvider activeUserProvider,
        IPendingSyncTracker pendingSyncTracker)
    {
        _recipeService = recipeService;
        _inventoryItemService = inventoryItemService;
        _recipeAvailabilityService = recipeAvailabilityService;
        _activeUserProvider = activeUserProvider;
        _pendingSyncTracker = pendingSyncTracker;

        // Each time the pending count changes, the list reloads on the main thread, where the
        // bound Items collection and properties are changed.
        _pendingSyncTracker.PendingCountChanged += async (_, _) =>
        {
            await MainThread.InvokeOnMainThreadAsync(LoadAsync);
        };
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        // Without an active user, the list is emptied so that no earlier results stay on screen.
        if (!userId.HasValue)
        {
            Items.Clear();
            IsEmpty = true;
            StatusMessage = "Not signed in.";
            return;
        }

        var recipes = await _recipeService.GetAllForUserAsync(userId.Value);
        // The inventory is materialised once because Evaluate receives it again for every recipe.
        var inventory = (await _inventoryItemService.GetAllForUserAsync(userId.Value)).ToList();

        // Ties in match percentage are broken by name, ignoring case; for example, "banana bread"
        // and "Apple pie" both at 80 end up with Apple pie first.
        var sorted = recipes
            .Select(r => RecipeListItemViewModel.FromAvailability(r, _recipeAvailabilityService.Evaluate(r, inventory)))
            .OrderByDescending(r => r.MatchPercentage)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Items is cleared only after both fetches and the sort finish, so the old list stays
        // visible while data loads.
        Items.Clear();
        foreach (var recipe in sorted)
        {
            Items.Add(recipe);
        }

        IsEmpty = Items.Count == 0;
        StatusMessage = IsEmpty ? "No recipes yet. Add one to see what you can make." : string.Empty;
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsRefreshing = true;
        try
        {
            // Refresh reuses LoadAsync, and the finally block clears IsRefreshing even if loading
            // throws.
            await LoadAsync();
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    [RelayCommand]
    private async Task ViewRecipeAsync(RecipeListItemViewModel item)
    {
        // The recipe id is passed as a query parameter on the relative RecipeDetail route.
        await Shell.Current.GoToAsync($"RecipeDetail?id={item.Id}");
    }

    [RelayCommand]
    private async Task QuickAddIngredientAsync()
    {
        // The leading // makes this an absolute route, which replaces the navigation stack instead
        // of pushing onto it.
        await Shell.Current.GoToAsync("//IngredientAdd");
    }
}
