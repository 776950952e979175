using LarderApp.MAUI.UI.ViewModel;
using Microsoft.Maui.Controls;

namespace LarderApp.MAUI.UI.View;

public partial class IngredientListPage : ContentPage
{
    private readonly IngredientListViewModel _viewModel;

    public IngredientListPage(IngredientListViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
    }

    /// <summary>
    /// Reloads on every appearance, so changes made on the edit page show on return.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _viewModel.LoadItemsCommand.ExecuteAsync(null);
    }
}
