/*
 * Immutable records for supplier part prices: one price entry, a paged list of entries with their
 * total count, and the body for creating an entry.
 */
namespace BOMInventoryClient.Services;

/// <summary>
/// EffectiveDate stays a plain string, while CreatedAt is a typed timestamp.
/// </summary>
public sealed record PartPriceDto(long Id, long PartId, int SupplierId, string SupplierName, string SupplierCode, double Price, string Currency, string EffectiveDate, string Remark, DateTimeOffset CreatedAt);
public sealed record PartPriceListResponse(PartPriceDto[] Items, int Total, int Page, int PageSize);
public sealed record PartPriceCreateRequest(int SupplierId, double Price, string Currency, string EffectiveDate, string Remark);
