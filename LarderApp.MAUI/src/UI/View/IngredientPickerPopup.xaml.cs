/*
 * Shows the ingredient picker as a Community Toolkit popup, binding its XAML to the injected view
 * model.
 */
using CommunityToolkit.Maui.Views;
using LarderApp.MAUI.UI.ViewModel;

namespace LarderApp.MAUI.UI.View;

public partial class IngredientPickerPopup : Popup
{
    public IngredientPickerPopup(IngredientPickerPopupViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
