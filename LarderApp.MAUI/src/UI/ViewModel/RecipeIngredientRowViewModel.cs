using CommunityToolkit.Mvvm.ComponentModel;
using LarderApp.Core.Models;

namespace LarderApp.MAUI.UI.ViewModel;

/// <summary>
/// One ingredient row in the recipe editor: the picked inventory item and the amount the recipe
/// needs.
/// </summary>
public partial class RecipeIngredientRowViewModel : ObservableObject
{
    /// <summary>Persisted ingredient id; an empty Guid until the row has been saved.</summary>
    public Guid Id { get; set; } = Guid.Empty;

    public Guid InventoryItemId { get; set; }

    public string ItemName { get; set; } = string.Empty;

    [ObservableProperty]
    private decimal quantity;

    [ObservableProperty]
    private UoM unitOfMeasure;

    [ObservableProperty]
    private bool isMainIngredient;
}
