using LarderApp.Core.Models.Categories;
using LarderApp.Core.Models.Tags;

namespace LarderApp.MAUI.Services.Interfaces;

/// <summary>
/// A single row in the Categories/Tags admin list, with usage count for display.
/// </summary>
public record ManagedEntityRow(Guid Id, string Name, int UsageCount);
