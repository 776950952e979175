/*
 * Mirrors one inventory item's fields into bindable properties and turns increment, decrement and
 * staple-toggle commands into saves of that item. The constructor copies values from the model
 * once. Each command changes the bound property, writes it back onto the held model, then passes
 * the whole model to the service's UpdateAsync. A shared IsBusy flag makes every command skip
 * while any one is awaiting a save.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LarderApp.Core.Models;
using LarderApp.MAUI.Services.Interfaces;

namespace LarderApp.MAUI.UI.ViewModel;

/// <summary>
/// Thin presentation wrapper around an InventoryItem domain model.
/// Exposes observable properties for binding and delegates persistence to IInventoryItemService.
/// </summary>
public partial class IngredientListItemViewModel : ObservableObject
{
    private readonly InventoryItem _model;
    private readonly IInventoryItemService _service;

    public IngredientListItemViewModel(InventoryItem model, IInventoryItemService service)
    {
        _model = model;
        _service = service;
        
        Id = model.Id;
        Name = model.Name;
        // A model without a category shows an empty name rather than null.
        CategoryName = model.Category?.Name ?? string.Empty;
        Quantity = model.Quantity;
        UnitOfMeasure = model.UnitOfMeasure;
        IsStaple = model.IsStaple;
        SyncStatus = model.SyncStatus;
    }

    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private string categoryName;

    [ObservableProperty]
    private decimal quantity;

    [ObservableProperty]
    private UoM unitOfMeasure;

    [ObservableProperty]
    private bool isStaple;

    [ObservableProperty]
    private SyncStatus syncStatus;

    [ObservableProperty]
    private DateTime lastUpdated;

    [ObservableProperty]
    private bool isBusy;

    public Guid Id { get; }

    /// <summary>
    /// Combined view-model state: true when the item has local changes not yet confirmed by the server.
    /// Raised whenever <see cref="SyncStatus"/> changes.
    /// </summary>
    public bool IsPendingSync => SyncStatus != SyncStatus.Synced;

    /// <summary>
    /// IsPendingSync is computed and has no setter, so this toolkit hook, run on each SyncStatus
    /// change, is what makes bindings re-read it.
    /// </summary>
    partial void OnSyncStatusChanged(SyncStatus value) => OnPropertyChanged(nameof(IsPendingSync));

    [RelayCommand]
    private async Task IncrementAsync()
    {
        // Returns without saving while another command's save is in flight, so taps during a save
        // are dropped.
        if (IsBusy) return;

        IsBusy = true;
        try
        {
            Quantity += 1;
            _model.Quantity = Quantity;
            await _service.UpdateAsync(_model);
        }
        finally
        {
            // Sits in finally so the commands unlock even if UpdateAsync throws.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DecrementAsync()
    {
        if (IsBusy) return;

        IsBusy = true;
        try
        {
            // At zero nothing changes and no save is sent; for example, 1 becomes 0 and is saved,
            // and a further tap does nothing.
            if (Quantity > 0)
            {
                Quantity -= 1;
                _model.Quantity = Quantity;
                await _service.UpdateAsync(_model);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ToggleStapleAsync()
    {
        if (IsBusy) return;

        IsBusy = true;
        try
        {
            IsStaple = !IsStaple;
            _model.IsStaple = IsStaple;
            await _service.UpdateAsync(_model);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
