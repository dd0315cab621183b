namespace BOMInventoryClient.Services;

/// <summary>
/// IsActive defaults to true, so a supplier is created active unless the caller passes false.
/// </summary>
public sealed record SupplierCreateRequest(string Code, string Name, string ShortName, string ContactPerson, string ContactPhone, string ContactEmail, string Address, string BankAccount, string Website, string Remark, bool IsActive = true);

/// <summary>
/// 供应商档案
/// </summary>
public sealed record SupplierDto(
    int Id,
    string Code,
    string Name,
    string? ShortName,
    string? ContactPerson,
    string? ContactPhone,
    string? ContactEmail,
    string? Address,
    string? BankAccount,
    string? Website,
    string? Remark,
    bool IsActive);

/// <summary>
/// 供应商分页列表响应
/// </summary>
public sealed record SupplierListResponse(
    SupplierDto[] Items,
    int Total,
    int Page,
    int PageSize);
