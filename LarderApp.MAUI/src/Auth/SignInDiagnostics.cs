namespace LarderApp.MAUI.Auth;

/// <summary>Small value holder for sign-in diagnostics.</summary>
public sealed record SignInDiagnostics(Guid UserId, string Email, string Name);
