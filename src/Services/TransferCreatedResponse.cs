namespace BOMInventoryClient.Services;

/// <summary>
/// 调拨创建响应 DTO：对应 CreateTransferAsync 返回的匿名对象 new { id, transactionNo, txnType, quantity, createdAt }。
/// 不包含 operatorId/operatorName/partSnapshot，因为它们由服务端按登录员工注入或快照解析得到。
/// </summary>
/// <param name="Id">创建的流水记录主键。</param>
/// <param name="TransactionNo">服务端生成的调拨流水号。</param>
/// <param name="TxnType">流水类型，调拨时固定为 "transfer"。</param>
/// <param name="Quantity">调拨数量（正数）。</param>
/// <param name="CreatedAt">流水创建时间戳（带偏移时区）。</param>
public sealed record TransferCreatedResponse(
    long Id,
    string TransactionNo,
    string TxnType,
    double Quantity,
    DateTimeOffset CreatedAt);
