/*
 * Record types that carry part data: full part entries with their codes, one page of parts with
 * paging counts, the fields for creating a part, and dictionary entries.
 */
namespace BOMInventoryClient.Services;

// ─── DTO ───────────────────────────────────────────────────────────────────

public sealed record PartDto(
    long Id,
    string InternalCode,
    string? ManufacturerPn,
    string? Manufacturer,
    string? Package,
    string? PartTypeCode,
    string? Description,
    string Unit,
    double? SafetyStock,
    int? CategoryId,
    double? LastPrice,
    PartCodeDto[] Codes,
    double? UnitPrice = null);

public sealed record PartListResponse(
    PartDto[] Items,
    int Total,
    int Page,
    int PageSize);

/// <summary>
/// Unlike PartDto, this carries no Id and no Codes; callers that omit Unit get the default shown,
/// and the other trailing fields default to null.
/// </summary>
public sealed record PartCreateRequest(
    string InternalCode,
    string? ManufacturerPn,
    string? Manufacturer,
    string? Package,
    string? Description,
    string Unit = "个",
    double? SafetyStock = null,
    int? CategoryId = null,
    double? UnitPrice = null,
    string? PartTypeCode = null);

/// <summary>
/// RefCount is 0 whenever a caller does not supply it.
/// </summary>
public sealed record DictItemDto(
    string Code,
    string Name,
    string[] Aliases,
    int SortOrder,
    bool IsSystem,
    bool IsActive,
    int RefCount = 0);
