// Stand-in for the package CommunityToolkit.Maui: the popup view the app's popup XAML files derive from.
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui.Views;

/// <summary>A view shown over the current page by <see cref="Core.IPopupService"/>.</summary>
public class Popup : ContentView
{
}
