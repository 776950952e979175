/*
 * Enumerations shared by the models: each row's sync state, the units a quantity can be in, and an
 * ingredient's availability verdict.
 */
namespace LarderApp.Core.Models;

public enum SyncStatus
{
    Synced,
    PendingCreate,
    PendingUpdate,
    PendingDelete,
    Conflict
}

public enum UoM
{
    EA,
    g,
    kg,
    L,
    mL,
    oz,
    lb,
    cup,
    tbsp,
    tsp,
    fl_oz,
    pt,
    qt,
    gal
}

public enum IngredientAvailabilityStatus
{
    Available,
    Insufficient,
    Missing,
    Ignored
}
