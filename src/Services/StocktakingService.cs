// ------------------------------------------- х╫хо -------------------------------------------
namespace BOMInventoryClient.Services
{
    /// <summary>
    /// ═з║и┤┤╜и┐м╙о╠Ш
    /// </summary>
    public sealed record StocktakingCreateRequest(int WarehouseId, string? Remark = null);

    /// <summary>
    /// ╒√╟╠├╒║х╧р╗п╗≈
    /// </summary>
    public sealed record StocktakingItemSaveRequest(long? ItemId, long? PartId, string BatchNo, double? ActualQty, string? Remark);

    /// <summary>
    /// ┴┐▒с╚▄╒л╒⌡╟╠├╒║х╧р
    /// </summary>
    public sealed record StocktakingItemsSaveRequest(StocktakingItemSaveRequest[] Items);

    /// <summary>
    /// ╙жжэ╖╒╪ё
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
    /// ╙жжэ╖╒╪╗╥м╦╜б╠ї
    /// </summary>
    public sealed record SupplierListResponse(
        SupplierDto[] Items,
        int Total,
        int Page,
        int PageSize);
}
