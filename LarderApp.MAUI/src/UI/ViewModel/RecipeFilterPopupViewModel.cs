using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Services.Interfaces;

namespace LarderApp.MAUI.UI.ViewModel;

/// <summary>
/// A row of the popup's type picker; a null Id is "All Types".
/// </summary>
public record RecipeTypeFilterOption(Guid? Id, string Name);

/// <summary>
/// Filter popup of the recipe list. Apply closes it with a RecipeFilterResult; a dismiss closes it
/// with none.
/// </summary>
public partial class RecipeFilterPopupViewModel : ObservableObject
{
    private static readonly RecipeTypeFilterOption AllTypes = new(null, "All Types");

    private readonly IRecipeTypeService _recipeTypeService;
    private readonly IActiveUserProvider _activeUserProvider;
    private readonly IPopupService _popupService;

    // Kept so the picker can select the applied type whichever of SetInitialFilter and the type
    // load finishes last.
    private Guid? _initialTypeId;

    public ObservableCollection<RecipeTypeFilterOption> TypeFilterOptions { get; } = new() { AllTypes };

    /// <summary>Radio group name, unique to this popup.</summary>
    public string SortGroupName => "RecipeFilterSort";

    [ObservableProperty] private string? searchText;
    [ObservableProperty] private RecipeTypeFilterOption? selectedTypeFilter = AllTypes;
    [ObservableProperty] private RecipeSortOrder sortOrder = RecipeSortOrder.LastModifiedDescending;

    public RecipeFilterPopupViewModel(
        IRecipeTypeService recipeTypeService,
        IActiveUserProvider activeUserProvider,
        IPopupService popupService)
    {
        _recipeTypeService = recipeTypeService;
        _activeUserProvider = activeUserProvider;
        _popupService = popupService;
    }

    public void SetInitialFilter(string? searchText, Guid? typeId, RecipeSortOrder sortOrder)
    {
        SearchText = searchText;
        _initialTypeId = typeId;
        SelectedTypeFilter = TypeFilterOptions.FirstOrDefault(o => o.Id == typeId) ?? AllTypes;
        SortOrder = sortOrder;
    }

    [RelayCommand]
    private async Task LoadTypesAsync()
    {
        var userId = await _activeUserProvider.GetActiveUserIdAsync();
        if (userId is null) return;

        var types = (await _recipeTypeService.GetAllForUserAsync(userId.Value))
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase);

        TypeFilterOptions.Clear();
        TypeFilterOptions.Add(AllTypes);
        foreach (var type in types)
            TypeFilterOptions.Add(new RecipeTypeFilterOption(type.Id, type.Name));

        // A type that no longer exists falls back to all types.
        SelectedTypeFilter = TypeFilterOptions.FirstOrDefault(o => o.Id == _initialTypeId) ?? AllTypes;
    }

    [RelayCommand]
    private Task ApplyAsync()
    {
        var type = SelectedTypeFilter ?? AllTypes;
        return _popupService.ClosePopupAsync(new RecipeFilterResult(
            string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim(),
            type.Id,
            type.Id is null ? null : type.Name,
            SortOrder));
    }

    [RelayCommand]
    private void Clear()
    {
        SearchText = null;
        _initialTypeId = null;
        SelectedTypeFilter = AllTypes;
        SortOrder = RecipeSortOrder.LastModifiedDescending;
    }
}
