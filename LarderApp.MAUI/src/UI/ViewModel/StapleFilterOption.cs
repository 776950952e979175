/*
 * Filter on staple status: all items, staples only, or non-staples only.
 */
namespace LarderApp.MAUI.UI.ViewModel;

public enum StapleFilterOption
{
    All,
    StaplesOnly,
    NonStaplesOnly
}
