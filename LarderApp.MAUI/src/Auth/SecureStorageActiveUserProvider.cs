/*
 * Persists the signed-in user's id, email and name in platform secure storage under three fixed
 * keys. The id is written on its own, while email and name are written together, and clearing
 * removes all three entries at once.
 */
namespace LarderApp.MAUI.Auth;

public class SecureStorageActiveUserProvider : IActiveUserProvider
{
    private const string ActiveUserIdKey = "active_user_id";
    private const string ActiveUserEmailKey = "active_user_email";
    private const string ActiveUserNameKey = "active_user_name";

    public async Task<Guid?> GetActiveUserIdAsync()
    {
        var value = await SecureStorage.Default.GetAsync(ActiveUserIdKey);
        // A missing or unparsable stored value gives null instead of throwing; for example "abc"
        // fails TryParse and yields null.
        return value is not null && Guid.TryParse(value, out var id) ? id : null;
    }

    public Task SetActiveUserIdAsync(Guid userId)
        => SecureStorage.Default.SetAsync(ActiveUserIdKey, userId.ToString());

    public Task ClearActiveUserIdAsync()
    {
        SecureStorage.Default.Remove(ActiveUserIdKey);
        SecureStorage.Default.Remove(ActiveUserEmailKey);
        SecureStorage.Default.Remove(ActiveUserNameKey);
        return Task.CompletedTask;
    }

    public Task SetActiveUserDisplayInfoAsync(string email, string? name)
    {
        // A null name is stored as an empty string, which the getter below turns back into null.
        return Task.WhenAll(
            SecureStorage.Default.SetAsync(ActiveUserEmailKey, email),
            SecureStorage.Default.SetAsync(ActiveUserNameKey, name ?? string.Empty));
    }

    public async Task<(string? Email, string? Name)> GetActiveUserDisplayInfoAsync()
    {
        var email = await SecureStorage.Default.GetAsync(ActiveUserEmailKey);
        var name = await SecureStorage.Default.GetAsync(ActiveUserNameKey);
        return (email, string.IsNullOrEmpty(name) ? null : name);
    }
}
