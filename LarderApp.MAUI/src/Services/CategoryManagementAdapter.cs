/*
 * Presents the user's categories through a generic management contract: a sorted list with usage
 * counts, name checks, add, rename, delete and moving items between categories. Category reads and
 * writes go through the category service. Item names and reassignment go through the inventory
 * item service. Rename and delete look the category up again by id and user first.
 */
using LarderApp.MAUI.Services.Interfaces;

namespace LarderApp.MAUI.Services;

/// <summary>
/// Adapts <see cref="ICategoryService"/> + inventory-item lookups into the generic
/// <see cref="IManagedEntityAdapter"/> contract.
/// </summary>
public class CategoryManagementAdapter : IManagedEntityAdapter
{
    private readonly ICategoryService _categoryService;
    private readonly IInventoryItemService _inventoryItemService;

    public CategoryManagementAdapter(
        ICategoryService categoryService,
        IInventoryItemService inventoryItemService)
    {
        _categoryService = categoryService;
        _inventoryItemService = inventoryItemService;
    }

    public string EntityLabel => "Category";
    public string EntityLabelPlural => "Categories";
    public string UsageLabelPlural => "ingredients";

    public async Task<List<ManagedEntityRow>> GetAllAsync(Guid userId)
    {
        var categories = await _categoryService.GetAllForUserAsync(userId);

        var rows = new List<ManagedEntityRow>();
        // Sorted by name ignoring case, so "apple", "Bread", "cherry" keep that order. Each count
        // is awaited in turn, so five categories make six service calls.
        foreach (var category in categories.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
        {
            var usageCount = await _categoryService.CountReferencingInventoryItemsAsync(category.Id, userId);
            rows.Add(new ManagedEntityRow(category.Id, category.Name, usageCount));
        }

        return rows;
    }

    public async Task<List<string>> GetUsageNamesAsync(Guid entityId, Guid userId)
    {
        // The second argument is null and the category id is the third. Only the names of the
        // returned items are kept, sorted ignoring case.
        var items = await _inventoryItemService.SearchAsync(
            userId,
            null,
            entityId);

        return items
            .Select(i => i.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public Task<bool> ExistsByNameAsync(string name, Guid userId, Guid? excludeId)
        => _categoryService.ExistsByNameAsync(name, userId, excludeId);

    /// <summary>
    /// The id is generated here and the name is stored as given. No duplicate check happens in this
    /// method; ExistsByNameAsync is separate.
    /// </summary>
    public Task AddAsync(string name, Guid userId)
        => _categoryService.AddAsync(new LarderApp.Core.Models.Category
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            Name = name
        });

    public async Task RenameAsync(Guid id, string newName, Guid userId)
    {
        var category = await _categoryService.GetByIdAsync(id, userId);
        // Null covers a missing id, another user's id, or a category pending delete. The call then
        // returns without error and nothing is written.
        if (category is null)
            return;

        category.Name = newName;
        await _categoryService.UpdateAsync(category);
    }

    public async Task DeleteAsync(Guid id, Guid userId)
    {
        var category = await _categoryService.GetByIdAsync(id, userId);
        if (category is null)
            return;

        await _categoryService.DeleteAsync(category);
    }

    public Task ReassignAsync(Guid fromId, Guid toId, Guid userId)
        => _inventoryItemService.ReassignCategoryAsync(fromId, toId, userId);
}
