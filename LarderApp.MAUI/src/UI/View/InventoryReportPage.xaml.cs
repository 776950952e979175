using LarderApp.MAUI.UI.ViewModel;
using Microsoft.Maui.Controls;

namespace LarderApp.MAUI.UI.View;

public partial class InventoryReportPage : ContentPage
{
    private readonly InventoryReportViewModel _viewModel;

    public InventoryReportPage(InventoryReportViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
    }

    /// <summary>
    /// Loads after Shell has applied the categoryId and categoryName query.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _viewModel.LoadCommand.ExecuteAsync(null);
    }
}
