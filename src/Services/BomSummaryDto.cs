/*
 * Immutable BOM summary record pairing aggregate counts with its per-item summary rows.
 */
namespace BOMInventoryClient.Services;

public sealed record BomSummaryDto(long BomId, string BomCode, string ProductName, int TotalItems, double TotalQuantity, int DistinctParts, int DnfCount, BomSummaryItemDto[] Items);
