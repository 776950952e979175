/*
 * A view model for a test page that exercises the local data services and sync from the UI. It
 * creates, updates and deletes one linked set of test rows (a category, an inventory item, a
 * recipe type and a recipe), pushes the outbox and then pulls, and wipes data locally or both
 * locally and on the server. Every command catches its own exceptions and writes a timestamped
 * line to StatusLog, which is why no command throws to the UI. The cached user id and the four row
 * fields are shared state: Create All fills them, Update All and Delete All need them, and
 * sign-in, local reset and delete-everywhere drop them. PendingCount follows the pending-sync
 * tracker through its change event.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LarderApp.Core.Models;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Services;
using LarderApp.MAUI.Services.Interfaces;

namespace LarderApp.MAUI.UI.ViewModel;

public partial class SyncTestViewModel : ObservableObject
{
    private readonly ICategoryService _categoryService;
    private readonly IInventoryItemService _inventoryItemService;
    private readonly IRecipeTypeService _recipeTypeService;
    private readonly IRecipeService _recipeService;
    private readonly IActiveUserProvider _activeUserProvider;
    private readonly SyncOutboxService _syncOutboxService;
    private readonly SyncPullService _syncPullService;
    private readonly Sync.Interface.IPendingSyncTracker _pendingSyncTracker;

    /// <summary>
    /// Fully qualified so this field uses the WebAuthenticator class in LarderApp.MAUI.Auth, whose
    /// SignInAsync returns SignInDiagnostics.
    /// </summary>
    private readonly LarderApp.MAUI.Auth.WebAuthenticator _webAuthenticator;
    private readonly LarderApp.MAUI.Services.LocalDatabaseAdminService _localDatabaseAdminService;
    private readonly LarderApp.MAUI.Services.AccountDataService _accountDataService;

    public SyncTestViewModel(
        ICategoryService categoryService,
        IInventoryItemService inventoryItemService,
        IRecipeTypeService recipeTypeService,
        IRecipeService recipeService,
        IActiveUserProvider activeUserProvider,
        SyncOutboxService syncOutboxService,
        SyncPullService syncPullService,
        Sync.Interface.IPendingSyncTracker pendingSyncTracker,
        LarderApp.MAUI.Auth.WebAuthenticator webAuthenticator,
        LarderApp.MAUI.Services.LocalDatabaseAdminService localDatabaseAdminService,
        LarderApp.MAUI.Services.AccountDataService accountDataService)
    {
        _categoryService = categoryService;
        _inventoryItemService = inventoryItemService;
        _recipeTypeService = recipeTypeService;
        _recipeService = recipeService;
        _activeUserProvider = activeUserProvider;
        _syncOutboxService = syncOutboxService;
        _syncPullService = syncPullService;
        _pendingSyncTracker = pendingSyncTracker;
        _webAuthenticator = webAuthenticator;
        _localDatabaseAdminService = localDatabaseAdminService;
        _accountDataService = accountDataService;

        // Subscribing before reading the count means a change that lands between the two lines
        // still reaches PendingCount through the handler.
        _pendingSyncTracker.PendingCountChanged += OnPendingCountChanged;
        PendingCount = _pendingSyncTracker.PendingCount;

        // A constructor cannot await, so the task is discarded; the display keeps its initial
        // "Checking..." text until the lookup finishes.
        _ = RefreshActiveUserDisplayAsync();
    }

    /// <summary>
    /// Turns the provider's active user id into the header text; it runs at construction and again
    /// after each sign-in.
    /// </summary>
    private async Task RefreshActiveUserDisplayAsync()
    {
        Guid? activeUserId = await _activeUserProvider.GetActiveUserIdAsync();
        ActiveUserDisplay = activeUserId is null
            ? "Not signed in"
            : $"Signed in - active user: {activeUserId}";
    }

    /// <summary>
    /// The toolkit generates a public PendingCount property from this field that raises change
    /// notifications for bindings.
    /// </summary>
    [ObservableProperty]
    private int pendingCount;

    /// <summary>
    /// Holds the whole log as one string with the newest line first.
    /// </summary>
    [ObservableProperty]
    private string statusLog = "Ready.";

    [ObservableProperty]
    private string activeUserDisplay = "Checking...";

    /// <summary>
    /// Copies the tracker's current count, not a value from the event args, and logs each change.
    /// </summary>
    private void OnPendingCountChanged(object? sender, EventArgs e)
    {
        PendingCount = _pendingSyncTracker.PendingCount;
        AppendLog($"Pending changes updated: {PendingCount}");
    }

    private void AppendLog(string message)
    {
        // Prepends rather than appends, so a line such as "[14:03:07] Sign-in started..." appears
        // above every earlier entry.
        StatusLog = $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}{StatusLog}";
    }

    /// <summary>
    /// Walks the InnerException chain to its innermost exception; with no inner exception it
    /// returns just the message, otherwise the outer and innermost messages joined by "-&gt;",
    /// leaving out any messages in between.
    /// </summary>
    private static string DescribeError(Exception ex)
    {
        var root = ex;
        while (root.InnerException is not null)
            root = root.InnerException;

        return root == ex ? ex.Message : $"{ex.Message} -> {root.Message}";
    }

    /// <summary>
    /// Cached state shared by the test commands; the four rows are the ones made by the latest
    /// Create All.
    /// </summary>
    private Guid? _testUserId;
    private Category? _category;
    private InventoryItem? _inventoryItem;
    private RecipeType? _recipeType;
    private Recipe? _recipe;

    /// <summary>
    /// Returns the cached id if present; otherwise uses the active user, and if there is none,
    /// makes a random id and stores it as the active user, so later calls and other readers of the
    /// provider see that same id.
    /// </summary>
    private async Task<Guid> GetTestUserIdAsync()
    {
        if (_testUserId is not null)
            return _testUserId.Value;

        var existing = await _activeUserProvider.GetActiveUserIdAsync();
        if (existing is null)
        {
            existing = Guid.NewGuid();
            await _activeUserProvider.SetActiveUserIdAsync(existing.Value);
            AppendLog($"No signed-in account - using local test user {existing}.");
        }

        _testUserId = existing;
        return _testUserId.Value;
    }

    /// <summary>
    /// The toolkit generates a SignInCommand from this method for the page to bind to.
    /// </summary>
    [RelayCommand]
    private async Task SignInAsync()
    {
        AppendLog("Sign-in started...");
        try
        {
            SignInDiagnostics diagnostics =
                await _webAuthenticator.SignInAsync();

            // Drop the cached id so the next test action uses the newly signed-in user rather than
            // the earlier or local one, and the rows made for another user with it.
            _testUserId = null;
            // Only the category's owner is compared, because Create All gives all four rows one
            // user id; with no category the lifted comparison yields true and the clearing has no
            // effect.
            if (_category?.UserId != diagnostics.UserId)
            {
                _category = null;
                _inventoryItem = null;
                _recipeType = null;
                _recipe = null;
            }

            await RefreshActiveUserDisplayAsync();

            AppendLog(
                $"Signed in - userId={diagnostics.UserId}, " +
                $"email={diagnostics.Email ?? "(none)"}, name={diagnostics.Name ?? "(none)"}");
        }
        catch (TaskCanceledException)
        {
            // A cancelled sign-in arrives as TaskCanceledException and is logged as a
            // cancellation, not as a failure.
            AppendLog("Sign-in cancelled.");
        }
        catch (Exception ex)
        {
            AppendLog($"Sign-in failed: {DescribeError(ex)}");
        }
    }

    [RelayCommand]
    private async Task CheckStoredUserInfoAsync()
    {
        // Reads what the provider currently stores; a missing id is shown as "(none)".
        Guid? userId = await _activeUserProvider.GetActiveUserIdAsync();
        (string email, string name) = await _activeUserProvider.GetActiveUserDisplayInfoAsync();

        AppendLog(
            $"SecureStorage now holds - userId={(userId is null ? "(none)" : userId)}, " +
            $"email={email ?? "(none)"}, name={name ?? "(none)"}");
    }

    [RelayCommand]
    private async Task CreateAllAsync()
    {
        try
        {
            // Rows are added parent first: the item refers to the category, and the recipe refers
            // to the recipe type and, through its ingredient, to the item. If one add fails, the
            // rows before it stay saved and their fields stay set.
            Guid userId = await GetTestUserIdAsync();

            _category = new Category
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                Name = $"Test Category {Guid.NewGuid():N}"[..24],
            };
            await _categoryService.AddAsync(_category);
            AppendLog($"Created Category '{_category.Name}'.");

            _inventoryItem = new InventoryItem
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                CategoryId = _category.Id,
                Name = $"Test Item {Guid.NewGuid():N}"[..20],
                Quantity = 1,
                UnitOfMeasure = Core.Models.UoM.g,
                DateAdded = DateTime.UtcNow,
            };
            await _inventoryItemService.AddAsync(_inventoryItem);
            AppendLog($"Created InventoryItem '{_inventoryItem.Name}'.");

            _recipeType = new RecipeType
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                Name = $"Test RecipeType {Guid.NewGuid():N}"[..28],
            };
            await _recipeTypeService.AddAsync(_recipeType);
            AppendLog($"Created RecipeType '{_recipeType.Name}'.");

            _recipe = new Recipe
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                TypeId = _recipeType.Id,
                Name = $"Test Recipe {Guid.NewGuid():N}"[..20],
                Servings = 1,
                Ingredients =
                [
                    new RecipeIngredient
                    {
                        // Points at the item's id, which only exists in the store because the item
                        // was added above.
                        Id = Guid.NewGuid(),
                        InventoryItemId = _inventoryItem.Id,
                        Quantity = 1,
                        UnitOfMeasure = Core.Models.UoM.g,
                    }
                ],
                Steps =
                [
                    new RecipeStep { Id = Guid.NewGuid(), StepNumber = 1, Text = "Combine everything." }
                ],
            };
            await _recipeService.AddAsync(_recipe);
            AppendLog($"Created Recipe '{_recipe.Name}'.");
        }
        catch (Exception ex)
        {
            AppendLog($"Create failed: {DescribeError(ex)}");
        }
    }

    [RelayCommand]
    private async Task UpdateAllAsync()
    {
        // All four rows must be cached, since each one is reloaded and changed below.
        if (_category is null || _inventoryItem is null || _recipeType is null || _recipe is null)
        {
            AppendLog("Nothing to update yet - press Create All first.");
            return;
        }

        try
        {
            Guid userId = await GetTestUserIdAsync();

            // Each row is reloaded by id and user so the change applies to the stored copy, which
            // a pull may have replaced; if the lookup returns null, the cached object is updated
            // instead.
            Category? freshCategory = await _categoryService.GetByIdAsync(_category.Id, userId);
            _category = freshCategory ?? _category;

            InventoryItem? freshItem = await _inventoryItemService.GetByIdAsync(_inventoryItem.Id, userId);
            _inventoryItem = freshItem ?? _inventoryItem;

            RecipeType? freshType = await _recipeTypeService.GetByIdAsync(_recipeType.Id, userId);
            _recipeType = freshType ?? _recipeType;

            Recipe? freshRecipe = await _recipeService.GetByIdAsync(_recipe.Id, userId);
            _recipe = freshRecipe ?? _recipe;

            // The suffix builds up on each press, for example "Test Category 1a2b3c4d5e (updated)
            // (updated)" after two updates.
            _category.Name += " (updated)";
            await _categoryService.UpdateAsync(_category);
            AppendLog($"Updated Category -> '{_category.Name}'.");

            _inventoryItem.Quantity += 1;
            await _inventoryItemService.UpdateAsync(_inventoryItem);
            AppendLog($"Updated InventoryItem -> quantity {_inventoryItem.Quantity}.");

            _recipeType.Name += " (updated)";
            await _recipeTypeService.UpdateAsync(_recipeType);
            AppendLog($"Updated RecipeType -> '{_recipeType.Name}'.");

            _recipe.Servings += 1;
            await _recipeService.UpdateAsync(_recipe);
            AppendLog($"Updated Recipe -> servings {_recipe.Servings}.");
        }
        catch (Exception ex)
        {
            AppendLog($"Update failed: {DescribeError(ex)}");
        }
    }

    [RelayCommand]
    private async Task DeleteAllAsync()
    {
        if (_category is null || _inventoryItem is null || _recipeType is null || _recipe is null)
        {
            AppendLog("Nothing to delete yet - press Create All first.");
            return;
        }

        try
        {
            // Deletion runs in the reverse order of creation: the recipe goes first because it
            // refers to the item and the type, and the item goes before the category it refers to.
            await _recipeService.DeleteAsync(_recipe);
            AppendLog($"Deleted Recipe '{_recipe.Name}'.");

            await _inventoryItemService.DeleteAsync(_inventoryItem);
            AppendLog($"Deleted InventoryItem '{_inventoryItem.Name}'.");

            await _recipeTypeService.DeleteAsync(_recipeType);
            AppendLog($"Deleted RecipeType '{_recipeType.Name}'.");

            await _categoryService.DeleteAsync(_category);
            AppendLog($"Deleted Category '{_category.Name}'.");

            // The fields are cleared only after all four deletes succeed, so a failure partway
            // leaves them set.
            _category = null;
            _inventoryItem = null;
            _recipeType = null;
            _recipe = null;
        }
        catch (Exception ex)
        {
            AppendLog($"Delete failed: {DescribeError(ex)}");
        }
    }

    [RelayCommand]
    private async Task SyncNowAsync()
    {
        // Push and pull sit in separate try blocks, so a failed push still lets the pull run.
        AppendLog($"Sync started - {PendingCount} pending.");

        try
        {
            Sync.SyncResult result = await _syncOutboxService.RunSyncAsync();

            // Zero attempts means the outbox was empty. PendingCount in either message is read
            // after the push, when the tracker may already have updated it.
            if (result.TotalAttempted == 0)
            {
                AppendLog($"Push complete - nothing to push. {PendingCount} pending.");
            }
            else
            {
                AppendLog(
                    $"Push complete - {result.SuccessCount} succeeded, {result.ConflictCount} conflicted, " +
                    $"{result.TransientFailureCount} failed to reach the server. {PendingCount} still pending.");
            }
        }
        catch (Exception ex)
        {
            AppendLog($"Push failed: {DescribeError(ex)}");
        }

        try
        {
            await _syncPullService.PullAsync();

            // The active user is read after the pull; with no user the method returns early and
            // only the counting is skipped.
            Guid? userId = await _activeUserProvider.GetActiveUserIdAsync();
            if (userId is null)
            {
                AppendLog("Pull complete - not signed in, nothing to pull.");
                return;
            }

            // Each count reads the local store for the active user after the pull, not the server.
            int categoryCount = (await _categoryService.GetAllForUserAsync(userId.Value)).Count();
            int recipeTypeCount = (await _recipeTypeService.GetAllForUserAsync(userId.Value)).Count();
            int inventoryItemCount = (await _inventoryItemService.GetAllForUserAsync(userId.Value)).Count();
            int recipeCount = (await _recipeService.GetAllForUserAsync(userId.Value)).Count();

            AppendLog(
                $"Pull complete - local now has {categoryCount} categor(y/ies), {recipeTypeCount} recipe type(s), " +
                $"{inventoryItemCount} inventory item(s), {recipeCount} recipe(s) for this user.");
        }
        catch (Exception ex)
        {
            AppendLog($"Pull failed: {DescribeError(ex)}");
        }
    }

    [RelayCommand]
    private async Task ResetLocalDatabaseAsync()
    {
        AppendLog("Local-only reset started...");

        try
        {
            // The wipe affects only local data, so the cached id and rows no longer match anything
            // stored and are dropped; the next test action looks up the active user again.
            int rowsCleared = await _localDatabaseAdminService.WipeAllLocalDataAsync();

            _testUserId = null;
            _category = null;
            _inventoryItem = null;
            _recipeType = null;
            _recipe = null;

            AppendLog(
                $"Local database reset complete - {rowsCleared} row(s) removed. " +
                $"Server data untouched - press Sync Now to pull it back down.");
        }
        catch (Exception ex)
        {
            AppendLog($"Local reset failed: {DescribeError(ex)}");
        }
    }

    [RelayCommand]
    private async Task DeleteEverywhereAsync()
    {
        // Two confirmations are required; cancelling either one logs and returns before anything
        // is deleted.
        bool confirmed = await Shell.Current.DisplayAlert(
            "Delete Everything",
            "This permanently deletes ALL data for the signed-in account, on this device AND on the server. This cannot be undone.",
            "Continue",
            "Cancel");
        if (!confirmed)
        {
            AppendLog("Delete everywhere cancelled.");
            return;
        }

        bool confirmedAgain = await Shell.Current.DisplayAlert(
            "Are You Sure?",
            "Last chance - this really does delete everything, everywhere, right now.",
            "Delete Everything",
            "Cancel");
        if (!confirmedAgain)
        {
            AppendLog("Delete everywhere cancelled.");
            return;
        }

        AppendLog("Delete everywhere started...");

        try
        {
            // The result reports separately whether a user was signed in, whether the server step
            // raised an error, and the server push outcome. When signed in with no error and no
            // push result, no server line is logged.
            var result = await _accountDataService.DeleteLocalAndCloudDataAsync();

            if (!result.WasSignedIn)
            {
                AppendLog("Not signed in - skipped server delete attempt, wiped local data only.");
            }
            else if (result.ServerError is not null)
            {
                AppendLog($"Server delete attempt failed (local wipe still proceeded): {result.ServerError}");
            }
            else if (result.ServerSyncResult is not null)
            {
                AppendLog(
                    $"Server delete attempt for active user complete - " +
                    $"{result.ServerSyncResult.SuccessCount} succeeded, {result.ServerSyncResult.ConflictCount} conflicted, " +
                    $"{result.ServerSyncResult.TransientFailureCount} failed to reach the server.");
            }

            // Cleared whichever server branch ran, because the local data behind the cached rows
            // was wiped.
            _testUserId = null;
            _category = null;
            _inventoryItem = null;
            _recipeType = null;
            _recipe = null;

            AppendLog($"Delete everywhere complete - {result.LocalRowsWiped} local row(s) removed.");
        }
        catch (Exception ex)
        {
            AppendLog($"Delete everywhere failed: {DescribeError(ex)}");
        }
    }

    [RelayCommand]
    private async Task GoToDatabaseInspectorAsync()
    {
        // Navigates by the Shell route name "DatabaseInspector", which Shell must be able to
        // resolve.
        await Shell.Current.GoToAsync("DatabaseInspector");
    }
}
