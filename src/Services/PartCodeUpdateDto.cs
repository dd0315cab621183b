/*
 * Update payload for a part code, where IsPrimary may be left null.
 */
namespace BOMInventoryClient.Services;

public sealed record PartCodeUpdateDto(
    string Code,
    string CodeType,
    bool? IsPrimary);
