using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using LarderApp.MAUI.UI.View;

namespace LarderApp.MAUI.UI.ViewModel;

/// <summary>One page of the tour.</summary>
public record OnboardingStep(string Title, string Body);

public partial class OnboardingViewModel : ObservableObject
{
    public IReadOnlyList<OnboardingStep> Steps { get; } =
    [
        new("Your Larder", "Keep track of the ingredients in your kitchen: how much you have, where it belongs and which ones are staples."),
        new("Your Recipes", "Save your recipes and see at a glance which ones you can make right now from what is in stock."),
        new("Always in Sync", "Sign in with Google and your larder and recipes are backed up and kept in sync across your devices.")
    ];

    /// <summary>The carousel's position; Get Started shows on the last step.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLastStep))]
    private int currentIndex;

    public bool IsLastStep => CurrentIndex == Steps.Count - 1;

    /// <summary>
    /// Skip and Get Started both end the tour: the sign-in page becomes the window's page again
    /// (the reverse of SignInViewModel.TakeTour).
    /// </summary>
    [RelayCommand]
    private void Finish()
    {
        var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
        if (window == null) return;

        window.Page = Microsoft.Maui.IPlatformApplication.Current!.Services
            .GetRequiredService<SignInPage>();
    }
}
