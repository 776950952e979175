/*
 * Sign-in page whose XAML binds to an injected view model.
 */
namespace LarderApp.MAUI.UI.View;

using LarderApp.MAUI.UI.ViewModel;
public partial class SignInPage : ContentPage
{
    public SignInPage(SignInViewModel viewModel)
    {
        InitializeComponent();

        // Bindings declared in the loaded XAML resolve against this view model.
        BindingContext = viewModel;
    }
}
