/*
 * Sealed positional records carry inventory movement requests and a per-batch stock snapshot, with
 * optional trailing fields defaulting to null so callers may omit them.
 */
namespace BOMInventoryClient.Services
{
    /// <summary>入/出库请求 DTO（与服务端保持一致）。</summary>
    public sealed record InboundRequest(
        long PartId,
        int WarehouseId,
        string BatchNo,
        double Quantity,
        double? UnitCost = null,
        int? SupplierId = null,
        string? Remark = null,
        string? LocationCode = null);

    /// <summary>
    /// Outbound names the exact batch to draw from; RefType and RefId form an optional reference
    /// pair.
    /// </summary>
    public sealed record OutboundRequest(
        long PartId,
        int WarehouseId,
        string BatchNo,
        double Quantity,
        string? RefType = null,
        long? RefId = null,
        string? Remark = null);

    /// <summary>
    /// The record does not check that FromWarehouseId and ToWarehouseId differ.
    /// </summary>
    public sealed record TransferRequest(
        long PartId,
        int FromWarehouseId,
        int ToWarehouseId,
        string BatchNo,
        double Quantity,
        string? Remark = null);

    /// <summary>
    /// On-hand and locked quantities are separate fields, and Version travels with each batch.
    /// </summary>
    public sealed record InventoryBatchDto(
        int Id,
        long PartId,
        int WarehouseId,
        string BatchNo,
        double QuantityOnHand,
        double QuantityLocked,
        double? UnitCost,
        int Version);
}
