namespace LarderApp.MAUI.Auth;

public interface IActiveUserProvider
{
    /// <summary>
    /// Null when no user is signed in.
    /// </summary>
    Task<Guid?> GetActiveUserIdAsync();
    Task SetActiveUserIdAsync(Guid userId);
    Task ClearActiveUserIdAsync();

    /// <summary>
    /// Optional display-only context captured at sign-in (the Google account's email and name,
    /// for showing on the Settings screen) - never used for any ownership/lookup decision, which
    /// all rides on <see cref="GetActiveUserIdAsync"/>.
    /// </summary>
    Task SetActiveUserDisplayInfoAsync(string email, string name);
    /// <summary>
    /// Display-only, never used for ownership decisions.
    /// </summary>
    Task<(string Email, string Name)> GetActiveUserDisplayInfoAsync();
}
