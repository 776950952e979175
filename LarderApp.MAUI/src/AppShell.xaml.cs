/*
 * Builds the main shell. It registers named routes for pages reached by navigation and binds the
 * flyout header and title view to view models taken from the service container.
 */
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.UI.View;
using LarderApp.MAUI.UI.ViewModel;

namespace LarderApp.MAUI
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
            // Each string is a route name that Shell navigation can target, mapped to the page
            // type created for it.
            Routing.RegisterRoute("SyncSettings", typeof(SyncSettingsPage));
            Routing.RegisterRoute("IngredientEdit", typeof(IngredientEditPage));
            Routing.RegisterRoute("InventoryReport", typeof(InventoryReportPage));
            Routing.RegisterRoute("RecipeEdit", typeof(RecipeEditPage));
            Routing.RegisterRoute("RecipeDetail", typeof(RecipeDetailPage));
            Routing.RegisterRoute("ManageEntities", typeof(ManageEntitiesPage));
            Routing.RegisterRoute("SyncTest", typeof(SyncTestPage));
            Routing.RegisterRoute("DatabaseInspector", typeof(DatabaseInspectorPage));

            var services = IPlatformApplication.Current!.Services;

            // The header view model is built here from the container's active-user provider. It
            // loads without being awaited, so header data may fill in after the shell appears.
            var flyoutHeaderViewModel = new FlyoutHeaderViewModel(services.GetRequiredService<IActiveUserProvider>());
            FlyoutHeaderRoot.BindingContext = flyoutHeaderViewModel;
            _ = flyoutHeaderViewModel.LoadAsync();

            // The title view's bindings resolve against the sync status view model.
            TitleViewRoot.BindingContext = services.GetRequiredService<SyncStatusViewModel>();
        }
    }
}
