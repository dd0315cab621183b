/*
 * Immutable records, compared by value, that describe part batches held in warehouses, a paged
 * list of those batches, and the warehouses themselves.
 */
using System;

namespace BOMInventoryClient.Services;

/// <summary>
/// Client-side batch/warehouse DTOs.
/// </summary>
public sealed record BatchDto(
    long Id,
    long PartId,
    int WarehouseId,
    string BatchNo,
    string LocationCode,
    double QuantityOnHand,
    double QuantityLocked,
    double? UnitCost,
    int? SupplierId,
    DateTimeOffset? ReceivedAt,
    int Version);

/// <summary>
/// Items holds a single page of batches, and Total, Page and PageSize describe where that page
/// sits.
/// </summary>
public sealed record BatchPageResponse(
    BatchDto[] Items,
    int Total,
    int Page,
    int PageSize);

public sealed record WarehouseDto(
    int Id,
    string Code,
    string Name,
    string? Location,
    bool IsActive);
