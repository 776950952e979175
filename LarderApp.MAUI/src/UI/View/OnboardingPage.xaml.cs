/*
 * Builds the page from its XAML layout and binds it to the view model passed in.
 */
using CommunityToolkit.Maui.Views;
using LarderApp.MAUI.UI.ViewModel;
namespace LarderApp.MAUI.UI.View;

public partial class OnboardingPage : ContentPage
{
    public OnboardingPage(OnboardingViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
