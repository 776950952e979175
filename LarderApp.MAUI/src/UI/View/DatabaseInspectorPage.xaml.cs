/*
 * Shows the database inspector and refreshes it each time the page appears.
 */
using LarderApp.MAUI.UI.ViewModel;
using Microsoft.Maui.Controls;

namespace LarderApp.MAUI.UI.View;

public partial class DatabaseInspectorPage : ContentPage
{
    private readonly DatabaseInspectorViewModel _viewModel;

    public DatabaseInspectorPage(DatabaseInspectorViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, including a return from another page, so the view is never
        // stale.
        await _viewModel.RefreshCommand.ExecuteAsync(null);
    }
}
