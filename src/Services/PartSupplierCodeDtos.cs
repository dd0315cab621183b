/*
 * Immutable records for part-to-supplier code data: a stored mapping, a list wrapper, create and
 * update payloads, and single and bulk lookup requests with their results.
 */
using System;

namespace BOMInventoryClient.Services;

public sealed record PartSupplierCodeDto(
    long Id,
    long PartId,
    int SupplierId,
    string SupplierCode,
    int OrgId,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

public sealed record PartSupplierCodeListResponse(PartSupplierCodeDto[] Items);

public sealed record PartSupplierCodeCreateRequest(
    long PartId,
    int SupplierId,
    string SupplierCode);

public sealed record PartSupplierCodeUpdateRequest(string SupplierCode);

public sealed record SupplierCodeLookupRequest(
    int SupplierId,
    string SupplierCode);

/// <summary>
/// Every code in Codes is looked up under the same SupplierId.
/// </summary>
public sealed record SupplierCodeBulkLookupRequest(
    int SupplierId,
    string[] Codes);

/// <summary>
/// Found reports whether a match exists; the other fields are nullable, so they may be null.
/// </summary>
public sealed record SupplierCodeLookupResult(
    bool Found,
    long? PartId,
    string? SupplierCode,
    string? InternalCode,
    string? ManufacturerPn);

/// <summary>汇总供应商代码查询结果</summary>
public sealed record SupplierCodeBulkLookupResult(
    BulkLookupItem[] Items,
    int FoundCount);

/// <summary>单条查询结果</summary>
public sealed record BulkLookupItem(
    string SupplierCode,
    long PartId,
    string InternalCode);
