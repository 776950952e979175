// Stand-in for the package CommunityToolkit.Maui: shows a popup, built from DI with its view model,
// over the current page as a modal page, and hands back the result its view model closes it with.
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Core;

public interface IPopupService
{
    Task<object?> ShowPopupAsync<TViewModel>(Action<TViewModel> onPresenting, CancellationToken token = default);

    Task ClosePopupAsync(object? result = null, CancellationToken token = default);
}

/// <summary>Which popup view shows a view model, as AddTransientPopup registered it.</summary>
sealed record PopupRegistration(Type ViewModel, Type Popup);

sealed class PopupService(IServiceProvider services, IEnumerable<PopupRegistration> registrations) : IPopupService
{
    readonly Stack<(PopupPage Page, TaskCompletionSource<object?> Result)> _open = new();

    public async Task<object?> ShowPopupAsync<TViewModel>(Action<TViewModel> onPresenting, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var registration = registrations.Last(r => r.ViewModel == typeof(TViewModel));
        // The popup's constructor takes its view model and makes it the binding context.
        var popup = (Popup)services.GetRequiredService(registration.Popup);
        onPresenting((TViewModel)popup.BindingContext);

        var page = new PopupPage(this, popup);
        var result = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _open.Push((page, result));
        var window = Application.Current!.Windows[0];
        var current = window.Page!.Navigation.ModalStack.LastOrDefault() ?? window.Page;
        await current.Navigation.PushModalAsync(page, false);
        return await result.Task;
    }

    public async Task ClosePopupAsync(object? result = null, CancellationToken token = default)
    {
        if (!_open.TryPop(out var open)) return;
        open.Result.TrySetResult(result);
        await open.Page.Navigation.PopModalAsync(false);
    }

    /// <summary>The modal page a popup is shown in; the back button dismisses the popup (null result).</summary>
    sealed class PopupPage : ContentPage
    {
        readonly PopupService _service;

        public PopupPage(PopupService service, Popup popup)
        {
            _service = service;
            Content = popup;
        }

        protected override bool OnBackButtonPressed()
        {
            _ = _service.ClosePopupAsync();
            return true;
        }
    }
}
