/*
 * Builds the page's XAML controls, then binds them to the supplied view model.
 */
namespace LarderApp.MAUI.UI.View;

public partial class SyncTestPage : ContentPage
{
    public SyncTestPage(ViewModel.SyncTestViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
