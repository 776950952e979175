/*
 * Loads the page's XAML layout, then binds it to the view model passed in.
 */
using LarderApp.MAUI.UI.ViewModel;
using Microsoft.Maui.Controls;

namespace LarderApp.MAUI.UI.View;

public partial class SyncSettingsPage : ContentPage
{
    public SyncSettingsPage(SyncSettingsViewModel viewModel)
    {
        InitializeComponent();
        // XAML bindings on this page resolve against this view model.
        BindingContext = viewModel;
    }
}
