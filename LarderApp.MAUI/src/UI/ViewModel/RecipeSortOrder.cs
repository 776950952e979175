/*
 * Orders for recipe lists: by name, by match percentage, or by recency.
 */
namespace LarderApp.MAUI.UI.ViewModel;

public enum RecipeSortOrder
{
    NameAscending,
    MatchPercentageDescending,
    LastModifiedDescending
}
