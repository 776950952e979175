/*
 * Holds the signed-in user's name, email and picture for the flyout header, and derives initials
 * and visibility flags from them. When a UserSignedInMessage arrives through the weak messenger,
 * LoadAsync runs on the main thread and asks the active user provider for an email and a name. The
 * generated change hooks raise notifications for the derived properties, because those properties
 * are computed and not backed by fields of their own.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.UI.ViewModel.Messages;
using Microsoft.Maui.ApplicationModel;

namespace LarderApp.MAUI.UI.ViewModel;

public partial class FlyoutHeaderViewModel : ObservableObject
{
    private readonly IActiveUserProvider _activeUserProvider;

    [ObservableProperty]
    public partial string DisplayName { get; set; } = "Not signed in";

    [ObservableProperty]
    public partial string Email { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? PictureUrl { get; set; }

    public bool HasEmail => !string.IsNullOrEmpty(Email);
    public bool HasPictureUrl => !string.IsNullOrEmpty(PictureUrl);

    /// <summary>
    /// First letter of the display name, uppercased; "?" when no user is signed in.
    /// </summary>
    public string Initials
    {
        get
        {
            // Initials depends on Email as well, so a name with no email, such as the default "Not
            // signed in", still yields "?".
            if (!HasEmail || string.IsNullOrWhiteSpace(DisplayName))
            {
                return "?";
            }

            // Trimming first skips leading spaces, so " alex" gives "A".
            return DisplayName.Trim()[0].ToString().ToUpperInvariant();
        }
    }

    public FlyoutHeaderViewModel(IActiveUserProvider activeUserProvider)
    {
        _activeUserProvider = activeUserProvider;

        // The weak registration lets the messenger drop this view model once nothing else
        // references it.
        WeakReferenceMessenger.Default.Register<FlyoutHeaderViewModel, UserSignedInMessage>(this, async (recipient, _) =>
        {
            await MainThread.InvokeOnMainThreadAsync(recipient.LoadAsync);
        });
    }

    partial void OnDisplayNameChanged(string value) => OnPropertyChanged(nameof(Initials));

    partial void OnEmailChanged(string value)
    {
        OnPropertyChanged(nameof(HasEmail));
        OnPropertyChanged(nameof(Initials));
    }

    partial void OnPictureUrlChanged(string? value) => OnPropertyChanged(nameof(HasPictureUrl));

    public async Task LoadAsync()
    {
        try
        {
            var (email, name) = await _activeUserProvider.GetActiveUserDisplayInfoAsync();

            // A blank email counts as signed out, whatever name comes back.
            if (string.IsNullOrWhiteSpace(email))
            {
                DisplayName = "Not signed in";
                Email = string.Empty;
                return;
            }

            // When the name is blank, the email itself is shown as the display name.
            DisplayName = string.IsNullOrWhiteSpace(name) ? email : name;
            Email = email;
        }
        catch (Exception)
        {
            DisplayName = "Not signed in";
            Email = string.Empty;
        }
    }
}
