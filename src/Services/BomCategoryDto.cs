/*
 * Immutable BOM category record whose IsSystem flag defaults to false when omitted.
 */
namespace BOMInventoryClient.Services;

public sealed record BomCategoryDto(string Code, string Name, bool IsSystem = false);
