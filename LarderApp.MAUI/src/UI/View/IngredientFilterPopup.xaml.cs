/*
 * Popup bound to an injected view model, which it asks to start loading categories while it is
 * being constructed.
 */
using CommunityToolkit.Maui.Views;
using LarderApp.MAUI.UI.ViewModel;
using Microsoft.Extensions.DependencyInjection;

using Popup = CommunityToolkit.Maui.Views.Popup;

namespace LarderApp.MAUI.UI.View;

public partial class IngredientFilterPopup : Popup
{
    public IngredientFilterPopup(IngredientFilterPopupViewModel viewModel)
    {
        InitializeComponent();
        // Assigned after InitializeComponent, so bindings declared in XAML resolve against this
        // view model.
        BindingContext = viewModel;
        // Load categories when the popup opens
        viewModel.LoadCategoriesCommand.ExecuteAsync(null);
    }
}
