namespace LarderApp.MAUI.UI.ViewModel;

/// <summary>
/// One group of the ingredient list: a category's rows, or all rows under no header when the
/// list is not grouped.
/// </summary>
public class IngredientListItemGroup : List<IngredientListItemViewModel>
{
    public IngredientListItemGroup(string name, IEnumerable<IngredientListItemViewModel> items, bool showHeader)
        : base(items)
    {
        Name = name;
        ShowHeader = showHeader;
    }

    public string Name { get; }

    public bool ShowHeader { get; }
}
