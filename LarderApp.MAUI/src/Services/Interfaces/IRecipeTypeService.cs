/*
 * Recipe type data access scoped by userId, with a count of the recipes that reference a type and
 * a name existence check.
 */
using LarderApp.Core.Models;

namespace LarderApp.MAUI.Services.Interfaces;

public interface IRecipeTypeService
{
    Task AddAsync(RecipeType recipeType);
    Task<int> CountReferencingRecipesAsync(Guid recipeTypeId, Guid userId);
    Task DeleteAsync(RecipeType recipeType);
    Task<bool> ExistsByNameAsync(string name, Guid userId, Guid? excludeId = null);
    Task<IEnumerable<RecipeType>> GetAllForUserAsync(Guid userId);
    /// <summary>
    /// The result type is nullable, unlike ICategoryService.GetByIdAsync.
    /// </summary>
    Task<RecipeType?> GetByIdAsync(Guid id, Guid userId);
    Task UpdateAsync(RecipeType recipeType);
}
