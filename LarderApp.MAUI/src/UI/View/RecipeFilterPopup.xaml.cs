using LarderApp.MAUI.UI.ViewModel;

using Popup = CommunityToolkit.Maui.Views.Popup;

namespace LarderApp.MAUI.UI.View;

public partial class RecipeFilterPopup : Popup
{
    public RecipeFilterPopup(RecipeFilterPopupViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        // Load the recipe types when the popup opens.
        viewModel.LoadTypesCommand.ExecuteAsync(null);
    }
}
