namespace BOMInventoryClient.Services;

/// <summary>
/// 导入到货响应 DTO：对应 InventoryService.ImportFromReceiveExcelAsync 返回的 ImportResult 类型，
/// 客户端反序列化 /imports/receive-excel 响应用。
/// </summary>
/// <param name="Total">Excel 中匹配到的数据行总数。</param>
/// <param name="Imported">实际写入库存流水的行数。</param>
/// <param name="Skipped">因 PO 校验失败/去重跳过的行数。</param>
/// <param name="Errors">行级错误语义原文数组。</param>
/// <param name="CreatedParts">本次导入自动新建物料档案的条数。</param>
/// <param name="NewDictItems">自动新建字典项显示值数组，便于导入完成提示。</param>
public sealed record ImportResultDto(
    int Total,
    int Imported,
    int Skipped,
    string[] Errors,
    int CreatedParts = 0,
    string[]? NewDictItems = null);
