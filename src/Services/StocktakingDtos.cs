using System;

namespace BOMInventoryClient.Services;

// ========== 盘点管理 DTO ==========

public sealed record StocktakingPageResponse(
    StocktakingDto[] Items, int Total, int Page, int PageSize);

/// <summary>
/// Items defaults to null, so list responses can leave out line items; the counts ItemCount,
/// CountedCount and DiffCount are carried separately and do not depend on Items being filled.
/// </summary>
public sealed record StocktakingDto(
    long    Id,
    string  StocktakingNo,
    int     WarehouseId,
    string  WarehouseName,
    string  WarehouseCode,
    string  Status,
    long?   CreatedBy,
    string  CreatedByName,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    string? Remark,
    DateTimeOffset CreatedAt,
    int     ItemCount,
    int     CountedCount,
    int     DiffCount,
    StocktakingItemDto[] Items = null);

/// <summary>
/// ActualQty and Diff stay null until the line is counted, so a missing count never reads as zero.
/// </summary>
public sealed record StocktakingItemDto(
    long    Id,
    long    StocktakingId,
    long    PartId,
    long?   BatchId,
    string? BatchNo,
    string? PartCode,
    string? PartName,
    string? PartSpec,
    string? PartUnit,
    double  SystemQty,
    double? ActualQty,
    double? Diff,
    string? Remark);

/// <summary>
/// 新建盘点单请求
/// </summary>
public sealed record StocktakingCreateRequest(int WarehouseId, string? Remark = null);

/// <summary>
/// 单条盘点明细的保存内容
/// </summary>
public sealed record StocktakingItemSaveRequest(long? ItemId, long? PartId, string BatchNo, double? ActualQty, string? Remark);

/// <summary>
/// 批量保存盘点明细请求
/// </summary>
public sealed record StocktakingItemsSaveRequest(StocktakingItemSaveRequest[] Items);
