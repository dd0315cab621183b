/*
 * Immutable records shaping BOM list results and the create and update payloads for BOMs and their
 * items.
 */
namespace BOMInventoryClient.Services;

public sealed record BomListResponse(BomDto[] Items, int Total, int Page, int PageSize);

/// <summary>
/// Only the last five parameters have defaults, so callers must still pass the three nullable ids,
/// Quantity and ReferenceDesignator, even as null.
/// </summary>
public sealed record BomItemCreateRequest(
    long? ParentItemId,
    long? PartId,
    long? ChildBomId,
    double Quantity,
    string? ReferenceDesignator,
    int SortOrder = 0,
    string FitType = "fit",
    string? Remark = null,
    string? DnfReason = null,
    bool IsOptional = false);

public sealed record BomUpdateRequest(
    string? ProductName,
    string? ProductPn,
    string? CategoryCode,
    string? Description,
    int? VersionMajor,
    int? VersionMinor);

public sealed record BomItemUpdateRequest(
    long? PartId,
    long? ChildBomId,
    double? Quantity,
    string? ReferenceDesignator,
    int? SortOrder,
    string? Remark,
    string? FitType,
    string? DnfReason,
    bool? IsOptional);
