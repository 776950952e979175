using CommunityToolkit.Mvvm.ComponentModel;

namespace LarderApp.MAUI.UI.ViewModel;

/// <summary>
/// One preparation step row in the recipe editor. Carries the step's persisted
/// identity (<see cref="Id"/>) plus an observable <see cref="Text"/> the view binds an Entry to.
/// </summary>
public partial class RecipeStepRowViewModel : ObservableObject
{
    /// <summary>Persisted step id; an empty Guid until the row has been saved.</summary>
    public Guid Id { get; set; } = Guid.Empty;

    /// <summary>
    /// Display position of the row, separate from Id, which stays empty until the row is saved.
    /// </summary>
    [ObservableProperty]
    private int stepNumber;

    [ObservableProperty]
    private string text = string.Empty;
}
