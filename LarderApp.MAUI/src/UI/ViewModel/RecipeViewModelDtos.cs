using LarderApp.Core.Models;

namespace LarderApp.MAUI.UI.ViewModel;

/// <summary>
/// Result of the filter modal - says which search/filter to apply.
/// </summary>
/// <param name="SearchText">Text search (name/description).</param>
/// <param name="TypeId">Sub-category filter; null = no filter.</param>
/// <param name="TypeName">Display name for the type (for header).</param>
/// <param name="SortOrder">How to order results.</param>
public sealed record RecipeFilterResult(
    string? SearchText,
    Guid? TypeId,
    string? TypeName,
    RecipeSortOrder SortOrder = RecipeSortOrder.LastModifiedDescending);

/// <summary>
/// One row in the recipe's ingredient popup: name, amount display, available or not, why, and whether it's a pint/oz mismatch.
/// </summary>
/// <param name="IngredientName">The name of the ingredient the check refers to.</param>
/// <param name="AmountDisplay">The amount display of the ingredient.</param>
/// <param name="IsAvailable">Whether the ingredient is available.</param>
/// <param name="Status">The availability status of the ingredient.</param>
/// <param name="IsUnitMismatch">Whether the stock unit and recipe unit are different in the same unit group.</param>
public sealed record RecipeIngredientDetailRow(
    string IngredientName,
    string AmountDisplay,
    bool IsAvailable,
    IngredientAvailabilityStatus Status,
    bool IsUnitMismatch);
