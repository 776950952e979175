using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LarderApp.Core.Models;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Services.Interfaces;

namespace LarderApp.MAUI.UI.ViewModel;

/// <summary>
/// Picks one inventory item for a recipe. Select closes the popup with the item; Cancel with null.
/// </summary>
public partial class IngredientPickerPopupViewModel : ObservableObject
{
    private readonly IInventoryItemService _inventoryItemService;
    private readonly IActiveUserProvider _activeUserProvider;
    private readonly IPopupService _popupService;

    // The whole inventory, kept so the search can regroup it without reloading.
    private List<InventoryItem> _items = [];

    public ObservableCollection<IngredientItemGroup> Groups { get; } = [];

    [ObservableProperty] private string? searchText;

    public IngredientPickerPopupViewModel(
        IInventoryItemService inventoryItemService,
        IActiveUserProvider activeUserProvider,
        IPopupService popupService)
    {
        _inventoryItemService = inventoryItemService;
        _activeUserProvider = activeUserProvider;
        _popupService = popupService;
    }

    partial void OnSearchTextChanged(string? value) => BuildGroups();

    [RelayCommand]
    private async Task LoadAsync()
    {
        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        if (userId is null) return;

        _items = (await _inventoryItemService.GetAllForUserAsync(userId.Value)).ToList();
        BuildGroups();
    }

    /// <summary>
    /// Groups the items by category name, keeping those whose item or category name contains the
    /// search text (ignoring case).
    /// </summary>
    private void BuildGroups()
    {
        var search = SearchText?.Trim();
        var groups = _items
            .Select(i => (Item: i, Category: i.Category?.Name ?? "Uncategorized"))
            .Where(x => string.IsNullOrEmpty(search)
                        || x.Item.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                        || x.Category.Contains(search, StringComparison.OrdinalIgnoreCase))
            .GroupBy(x => x.Category, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

        Groups.Clear();
        foreach (var group in groups)
            Groups.Add(new IngredientItemGroup(
                group.Key,
                group.Select(x => x.Item).OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)));
    }

    [RelayCommand]
    private Task SelectAsync(InventoryItem item) => _popupService.ClosePopupAsync(item);

    [RelayCommand]
    private Task CancelAsync() => _popupService.ClosePopupAsync(null);
}
