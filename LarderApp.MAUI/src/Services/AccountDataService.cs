/*
 * Deletes a user's data either on the device only or on the device and the server. For the cloud
 * path, it gets the active user, deletes each of that user's recipes, inventory items, recipe
 * types and categories through their services, and then runs an outbox sync. The local database is
 * wiped after that, and the outcome of every step is reported in an AccountWipeResult.
 */
using LarderApp.Core.Models;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Services.Interfaces;
using LarderApp.MAUI.Sync;

namespace LarderApp.MAUI.Services;

public class AccountDataService
{
    private readonly ICategoryService _categoryService;
    private readonly IInventoryItemService _inventoryItemService;
    private readonly IRecipeTypeService _recipeTypeService;
    private readonly IRecipeService _recipeService;
    private readonly IActiveUserProvider _activeUserProvider;
    private readonly SyncOutboxService _syncOutboxService;
    private readonly LocalDatabaseAdminService _localDatabaseAdminService;

    public AccountDataService(
        ICategoryService categoryService,
        IInventoryItemService inventoryItemService,
        IRecipeTypeService recipeTypeService,
        IRecipeService recipeService,
        IActiveUserProvider activeUserProvider,
        SyncOutboxService syncOutboxService,
        LocalDatabaseAdminService localDatabaseAdminService)
    {
        _categoryService = categoryService;
        _inventoryItemService = inventoryItemService;
        _recipeTypeService = recipeTypeService;
        _recipeService = recipeService;
        _activeUserProvider = activeUserProvider;
        _syncOutboxService = syncOutboxService;
        _localDatabaseAdminService = localDatabaseAdminService;
    }

    /// <summary>
    /// Returns the wipe's integer result, which the combined path records as the number of local
    /// rows deleted.
    /// </summary>
    public Task<int> DeleteLocalDataAsync() => _localDatabaseAdminService.WipeAllLocalDataAsync();

    public async Task<AccountWipeResult> DeleteLocalAndCloudDataAsync()
    {
        var activeUserId = await _activeUserProvider.GetActiveUserIdAsync();
        SyncResult? serverResult = null;
        string? serverError = null;

        // With no active user, the server steps are skipped and the result's first flag is false.
        if (activeUserId is not null)
        {
            try
            {
                await MarkAllForDeletionAsync(activeUserId.Value);
                serverResult = await _syncOutboxService.RunSyncAsync();
            }
            catch (Exception ex)
            {
                serverError = ex.Message;
            }
        }

        // This runs whether the server step succeeded, failed or was skipped.
        var localRowsDeleted = await _localDatabaseAdminService.WipeAllLocalDataAsync();
        return new AccountWipeResult(activeUserId is not null, serverResult, serverError, localRowsDeleted);
    }

    /// <summary>
    /// Deletes one record at a time in a fixed order: recipes, then inventory items, then recipe
    /// types, then categories.
    /// </summary>
    private async Task MarkAllForDeletionAsync(Guid userId)
    {
        foreach (var recipe in await _recipeService.GetAllForUserAsync(userId))
        {
            await _recipeService.DeleteAsync(recipe);
        }

        foreach (var item in await _inventoryItemService.GetAllForUserAsync(userId))
        {
            await _inventoryItemService.DeleteAsync(item);
        }

        foreach (var type in await _recipeTypeService.GetAllForUserAsync(userId))
        {
            await _recipeTypeService.DeleteAsync(type);
        }

        foreach (var category in await _categoryService.GetAllForUserAsync(userId))
        {
            await _categoryService.DeleteAsync(category);
        }
    }
}
