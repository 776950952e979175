/*
 * Builds the app's service container. It then creates the local database before anything can query
 * it. The data path runs from a DbContext factory, through singleton repositories, to singleton
 * services. Sync uses one shared HttpClient, an API client, an engine, trackers, and outbox and
 * pull services. Pages and view models are transient, so each resolution gets a fresh instance
 * with fresh state. Because the view models share the singletons, every page sees the same
 * repository and sync objects.
 */
using CommunityToolkit.Maui;
using LarderApp.Core;
using LarderApp.Core.Interfaces;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Data;
using LarderApp.MAUI.Data.Repositories;
using LarderApp.MAUI.Services;
using LarderApp.MAUI.Services.Interfaces;
using LarderApp.MAUI.Sync;
using LarderApp.MAUI.Sync.Interface;
using LarderApp.MAUI.UI.View;
using LarderApp.MAUI.UI.ViewModel;
using Microsoft.EntityFrameworkCore;

namespace LarderApp.MAUI;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit();

        var services = builder.Services;

        // Local store: one SQLite file in the app's data folder; no migrations exist, so the schema
        // is made from the model at start.
        var databasePath = Path.Combine(FileSystem.AppDataDirectory, "larderlocal.db");
        // A factory rather than a scoped context: each repository and tracker creates a
        // short-lived context per operation, which suits singletons.
        services.AddDbContextFactory<LarderLocalDbContext>(options => options.UseSqlite($"Data Source={databasePath}"));

        // Each repository is one singleton shared by every interface it implements.
        services.AddSingleton<CategoryRepository>();
        // Forwarding to the concrete registration means the edit interface and the pull interface
        // reach the very same instance.
        services.AddSingleton<ICategoryRepository>(sp => sp.GetRequiredService<CategoryRepository>());
        services.AddSingleton<ICategoryPullRepository>(sp => sp.GetRequiredService<CategoryRepository>());
        services.AddSingleton<RecipeTypeRepository>();
        services.AddSingleton<IRecipeTypeRepository>(sp => sp.GetRequiredService<RecipeTypeRepository>());
        services.AddSingleton<IRecipeTypePullRepository>(sp => sp.GetRequiredService<RecipeTypeRepository>());
        services.AddSingleton<InventoryItemRepository>();
        services.AddSingleton<IInventoryItemRepository>(sp => sp.GetRequiredService<InventoryItemRepository>());
        services.AddSingleton<IInventoryItemPullRepository>(sp => sp.GetRequiredService<InventoryItemRepository>());
        services.AddSingleton<RecipeRepository>();
        services.AddSingleton<IRecipeRepository>(sp => sp.GetRequiredService<RecipeRepository>());
        services.AddSingleton<IRecipePullRepository>(sp => sp.GetRequiredService<RecipeRepository>());
        // Recipes alone have a third interface for confirming pushes; IRecipeRepository has no
        // MarkSyncedAsync.
        services.AddSingleton<IRecipeSyncConfirmationRepository>(sp => sp.GetRequiredService<RecipeRepository>());

        services.AddSingleton<ICategoryService, CategoryService>();
        services.AddSingleton<IRecipeTypeService, RecipeTypeService>();
        services.AddSingleton<IInventoryItemService, InventoryItemService>();
        services.AddSingleton<IRecipeService, RecipeService>();
        // The availability check keeps no state, so one shared instance is enough.
        services.AddSingleton<IRecipeAvailabilityService, RecipeAvailabilityService>();
        services.AddSingleton<DefaultDataSeedService>();
        services.AddSingleton<AccountDataService>();
        services.AddSingleton<LocalDatabaseAdminService>();
        services.AddSingleton<CategoryManagementAdapter>();
        services.AddSingleton<RecipeTypeManagementAdapter>();

        // Sync: singletons, so their events reach every view model.
        services.AddSingleton(new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("LARDER_API_URL") ?? "http://localhost:5080")
        });
        services.AddSingleton<ISyncApiClient, SyncApiClient>();
        services.AddSingleton<SyncEngine>();
        services.AddSingleton<IPendingSyncTracker, PendingSyncTracker>();
        services.AddSingleton<ISyncTimestampTracker, SyncTimestampTracker>();
        services.AddSingleton<SyncOutboxService>();
        services.AddSingleton<SyncPullService>();

        // Token and active-user lookups are singletons, so every view model asks the same
        // provider.
        services.AddSingleton<ITokenStore, SecureStorageTokenStore>();
        services.AddSingleton<IActiveUserProvider, SecureStorageActiveUserProvider>();
        services.AddSingleton<WebAuthenticator>();

        // Transient pages and view models mean the form and filter state on a page does not
        // outlive one resolution.
        services.AddTransient<SignInPage>();
        services.AddTransient<SignInViewModel>();
        services.AddTransient<OnboardingPage>();
        services.AddTransient<OnboardingViewModel>();
        services.AddTransient<HomePage>();
        services.AddTransient<HomeViewModel>();
        services.AddTransient<RecipeListPage>();
        services.AddTransient<RecipeListViewModel>();
        services.AddTransient<RecipeDetailPage>();
        services.AddTransient<RecipeDetailViewModel>();
        services.AddTransient<RecipeEditPage>();
        services.AddTransient<RecipeEditViewModel>();
        services.AddTransient<IngredientListPage>();
        services.AddTransient<IngredientListViewModel>();
        services.AddTransient<IngredientEditPage>();
        services.AddTransient<IngredientEditViewModel>();
        services.AddTransient<InventoryReportPage>();
        services.AddTransient<InventoryReportViewModel>();
        services.AddTransient<SettingsPage>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<SyncSettingsPage>();
        services.AddTransient<SyncSettingsViewModel>();
        services.AddTransient<ManageEntitiesPage>();
        services.AddTransient<ManageEntitiesViewModel>();
        services.AddTransient<DatabaseInspectorPage>();
        services.AddTransient<DatabaseInspectorViewModel>();
        services.AddTransient<SyncTestPage>();
        services.AddTransient<SyncTestViewModel>();
        services.AddTransient<SyncStatusViewModel>();
        // Each popup is registered together with its view model, which lets IPopupService open a
        // popup from the view-model type alone.
        services.AddTransientPopup<RecipeFilterPopup, RecipeFilterPopupViewModel>();
        services.AddTransientPopup<IngredientFilterPopup, IngredientFilterPopupViewModel>();
        services.AddTransientPopup<IngredientPickerPopup, IngredientPickerPopupViewModel>();

        var app = builder.Build();

        // The context is disposed straight after use. EnsureCreated does nothing when the database
        // file already exists, so later model changes do not reach an existing file.
        using (var context = app.Services.GetRequiredService<IDbContextFactory<LarderLocalDbContext>>().CreateDbContext())
        {
            context.Database.EnsureCreated();
        }

        return app;
    }
}
