namespace BOMInventoryClient.Services;

/// <summary>汇总供应商代码查询结果</summary>
public sealed record SupplierCodeBulkLookupResult(
    BulkLookupItem[] Items,
    int FoundCount);

/// <summary>单条查询结果</summary>
public sealed record BulkLookupItem(
    string SupplierCode,
    long PartId,
    string InternalCode);
