using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LarderApp.Core.Models;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Services.Interfaces;

namespace LarderApp.MAUI.UI.ViewModel;

/// <summary>
/// Adds a recipe (no "id" query, the RecipeAdd route) or edits one (RecipeEdit?id=...).
/// </summary>
[QueryProperty(nameof(RecipeId), "id")]
public partial class RecipeEditViewModel : ObservableObject
{
    private readonly IRecipeService _recipeService;
    private readonly IRecipeTypeService _recipeTypeService;
    private readonly IInventoryItemService _inventoryItemService;
    private readonly IActiveUserProvider _activeUserProvider;
    private readonly IPopupService _popupService;

    // The recipe being edited, as loaded; null for an add. Its child rows are reused on save so
    // they keep their ids and sync status.
    private Recipe? _recipe;

    // Set once the form is filled, so returning from the picker popup does not reload it.
    private bool _isLoaded;

    public RecipeEditViewModel(
        IRecipeService recipeService,
        IRecipeTypeService recipeTypeService,
        IInventoryItemService inventoryItemService,
        IActiveUserProvider activeUserProvider,
        IPopupService popupService)
    {
        _recipeService = recipeService;
        _recipeTypeService = recipeTypeService;
        _inventoryItemService = inventoryItemService;
        _activeUserProvider = activeUserProvider;
        _popupService = popupService;
    }

    public string? RecipeId { get; set; }

    public ObservableCollection<RecipeType> RecipeTypes { get; } = [];

    public ObservableCollection<RecipeIngredientRowViewModel> Ingredients { get; } = [];

    public ObservableCollection<RecipeStepRowViewModel> Steps { get; } = [];

    public static IReadOnlyList<UoM> UnitOfMeasureOptions { get; } = Enum.GetValues<UoM>();

    [ObservableProperty]
    private string title = "Add Recipe";

    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private RecipeType? selectedType;

    [ObservableProperty]
    private int servings = 1;

    [ObservableProperty]
    private string? notes;

    [ObservableProperty]
    private string validationMessage = string.Empty;

    [ObservableProperty]
    private RecipeEditTab activeTab = RecipeEditTab.Recipe;

    public bool IsRecipeTabActive => ActiveTab == RecipeEditTab.Recipe;

    public bool IsIngredientsTabActive => ActiveTab == RecipeEditTab.Ingredients;

    public bool IsStepsTabActive => ActiveTab == RecipeEditTab.Steps;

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

