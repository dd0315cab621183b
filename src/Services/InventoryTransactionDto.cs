namespace BOMInventoryClient.Services;

/// <summary>
/// 库存流水响应 DTO：对应 InventoryService 返回的库存流水元组。
/// 客户端反序列化 /api/inventory/transactions 响应用，每个字段与服务端流水表列一一对应。
/// </summary>
/// <param name="Id">流水主键。</param>
/// <param name="TransactionNo">流水号。</param>
/// <param name="TxnType">流水类型：入库 / 出库 / 调拨 / 盘点 / 退货。</param>
/// <param name="PartId">物料 ID（与 part 表 part_id 主键对齐）。</param>
/// <param name="PartCode">物料编码。</param>
/// <param name="PartName">物料名称。</param>
/// <param name="PartSpec">规格型号快照。</param>
/// <param name="PartUnit">计量单位快照。</param>
/// <param name="BatchNo">批号，可能为 null。</param>
/// <param name="UnitCost">单位成本快照，可能为 null。</param>
/// <param name="FromWarehouseId">来源仓库 ID，可能为 null（如入库无来源）。</param>
/// <param name="FromWarehouseName">来源仓库名称快照，可能为 null。</param>
/// <param name="ToWarehouseId">目标仓库 ID，可能为 null（如出库无目标）。</param>
/// <param name="ToWarehouseName">目标仓库名称快照，可能为 null。</param>
/// <param name="Quantity">数量（按业务方向为正）。</param>
/// <param name="OperatorId">操作员 ID，可能为 null。</param>
/// <param name="OperatorName">操作员显示名快照，可能为 null。</param>
/// <param name="Remark">备注，可能为 null。</param>
/// <param name="CreatedAt">创建时间（带偏移时区）。</param>
public sealed record InventoryTransactionDto(
    long Id,
    string TransactionNo,
    string TxnType,
    long PartId,
    string PartCode,
    string PartName,
    string PartSpec,
    string PartUnit,
    string? BatchNo,
    double? UnitCost,
    long? FromWarehouseId,
    string? FromWarehouseName,
    long? ToWarehouseId,
    string? ToWarehouseName,
    double Quantity,
    long? OperatorId,
    string? OperatorName,
    string? Remark,
    DateTimeOffset CreatedAt);
