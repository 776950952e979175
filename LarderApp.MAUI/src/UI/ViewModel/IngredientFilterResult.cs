namespace LarderApp.MAUI.UI.ViewModel;

/// <summary>
/// What the ingredient filter popup closes with on Apply. A null CategoryId (and CategoryName)
/// means all categories.
/// </summary>
public record IngredientFilterResult(
    string? SearchText,
    Guid? CategoryId,
    string? CategoryName,
    StapleFilterOption StapleFilter,
    ReportSortOrder SortOrder,
    bool GroupByCategory);