    public async Task LoadAsync()
    {
        if (_isLoaded) return;

        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        if (userId is null)
        {
            ValidationMessage = "Not signed in.";
            return;
        }

        RecipeTypes.Clear();
        foreach (var type in (await _recipeTypeService.GetAllForUserAsync(userId.Value))
                     .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
            RecipeTypes.Add(type);

        _recipe = Guid.TryParse(RecipeId, out var id) ? await _recipeService.GetByIdAsync(id, userId.Value) : null;
        if (RecipeId is not null && _recipe is null)
        {
            ValidationMessage = "Recipe not found.";
            return;
        }

        Title = _recipe is null ? "Add Recipe" : "Edit Recipe";
        Name = _recipe?.Name ?? string.Empty;
        SelectedType = RecipeTypes.FirstOrDefault(t => t.Id == _recipe?.TypeId);
        Servings = _recipe?.Servings ?? 1;
        Notes = _recipe?.Notes;
        ActiveTab = RecipeEditTab.Recipe;
        ValidationMessage = string.Empty;

        // Item names come from the inventory; an ingredient whose item is gone keeps a placeholder.
        var itemNames = (await _inventoryItemService.GetAllForUserAsync(userId.Value)).ToDictionary(i => i.Id, i => i.Name);
        Ingredients.Clear();
        // Rows removed earlier and not yet synced away stay hidden; SaveAsync keeps them in the recipe.
        foreach (var ingredient in (_recipe?.Ingredients ?? []).Where(i => i.SyncStatus != SyncStatus.PendingDelete))
            Ingredients.Add(new RecipeIngredientRowViewModel
            {
                Id = ingredient.Id,
                InventoryItemId = ingredient.InventoryItemId,
                ItemName = itemNames.GetValueOrDefault(ingredient.InventoryItemId, "(ingredient no longer in inventory)"),
                Quantity = ingredient.Quantity,
                UnitOfMeasure = ingredient.UnitOfMeasure,
                IsMainIngredient = ingredient.IsMainIngredient,
            });

        Steps.Clear();
        foreach (var step in (_recipe?.Steps ?? []).Where(s => s.SyncStatus != SyncStatus.PendingDelete).OrderBy(s => s.StepNumber))
            Steps.Add(new RecipeStepRowViewModel { Id = step.Id, StepNumber = step.StepNumber, Text = step.Text });
        RenumberSteps();

        _isLoaded = true;
    }

    [RelayCommand]
    private async Task AddIngredientAsync()
    {
        var item = await _popupService.ShowPopupAsync<IngredientPickerPopupViewModel>(
            vm => vm.LoadCommand.Execute(null)) as InventoryItem;

        // A cancelled picker adds nothing. The new row starts with the item's own unit.
        if (item is null) return;

        Ingredients.Add(new RecipeIngredientRowViewModel
        {
            InventoryItemId = item.Id,
            ItemName = item.Name,
            Quantity = 1,
            UnitOfMeasure = item.UnitOfMeasure,
        });
    }

    [RelayCommand]
    private void RemoveIngredient(RecipeIngredientRowViewModel row) => Ingredients.Remove(row);

    [RelayCommand]
    private void AddStep()
    {
        Steps.Add(new RecipeStepRowViewModel());
        RenumberSteps();
    }

    [RelayCommand]
    private void RemoveStep(RecipeStepRowViewModel row)
    {
        Steps.Remove(row);
        RenumberSteps();
    }

    private void RenumberSteps()
    {
        for (var i = 0; i < Steps.Count; i++)
            Steps[i].StepNumber = i + 1;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        if (userId is null)
        {
            ValidationMessage = "Not signed in.";
            return;
        }

        var name = Name.Trim();
        if (name.Length == 0)
        {
            ValidationMessage = "Recipe name is required.";
            return;
        }

        if (await _recipeService.ExistsByNameAsync(name, userId.Value, _recipe?.Id))
        {
            ValidationMessage = $"A recipe named '{name}' already exists.";
            return;
        }

        if (SelectedType is null)
        {
            ValidationMessage = "Select a recipe type.";
            return;
        }

        var recipe = _recipe ?? new Recipe { Id = Guid.NewGuid(), UserId = userId.Value };
        recipe.Name = name;
        recipe.TypeId = SelectedType.Id;
        recipe.Servings = Servings;
        recipe.Notes = Notes;

        // Loaded rows are reused (same id and sync status) so the repository's diff updates them;
        // new rows get their ids from the repository. Hidden rows already removed are kept, so their
        // removal still reaches the server (removing them again would delete them outright).
        var loadedIngredients = recipe.Ingredients.ToDictionary(i => i.Id);
        recipe.Ingredients = Ingredients.Select(row =>
        {
            var ingredient = loadedIngredients.GetValueOrDefault(row.Id) ?? new RecipeIngredient();
            ingredient.InventoryItemId = row.InventoryItemId;
            ingredient.Quantity = row.Quantity;
            ingredient.UnitOfMeasure = row.UnitOfMeasure;
            ingredient.IsMainIngredient = row.IsMainIngredient;
            return ingredient;
        }).Concat(loadedIngredients.Values.Where(i => i.SyncStatus == SyncStatus.PendingDelete)).ToList();

        // Blank steps are dropped and the rest numbered in order.
        var loadedSteps = recipe.Steps.ToDictionary(s => s.Id);
        recipe.Steps = Steps.Where(row => !string.IsNullOrWhiteSpace(row.Text)).Select((row, index) =>
        {
            var step = loadedSteps.GetValueOrDefault(row.Id) ?? new RecipeStep();
            step.StepNumber = index + 1;
            step.Text = row.Text.Trim();
            return step;
        }).Concat(loadedSteps.Values.Where(s => s.SyncStatus == SyncStatus.PendingDelete)).ToList();

        if (_recipe is null)
            await _recipeService.AddAsync(recipe);
        else
            await _recipeService.UpdateAsync(recipe);

        // The add page is a shell item kept between visits: it is cleared on its next appearance.
        _isLoaded = false;
        ValidationMessage = string.Empty;
        await Shell.Current.GoToAsync(_recipe is null ? "//Recipes" : "..");
    }
}
