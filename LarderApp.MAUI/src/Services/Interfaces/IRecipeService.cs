using LarderApp.Core.Models;

namespace LarderApp.MAUI.Services.Interfaces;

public interface IRecipeService
{
    Task AddAsync(Recipe recipe);
    Task DeleteAsync(Recipe recipe);
    /// <summary>
    /// excludeId lets a recipe keep its own name when being edited.
    /// </summary>
    Task<bool> ExistsByNameAsync(string name, Guid userId, Guid? excludeId = null);
    Task<IEnumerable<Recipe>> GetAllForUserAsync(Guid userId);
    /// <summary>
    /// Null when no recipe with this id belongs to userId.
    /// </summary>
    Task<Recipe?> GetByIdAsync(Guid id, Guid userId);
    Task UpdateAsync(Recipe recipe);
    Task<IEnumerable<Recipe>> SearchAsync(Guid userId, string? nameContains, Guid? typeId);

    /// <summary>
    /// Bulk-reassigns every one of <paramref name="userId"/>'s recipes in
    /// <paramref name="fromTypeId"/> to <paramref name="toTypeId"/>.
    /// </summary>
    Task ReassignRecipeTypeAsync(Guid fromTypeId, Guid toTypeId, Guid userId);
}
