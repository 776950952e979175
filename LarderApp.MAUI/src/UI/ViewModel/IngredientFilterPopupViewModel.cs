using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Services.Interfaces;

namespace LarderApp.MAUI.UI.ViewModel;

/// <summary>
/// A row of the popup's category picker; a null Id is "All Categories".
/// </summary>
public record CategoryFilterOption(Guid? Id, string Name);

/// <summary>
/// Filter popup shared by the ingredient list and the inventory report. Apply closes it with an
/// IngredientFilterResult; a dismiss closes it with none.
/// </summary>
public partial class IngredientFilterPopupViewModel : ObservableObject
{
    private static readonly CategoryFilterOption AllCategories = new(null, "All Categories");

    private readonly ICategoryService _categoryService;
    private readonly IActiveUserProvider _activeUserProvider;
    private readonly IPopupService _popupService;

    // Kept so the picker can select the applied category whichever of SetInitialFilter and the
    // category load finishes last.
    private Guid? _initialCategoryId;

    public ObservableCollection<CategoryFilterOption> CategoryFilterOptions { get; } = new() { AllCategories };

    /// <summary>Radio group names, unique to this popup.</summary>
    public string StapleGroupName => "IngredientFilterStaples";
    public string SortGroupName => "IngredientFilterSort";

    [ObservableProperty] private string? searchText;
    [ObservableProperty] private CategoryFilterOption? selectedCategoryFilter = AllCategories;
    [ObservableProperty] private StapleFilterOption stapleFilter;
    [ObservableProperty] private ReportSortOrder sortOrder;
    [ObservableProperty] private bool groupByCategory = true;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsListContext))]
    private bool showReportOptions;

    /// <summary>The list's own option (grouping) shows only when the popup does not serve the report.</summary>
    public bool IsListContext => !ShowReportOptions;

    public IngredientFilterPopupViewModel(
        ICategoryService categoryService,
        IActiveUserProvider activeUserProvider,
        IPopupService popupService)
    {
        _categoryService = categoryService;
        _activeUserProvider = activeUserProvider;
        _popupService = popupService;
    }

    public void SetInitialFilter(
        string? searchText,
        Guid? categoryId,
        bool isReport,
        StapleFilterOption stapleFilter,
        ReportSortOrder sortOrder,
        bool groupByCategory)
    {
        SearchText = searchText;
        _initialCategoryId = categoryId;
        SelectedCategoryFilter = CategoryFilterOptions.FirstOrDefault(o => o.Id == categoryId) ?? AllCategories;
        ShowReportOptions = isReport;
        StapleFilter = stapleFilter;
        SortOrder = sortOrder;
        GroupByCategory = groupByCategory;
    }

    [RelayCommand]
    private async Task LoadCategoriesAsync()
    {
        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        if (userId is null) return;

        var categories = (await _categoryService.GetAllForUserAsync(userId.Value))
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase);

        CategoryFilterOptions.Clear();
        CategoryFilterOptions.Add(AllCategories);
        foreach (var category in categories)
            CategoryFilterOptions.Add(new CategoryFilterOption(category.Id, category.Name));

        // A category that no longer exists falls back to all categories.
        SelectedCategoryFilter = CategoryFilterOptions.FirstOrDefault(o => o.Id == _initialCategoryId) ?? AllCategories;
    }

    [RelayCommand]
    private Task ApplyAsync()
    {
        var category = SelectedCategoryFilter ?? AllCategories;
        return _popupService.ClosePopupAsync(new IngredientFilterResult(
            string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim(),
            category.Id,
            category.Id is null ? null : category.Name,
            StapleFilter,
            SortOrder,
            GroupByCategory));
    }

    [RelayCommand]
    private void Clear()
    {
        SearchText = null;
        _initialCategoryId = null;
        SelectedCategoryFilter = AllCategories;
        StapleFilter = StapleFilterOption.All;
        SortOrder = ReportSortOrder.CategoryThenName;
        GroupByCategory = true;
    }
}
