/*
 * The form that adds or edits one inventory item. The page calls LoadAsync to fill the category
 * list and, when editing, the stored item's fields. SaveAsync checks the input and then updates
 * the stored item and goes back, or adds a new item and clears the form for the next one.
 * Categories can be created from the page through CreateCategoryAsync, which selects the new
 * category. Every operation first needs an active user and does nothing without one.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LarderApp.Core.Models;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Services.Interfaces;

namespace LarderApp.MAUI.UI.ViewModel;

/// <summary>
/// Add and edit form for one inventory item. The "id" query makes it an edit; without one (the
/// IngredientAdd route) it adds.
/// </summary>
[QueryProperty(nameof(IngredientId), "id")]
public partial class IngredientEditViewModel : ObservableObject
{
    private readonly IInventoryItemService _inventoryItemService;
    private readonly ICategoryService _categoryService;
    private readonly IActiveUserProvider _activeUserProvider;

    public IngredientEditViewModel(
        IInventoryItemService inventoryItemService,
        ICategoryService categoryService,
        IActiveUserProvider activeUserProvider)
    {
        _inventoryItemService = inventoryItemService;
        _categoryService = categoryService;
        _activeUserProvider = activeUserProvider;
    }

    /// <summary>
    /// Shell sets this from the query. Null or text that is not a GUID leaves EditingId null, which
    /// is add mode.
    /// </summary>
    public string? IngredientId { get; set; }

    private Guid? EditingId => Guid.TryParse(IngredientId, out var id) ? id : null;

    public ObservableCollection<Category> Categories { get; } = new();

    /// <summary>
    /// Every unit in declaration order, so EA, the form's default, comes first.
    /// </summary>
    public IReadOnlyList<UoM> UnitOfMeasureOptions { get; } = Enum.GetValues<UoM>();

    [ObservableProperty] private string title = "Add Ingredient";
    [ObservableProperty] private string saveButtonText = "Add";
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private Category? selectedCategory;
    [ObservableProperty] private string quantityText = string.Empty;
    [ObservableProperty] private UoM selectedUnitOfMeasure = UoM.EA;
    [ObservableProperty] private bool isStaple;
    [ObservableProperty] private string? notes;
    [ObservableProperty] private string validationMessage = string.Empty;

    /// <summary>
    /// Reloads the categories, keeping the selected one, and for an edit the stored item's fields.
    /// </summary>
    public async Task LoadAsync()
    {
        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        if (userId is null) return;

        // Passing the current selection keeps it when the page reloads; when editing, it is
        // replaced below by the item's category.
        await LoadCategoriesAsync(userId.Value, SelectedCategory?.Id);

        if (EditingId is not { } id) return;

        Title = "Edit Ingredient";
        SaveButtonText = "Save";
        var item = await _inventoryItemService.GetByIdAsync(id, userId.Value);
        if (item is null)
        {
            ValidationMessage = "This ingredient no longer exists.";
            return;
        }

        Name = item.Name;
        // Null when the item's category is not among those just loaded, so saving then asks for a
        // category.
        SelectedCategory = Categories.FirstOrDefault(c => c.Id == item.CategoryId);
        // The store gives 1 back as 1.0; the format drops trailing zeros without an exponent.
        QuantityText = item.Quantity.ToString("0.############################");
        SelectedUnitOfMeasure = item.UnitOfMeasure;
        IsStaple = item.IsStaple;
        Notes = item.Notes;
    }

    /// <summary>
    /// Adds a category from the page's prompt and selects it; a taken name is refused.
    /// </summary>
    public async Task CreateCategoryAsync(string name)
    {
        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        if (userId is null) return;

        // The trimmed name is what gets checked for duplicates and stored.
        name = name.Trim();
        if (await _categoryService.ExistsByNameAsync(name, userId.Value))
        {
            ValidationMessage = $"A category named '{name}' already exists.";
            return;
        }

        // Only these fields are set here; the sync fields are left to the service.
        var category = new Category { Id = Guid.NewGuid(), UserId = userId.Value, Name = name };
        await _categoryService.AddAsync(category);
        // The list is rebuilt from storage, and the new category is selected by id because the
        // rebuilt list holds new instances.
        await LoadCategoriesAsync(userId.Value, category.Id);
        ValidationMessage = string.Empty;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        if (userId is null) return;

        // The checks run in order and stop at the first failure, so only one message is shown at a
        // time.
        var name = Name.Trim();
        if (name.Length == 0)
        {
            ValidationMessage = "Please enter a name.";
            return;
        }
        // EditingId excludes the item being edited, so keeping its own name passes; when adding,
        // it is null and every name counts.
        if (await _inventoryItemService.ExistsByNameAsync(name, userId.Value, EditingId))
        {
            ValidationMessage = $"An ingredient named '{name}' already exists.";
            return;
        }
        if (SelectedCategory is null)
        {
            ValidationMessage = "Please choose a category.";
            return;
        }
        // Parsing uses the current culture. "2.5" gives 2.5, while "" and "-1" are refused. 0 is
        // accepted, although Evaluate reports it as Missing.
        if (!decimal.TryParse(QuantityText, out var quantity) || quantity < 0)
        {
            ValidationMessage = "Quantity must be a number of 0 or more.";
            return;
        }

        if (EditingId is { } id)
        {
            // The stored row is read again so that fields the form does not show, such as
            // DateAdded and the sync fields, keep their values.
            var item = await _inventoryItemService.GetByIdAsync(id, userId.Value);
            if (item is null)
            {
                ValidationMessage = "This ingredient no longer exists.";
                return;
            }

            item.Name = name;
            item.CategoryId = SelectedCategory.Id;
            // Cleared so the stale navigation does not contradict the new CategoryId on save.
            item.Category = null;
            item.Quantity = quantity;
            item.UnitOfMeasure = SelectedUnitOfMeasure;
            item.IsStaple = IsStaple;
            item.Notes = Notes;
            await _inventoryItemService.UpdateAsync(item);
            // An edit returns to the previous page; an add stays here for the next entry.
            await Shell.Current.GoToAsync("..");
            return;
        }

        await _inventoryItemService.AddAsync(new InventoryItem
        {
            Id = Guid.NewGuid(),
            UserId = userId.Value,
            CategoryId = SelectedCategory.Id,
            Name = name,
            Quantity = quantity,
            UnitOfMeasure = SelectedUnitOfMeasure,
            IsStaple = IsStaple,
            Notes = Notes,
            DateAdded = DateTime.UtcNow,
        });
        // Clear empties ValidationMessage, so the confirmation has to be set after it.
        Clear();
        ValidationMessage = $"'{name}' was added.";
    }

    [RelayCommand]
    private void Clear()
    {
        Name = string.Empty;
        SelectedCategory = null;
        QuantityText = string.Empty;
        SelectedUnitOfMeasure = UoM.EA;
        IsStaple = false;
        Notes = null;
        ValidationMessage = string.Empty;
    }

    /// <summary>
    /// Sorted by name ignoring case. The selection is found again by id, and null or an unknown id
    /// leaves nothing selected.
    /// </summary>
    private async Task LoadCategoriesAsync(Guid userId, Guid? selectId)
    {
        var categories = (await _categoryService.GetAllForUserAsync(userId))
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase);

        Categories.Clear();
        foreach (var category in categories)
            Categories.Add(category);
        SelectedCategory = Categories.FirstOrDefault(c => c.Id == selectId);
    }
}
