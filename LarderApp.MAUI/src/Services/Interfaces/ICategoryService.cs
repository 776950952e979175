/*
 * Category data access for one user at a time: each lookup, name check and reference count takes
 * the userId along with the id or name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LarderApp.Core.Models;

namespace LarderApp.MAUI.Services.Interfaces;

public interface ICategoryService
{
    Task AddAsync(Category category);
    Task<int> CountReferencingInventoryItemsAsync(Guid categoryId, Guid userId);
    Task DeleteAsync(Category category);
    /// <summary>
    /// The excludeId parameter is optional and defaults to null.
    /// </summary>
    Task<bool> ExistsByNameAsync(string name, Guid userId, Guid? excludeId = null);
    Task<IEnumerable<Category>> GetAllForUserAsync(Guid userId);
    Task<Category> GetByIdAsync(Guid id, Guid userId);
    Task UpdateAsync(Category category);
}
