using LarderApp.Core.Models;

namespace LarderApp.MAUI.UI.ViewModel;

/// <summary>
/// One category's inventory items in the ingredient picker.
/// </summary>
public class IngredientItemGroup : List<InventoryItem>
{
    public IngredientItemGroup(string categoryName, IEnumerable<InventoryItem> items)
        : base(items)
    {
        CategoryName = categoryName;
    }

    public string CategoryName { get; }
}
