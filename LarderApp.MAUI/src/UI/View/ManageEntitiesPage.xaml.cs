using LarderApp.MAUI.UI.ViewModel;
using Microsoft.Maui.Controls;

namespace LarderApp.MAUI.UI.View;

public partial class ManageEntitiesPage : ContentPage
{
    private readonly ManageEntitiesViewModel _viewModel;

    public ManageEntitiesPage(ManageEntitiesViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
    }

    /// <summary>
    /// The entityType query is applied before the page appears, so the rows load for the right kind.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _viewModel.LoadCommand.ExecuteAsync(null);
    }
}
