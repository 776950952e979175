/*
 * Holds access and refresh tokens; sign-in sets both, and sign-out clears them.
 */
namespace LarderApp.MAUI.Auth;

public interface ITokenStore
{
    Task<string?> GetAccessTokenAsync();

    Task<string?> GetRefreshTokenAsync();

    Task SetTokenAsync(string accessToken, string refreshToken);

    Task ClearAsync();
}
