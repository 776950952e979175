namespace LarderApp.MAUI.Services.Interfaces;

/// <summary>
/// A single row in the Categories/Recipe Types admin list, with usage count for display.
/// </summary>
public record ManagedEntityRow(Guid Id, string Name, int UsageCount);
