namespace LarderApp.MAUI.Services.Interfaces;

/// <summary>
/// Adapts one kind of named entity (categories, recipe types) for a shared management page.
/// All members are user-scoped.
/// </summary>
public interface IManagedEntityAdapter
{
    /// <summary>
    /// Singular and plural labels let one page show either categories or recipe types.
    /// </summary>
    string EntityLabel { get; }
    string EntityLabelPlural { get; }
    string UsageLabelPlural { get; }

    Task<List<ManagedEntityRow>> GetAllAsync(Guid userId);

    /// <summary>
    /// Names of the records that still use this entity, shown before a delete or reassign.
    /// </summary>
    Task<List<string>> GetUsageNamesAsync(Guid entityId, Guid userId);

    Task<bool> ExistsByNameAsync(string name, Guid userId, Guid? excludeId);

    Task AddAsync(string name, Guid userId);

    Task RenameAsync(Guid id, string newName, Guid userId);

    Task DeleteAsync(Guid id, Guid userId);

    /// <summary>
    /// Moves every use of fromId to toId so that fromId can then be deleted.
    /// </summary>
    Task ReassignAsync(Guid fromId, Guid toId, Guid userId);
}
