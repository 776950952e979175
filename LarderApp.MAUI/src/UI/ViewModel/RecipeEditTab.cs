namespace LarderApp.MAUI.UI.ViewModel;

/// <summary>
/// The three state-driven tabs of <c>RecipeEditPage</c>.
/// </summary>
public enum RecipeEditTab
{
    /// <summary>
    /// Order follows the tabs on the page.
    /// </summary>
    Recipe,
    Ingredients,
    Steps
}
