namespace BOMInventoryClient.Services;

/// <summary>
/// 流水分页响应 DTO：对应 QueryTransactionsAsync 返回的元组（Items + Total）。
/// </summary>
/// <param name="Items">当前页的流水记录数组。</param>
/// <param name="Total">总记录数（不受分页参数影响）。</param>
/// <param name="Page">当前页码（1 起始）。</param>
/// <param name="PageSize">当前每页条数。</param>
public sealed record TransactionPageResponse(
    InventoryTransactionDto[] Items,
    int Total,
    int Page,
    int PageSize);
