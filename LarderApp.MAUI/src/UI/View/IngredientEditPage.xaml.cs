/*
 * Binds the page to its injected view model, reloads data each time the page appears, and asks the
 * user for a category name to pass to the view model.
 */
using LarderApp.MAUI.UI.ViewModel;
using LarderApp.Core.Models;
using Microsoft.Maui.Controls;

namespace LarderApp.MAUI.UI.View
{
    public partial class IngredientEditPage : ContentPage
    {
        private readonly IngredientEditViewModel _viewModel;

        public IngredientEditPage(IngredientEditViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = _viewModel = viewModel;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // This runs on every appearance, so data reloads whenever the user returns to the
            // page.
            await _viewModel.LoadAsync();
        }

        private async void OnAddCategoryClicked(object sender, EventArgs e)
        {
            string? newCategoryName = await DisplayPromptAsync("New Category", "Enter the name of the new category:");

            // Skips creation when the prompt is cancelled (null) or the name is blank.
            if (!string.IsNullOrWhiteSpace(newCategoryName))
            {
                await _viewModel.CreateCategoryAsync(newCategoryName);
            }
        }
    }
}
