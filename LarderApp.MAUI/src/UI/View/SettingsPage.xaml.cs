/*
 * Shows the settings and reloads them each time the page appears.
 */
using LarderApp.MAUI.UI.ViewModel;
using Microsoft.Maui.Controls;

namespace LarderApp.MAUI.UI.View;

public partial class SettingsPage : ContentPage
{
    private readonly SettingsViewModel _viewModel;

    public SettingsPage(SettingsViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Reloads on every appearance, so changes made elsewhere show up when the user returns.
        await _viewModel.LoadCommand.ExecuteAsync(null);
    }
}
