/*
 * Inventory item data access scoped by userId, covering add, update and delete, a name existence
 * check, a name-and-category search, and a count of the recipe ingredients that reference an item.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LarderApp.Core.Models;

namespace LarderApp.MAUI.Services.Interfaces;

public interface IInventoryItemService
{
    Task AddAsync(InventoryItem inventoryItem);
    Task<int> CountReferencingRecipeIngredientsAsync(Guid inventoryItemId, Guid userId);
    Task DeleteAsync(InventoryItem inventoryItem);
    Task<bool> ExistsByNameAsync(string name, Guid userId, Guid? excludeId = null);
    Task<IEnumerable<InventoryItem>> GetAllForUserAsync(Guid userId);
    Task<InventoryItem> GetByIdAsync(Guid id, Guid userId);
    Task UpdateAsync(InventoryItem inventoryItem);
    /// <summary>
    /// Both filters are nullable, so a call can pass a name fragment, a category, both or neither.
    /// </summary>
    Task<IEnumerable<InventoryItem>> SearchAsync(Guid userId, string? nameContains, Guid? categoryId);
    /// <summary>
    /// Bulk-reassigns every one of <paramref name="userId"/>'s inventory items in
    /// <paramref name="fromCategoryId"/> to <paramref name="toCategoryId"/>.
    /// </summary>
    Task ReassignCategoryAsync(Guid fromCategoryId, Guid toCategoryId, Guid userId);
}
