// Stand-in for the package CommunityToolkit.Maui: the registrations MauiProgram calls.
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder)
    {
        // Only the popup service is registered here, whereas the library's UseMauiCommunityToolkit
        // also sets up its control handlers.
        builder.Services.TryAddSingleton<IPopupService, PopupService>();
        return builder;
    }

    public static IServiceCollection AddTransientPopup<TPopup, TViewModel>(this IServiceCollection services)
        where TPopup : Popup
        where TViewModel : class
    {
        services.AddTransient<TPopup>();
        services.AddTransient<TViewModel>();
        services.AddSingleton(new PopupRegistration(typeof(TViewModel), typeof(TPopup)));
        return services;
    }
}
