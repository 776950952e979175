/*
 * Runs the sign-in screen: SignInAsync awaits the web authenticator and then makes AppShell the
 * first window's root page, while TakeTour puts an OnboardingPage from the service container there
 * instead. Change hooks on IsBusy and ErrorMessage raise notifications for the derived IsNotBusy
 * and HasError.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.UI.View;

namespace LarderApp.MAUI.UI.ViewModel;

public partial class SignInViewModel : ObservableObject
{
    private readonly WebAuthenticator _webAuthenticator;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? errorMessage;

    public bool IsNotBusy => !IsBusy;
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public SignInViewModel(WebAuthenticator webAuthenticator)
    {
        _webAuthenticator = webAuthenticator;
    }

    /// <summary>
    /// IsNotBusy is computed, so bindings see it change only because this hook raises it.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(IsNotBusy));

    partial void OnErrorMessageChanged(string? value) => OnPropertyChanged(nameof(HasError));

    [RelayCommand]
    private async Task SignInAsync()
    {
        // Stops a second tap from starting an overlapping sign-in while one is awaited.
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            await _webAuthenticator.SignInAsync();

            // Swap the whole app's root page to the real app
            var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
            if (window != null) window.Page = new AppShell();
        }
        catch (Exception)
        {
            // Any exception, including one from the page swap, gets this single message, and its
            // details are dropped.
            ErrorMessage = "Sign-in failed. Please try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void TakeTour()
    {
        var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
        if (window == null) return;

        window.Page = Microsoft.Maui.IPlatformApplication.Current.Services
            .GetRequiredService<OnboardingPage>();
    }
}
