namespace BOMInventoryClient.Services;

/// <summary>
/// Wire-side representation of a part_codes row.
/// </summary>
public sealed record PartCodeDto(
    int Id,
    string Code,
    string CodeType,
    bool IsPrimary);
