/*
 * The stored rows of the larder. Categories and recipe types label inventory items and recipes.
 * Recipes own their ingredients and steps through RecipeId. Each ingredient points at an inventory
 * item through InventoryItemId. Every row carries its own SyncStatus and LastModifiedUtc, so each
 * one is tracked and pushed separately, including a recipe's child rows.
 */
using LarderApp.Core.Interfaces;

namespace LarderApp.Core.Models;

public class Category : ISyncableEntity
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsSystemDefault { get; set; }
    public SyncStatus SyncStatus { get; set; }
    public DateTime LastModifiedUtc { get; set; }
}

public class RecipeType : ISyncableEntity
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsSystemDefault { get; set; }
    public SyncStatus SyncStatus { get; set; }
    public DateTime LastModifiedUtc { get; set; }
}

public class InventoryItem : ISyncableEntity
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid CategoryId { get; set; }
    /// <summary>
    /// The navigation may be null even when CategoryId is set; the report then sorts the item under
    /// "Uncategorized", and the ingredient form clears it on save.
    /// </summary>
    public Category? Category { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Counted in UnitOfMeasure. Evaluate treats 0 or less as Missing, although the ingredient form
    /// allows 0.
    /// </summary>
    public decimal Quantity { get; set; }
    public UoM UnitOfMeasure { get; set; }
    public bool IsStaple { get; set; }
    /// <summary>
    /// The ingredient form sets this once, to UTC now, when it adds the item.
    /// </summary>
    public DateTime DateAdded { get; set; }
    public string? Notes { get; set; }
    public SyncStatus SyncStatus { get; set; }
    public DateTime LastModifiedUtc { get; set; }
}

public class Recipe : ISyncableEntity
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid TypeId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public int Servings { get; set; }
    public bool IsSystemDefault { get; set; }
    /// <summary>
    /// Both lists start empty rather than null, so code can enumerate them without checks.
    /// </summary>
    public List<RecipeIngredient> Ingredients { get; set; } = new();
    public List<RecipeStep> Steps { get; set; } = new();
    public SyncStatus SyncStatus { get; set; }
    public DateTime LastModifiedUtc { get; set; }
}

public class RecipeIngredient : ISyncableEntity
{
    public Guid Id { get; set; }
    public Guid RecipeId { get; set; }
    public Guid InventoryItemId { get; set; }
    /// <summary>
    /// Counted in this row's own unit, which may differ from the inventory item's; Evaluate
    /// converts both before comparing.
    /// </summary>
    public decimal Quantity { get; set; }
    public UoM UnitOfMeasure { get; set; }
    public bool IsMainIngredient { get; set; }
    public SyncStatus SyncStatus { get; set; }
    public DateTime LastModifiedUtc { get; set; }
}

public class RecipeStep : ISyncableEntity
{
    public Guid Id { get; set; }
    public Guid RecipeId { get; set; }
    public int StepNumber { get; set; }
    public string Text { get; set; } = string.Empty;
    public SyncStatus SyncStatus { get; set; }
    public DateTime LastModifiedUtc { get; set; }
}
