/*
 * An empty sealed class with no members, so it conveys meaning by its type alone.
 */
namespace LarderApp.MAUI.UI.ViewModel.Messages;

public sealed class UserSignedInMessage
{
}
