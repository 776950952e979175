/*
 * Loads one recipe for the signed-in user and shows it on a detail page with three tabs: summary
 * fields, ingredient rows with on-hand status, and ordered steps. Shell passes the recipe id in
 * through RecipeId. LoadAsync then checks the active user and parses the id. It fetches the
 * recipe, its type and the user's inventory, and asks the availability service to evaluate the
 * recipe against that inventory. Only then does it fill the bound properties and collections. The
 * tab commands only set ActiveTab, and its change handler refreshes the three derived tab flags.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LarderApp.Core.Interfaces;
using LarderApp.Core.Models;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Services.Interfaces;

namespace LarderApp.MAUI.UI.ViewModel;

[QueryProperty(nameof(RecipeId), "id")]
public partial class RecipeDetailViewModel : ObservableObject
{
    private readonly IRecipeService _recipeService;

    private readonly IRecipeTypeService _recipeTypeService;

    private readonly IInventoryItemService _inventoryItemService;

    private readonly IRecipeAvailabilityService _availabilityService;

    private readonly IActiveUserProvider _activeUserProvider;

    public RecipeDetailViewModel(
        IRecipeService recipeService,
        IRecipeTypeService recipeTypeService,
        IInventoryItemService inventoryItemService,
        IRecipeAvailabilityService availabilityService,
        IActiveUserProvider activeUserProvider)
    {
        _recipeService = recipeService;
        _recipeTypeService = recipeTypeService;
        _inventoryItemService = inventoryItemService;
        _availabilityService = availabilityService;
        _activeUserProvider = activeUserProvider;
        // Both collections are created once here and are only cleared and refilled by LoadAsync,
        // so bindings keep pointing at the same instances across reloads.
        IngredientRows = [];
        Steps = [];
    }

    /// <summary>
    /// Shell sets this from the "id" query parameter as a raw string, so a missing or malformed id
    /// shows up only in LoadAsync as "Recipe not found."
    /// </summary>
    public string? RecipeId { get; set; }

    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private string typeName = string.Empty;

    [ObservableProperty]
    private string? notes;

    [ObservableProperty]
    private int servings;

    [ObservableProperty]
    private RecipeEditTab activeTab = RecipeEditTab.Recipe;

    public bool IsRecipeTabActive => ActiveTab == RecipeEditTab.Recipe;

    public bool IsIngredientsTabActive => ActiveTab == RecipeEditTab.Ingredients;

    public bool IsStepsTabActive => ActiveTab == RecipeEditTab.Steps;

    [ObservableProperty]
    private string matchSummary = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    public ObservableCollection<RecipeIngredientDetailRow> IngredientRows { get; }

    public ObservableCollection<RecipeStep> Steps { get; }

    /// <summary>
    /// The three tab flags are computed properties, so without these notifications the view would
    /// not refresh them when the tab changes.
    /// </summary>
    partial void OnActiveTabChanged(RecipeEditTab value)
    {
        OnPropertyChanged(nameof(IsRecipeTabActive));
        OnPropertyChanged(nameof(IsIngredientsTabActive));
        OnPropertyChanged(nameof(IsStepsTabActive));
    }

    [RelayCommand]
    private void ShowRecipeTab() => ActiveTab = RecipeEditTab.Recipe;

    [RelayCommand]
    private void ShowIngredientsTab() => ActiveTab = RecipeEditTab.Ingredients;

    [RelayCommand]
    private void ShowStepsTab() => ActiveTab = RecipeEditTab.Steps;

    [RelayCommand]
    private async Task LoadAsync()
    {
        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        if (userId is null)
        {
            StatusMessage = "Not signed in - use Sign In on the Sync Test page first.";
            return;
        }

        if (!Guid.TryParse(RecipeId, out var id))
        {
            StatusMessage = "Recipe not found.";
            return;
        }

        var recipe = await _recipeService.GetByIdAsync(id, userId.Value);
        if (recipe is null)
        {
            StatusMessage = "Recipe not found.";
            return;
        }

        var type = await _recipeTypeService.GetByIdAsync(recipe.TypeId, userId.Value);
        var inventory = (await _inventoryItemService.GetAllForUserAsync(userId.Value)).ToList();
        var availability = _availabilityService.Evaluate(recipe, inventory);

        Name = recipe.Name;
        // If the type lookup returns null, the recipe is shown as "Uncategorized".
        TypeName = type?.Name ?? "Uncategorized";
        Notes = recipe.Notes;
        Servings = recipe.Servings;
        // P0 multiplies by 100 and rounds to whole percent. For example, 3 available of 4
        // comparable with MatchPercentage 0.75 gives "3/4 on hand (75%)" in an English culture.
        MatchSummary = $"{availability.AvailableCount}/{availability.ComparableCount} on hand ({availability.MatchPercentage:P0})";

        IngredientRows.Clear();
        foreach (var entry in availability.Ingredients)
        {
            IngredientRows.Add(new RecipeIngredientDetailRow(
                IngredientName: entry.InventoryItem?.Name ?? "(ingredient no longer in inventory)",
                AmountDisplay: $"{entry.Ingredient.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture)} {entry.Ingredient.UnitOfMeasure}",
                IsAvailable: entry.Status == IngredientAvailabilityStatus.Available,
                Status: entry.Status,
                IsUnitMismatch: entry.IsUnitMismatch));
        }

        Steps.Clear();
        // Steps are shown by StepNumber, not in their stored order; removed ones wait hidden for the sync.
        foreach (var step in recipe.Steps.Where(s => s.SyncStatus != SyncStatus.PendingDelete).OrderBy(s => s.StepNumber))
            Steps.Add(step);

        // The message is cleared only after a complete load. The early returns above set a message
        // but leave the previously loaded fields in place.
        StatusMessage = string.Empty;
    }

    [RelayCommand]
    private async Task EditRecipeAsync() =>
        await Shell.Current.GoToAsync($"RecipeEdit?id={RecipeId}");
}
