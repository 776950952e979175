/*
 * Adapts recipe types to the generic managed-entity interface, covering listing, usage lookup,
 * name checks, add, rename, delete and reassignment. Reads, writes, counts and name checks go to
 * the recipe-type service. Looking up the names of recipes that use a type, and moving recipes to
 * another type, go to the recipe service. Rename and delete first re-read the record by id and
 * user, and do nothing if it is not found.
 */
using LarderApp.MAUI.Services.Interfaces;

namespace LarderApp.MAUI.Services;

/// <summary>
/// Recipe-Type implementation of <see cref="IManagedEntityAdapter"/>. Uses the recipe-type
/// service for listing, naming and deletion, and the recipe service for usage names and
/// reassignment, forwarding each call to the appropriate method.
/// </summary>
public class RecipeTypeManagementAdapter : IManagedEntityAdapter
{
    private readonly IRecipeTypeService _recipeTypeService;
    private readonly IRecipeService _recipeService;

    public RecipeTypeManagementAdapter(
        IRecipeTypeService recipeTypeService,
        IRecipeService recipeService)
    {
        _recipeTypeService = recipeTypeService;
        _recipeService = recipeService;
    }

    public string EntityLabel => "Recipe Type";
    public string EntityLabelPlural => "Recipe Types";
    public string UsageLabelPlural => "recipes";

    /// <summary>
    /// Types are sorted by name case-insensitively before counting. The count call is awaited once
    /// per type in sequence, so a list of n types issues n count queries one after another.
    /// </summary>
    public async Task<List<ManagedEntityRow>> GetAllAsync(Guid userId)
    {
        var recipeTypes = await _recipeTypeService.GetAllForUserAsync(userId);
        var rows = new List<ManagedEntityRow>();
        foreach (var recipeType in recipeTypes.OrderBy(rt => rt.Name, StringComparer.OrdinalIgnoreCase))
        {
            var usageCount = await _recipeTypeService.CountReferencingRecipesAsync(recipeType.Id, userId);
            rows.Add(new ManagedEntityRow(recipeType.Id, recipeType.Name, usageCount));
        }
        return rows;
    }

    public async Task<List<string>> GetUsageNamesAsync(Guid entityId, Guid userId)
    {
        // The type id is passed as the third search argument, with null as the second. The
        // resulting recipe names are sorted case-insensitively.
        var recipes = await _recipeService.SearchAsync(userId, null, entityId);
        return recipes.Select(r => r.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public Task<bool> ExistsByNameAsync(string name, Guid userId, Guid? excludeId) =>
        _recipeTypeService.ExistsByNameAsync(name, userId, excludeId);

    /// <summary>
    /// Each new type gets a fresh Guid and is bound to the given user. No duplicate-name check
    /// happens here.
    /// </summary>
    public Task AddAsync(string name, Guid userId) =>
        _recipeTypeService.AddAsync(new LarderApp.Core.Models.RecipeType
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            Name = name
        });

    public async Task RenameAsync(Guid id, string newName, Guid userId)
    {
        var recipeType = await _recipeTypeService.GetByIdAsync(id, userId);
        if (recipeType == null)
            return;
        recipeType.Name = newName;
        await _recipeTypeService.UpdateAsync(recipeType);
    }

    public async Task DeleteAsync(Guid id, Guid userId)
    {
        var recipeType = await _recipeTypeService.GetByIdAsync(id, userId);
        if (recipeType != null)
            await _recipeTypeService.DeleteAsync(recipeType);
    }

    public Task ReassignAsync(Guid fromId, Guid toId, Guid userId) =>
        _recipeService.ReassignRecipeTypeAsync(fromId, toId, userId);
}
