/*
 * The inventory report page. LoadAsync takes a search from the service for the active user, using
 * the optional text and category, filters by staple flag in memory, sorts, and fills Items. It
 * also builds the one-line summary of the active filters. OpenFilterAsync opens the filter popup
 * with the current state, copies the chosen filter back into the properties and loads again. The
 * category travels as text so that it can come from the navigation query.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LarderApp.Core.Models;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Services.Interfaces;

namespace LarderApp.MAUI.UI.ViewModel;

/// <summary>
/// The inventory report: the items of the category the list passes (or all), sorted by
/// ReportSortOrder. Its filter popup also offers the sort options.
/// </summary>
[QueryProperty(nameof(CategoryId), "categoryId")]
[QueryProperty(nameof(CategoryName), "categoryName")]
public partial class InventoryReportViewModel : ObservableObject
{
    private readonly IInventoryItemService _inventoryItemService;
    private readonly IActiveUserProvider _activeUserProvider;
    private readonly IPopupService _popupService;

    public InventoryReportViewModel(
        IInventoryItemService inventoryItemService,
        IActiveUserProvider activeUserProvider,
        IPopupService popupService)
    {
        _inventoryItemService = inventoryItemService;
        _activeUserProvider = activeUserProvider;
        _popupService = popupService;
    }

    public ObservableCollection<InventoryItem> Items { get; } = new();

    /// <summary>The category as text, as the query passes it; empty or missing means all.</summary>
    [ObservableProperty] private string? categoryId;
    /// <summary>
    /// Used only in the summary; it is not checked against CategoryId.
    /// </summary>
    [ObservableProperty] private string? categoryName;
    [ObservableProperty] private string? searchText;
    [ObservableProperty] private StapleFilterOption stapleFilter;
    [ObservableProperty] private ReportSortOrder sortOrder;
    [ObservableProperty] private bool isEmpty;
    [ObservableProperty] private string filterSummary = string.Empty;

    /// <summary>
    /// Parsed on each access; text that is not a GUID counts as all categories, the same as empty.
    /// </summary>
    private Guid? AppliedCategoryId => Guid.TryParse(CategoryId, out var id) ? id : null;

    [RelayCommand]
    public async Task LoadAsync()
    {
        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        if (userId is null) return;

        // Blank or whitespace search text is passed as null.
        var rows = (await _inventoryItemService.SearchAsync(
                userId.Value,
                string.IsNullOrWhiteSpace(SearchText) ? null : SearchText,
                AppliedCategoryId))
            .Where(item => StapleFilter switch
            {
                StapleFilterOption.StaplesOnly    => item.IsStaple,
                StapleFilterOption.NonStaplesOnly => !item.IsStaple,
                _ => true
            });

        // Recently Added puts the newest LastModifiedUtc first, so an edit moves an item up. Any
        // other order groups by category name, with a missing category as "Uncategorized", then by
        // item name, ignoring case.
        rows = SortOrder == ReportSortOrder.RecentlyAdded
            ? rows.OrderByDescending(item => item.LastModifiedUtc)
            : rows.OrderBy(item => item.Category?.Name ?? "Uncategorized", StringComparer.OrdinalIgnoreCase)
                  .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase);

        Items.Clear();
        foreach (var item in rows)
            Items.Add(item);

        IsEmpty = Items.Count == 0;
        // Null parts are dropped. For all categories, search "egg", staples only and the default
        // sort, it reads: All Categories, Search: "egg", Staples Only, Category, Name.
        FilterSummary = string.Join(", ", new[]
        {
            AppliedCategoryId is null ? "All Categories" : $"Category: {CategoryName}",
            string.IsNullOrWhiteSpace(SearchText) ? null : $"Search: \"{SearchText}\"",
            StapleFilter switch
            {
                StapleFilterOption.StaplesOnly    => "Staples Only",
                StapleFilterOption.NonStaplesOnly => "Non-Staples",
                _ => null
            },
            SortOrder == ReportSortOrder.RecentlyAdded ? "Recently Added" : "Category, Name"
        }.Where(part => part is not null));
    }

    [RelayCommand]
    private async Task OpenFilterAsync()
    {
        // A dismissed popup returns no result and leaves the report as it is.
        if (await _popupService.ShowPopupAsync<IngredientFilterPopupViewModel>(
                vm => vm.SetInitialFilter(SearchText, AppliedCategoryId, true, StapleFilter, SortOrder, true))
            is not IngredientFilterResult result) return;

        SearchText = result.SearchText;
        // Stored back as text so that it round-trips through AppliedCategoryId; a null category
        // means all categories.
        CategoryId = result.CategoryId?.ToString();
        CategoryName = result.CategoryName;
        StapleFilter = result.StapleFilter;
        SortOrder = result.SortOrder;
        await LoadAsync();
    }
}
