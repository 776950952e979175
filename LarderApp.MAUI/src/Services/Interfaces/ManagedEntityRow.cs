namespace LarderApp.MAUI.Services.Interfaces;

/// <summary>
/// A single row in the Categories/Tags admin list, with usage count for display.
/// </summary>
public record ManagedEntityRow(Guid Id, string Name, int UsageCount);
