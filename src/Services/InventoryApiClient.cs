/*
 * Declares records and a Refit interface for listing inventory rows, searching part candidates by
 * a code query, and updating stock quantities. The search sends its text as the q query parameter.
 * It also accepts a cancellation token, which Refit passes to the HTTP send. The quantity update
 * returns the raw response, so a failure comes back as a status instead of an exception.
 */
using System.Threading;
using System.Threading.Tasks;
using Refit;

namespace BOMInventoryClient.Services;

#region Dtos
public sealed record WebInventoryListResponse(WebInventoryDto[] Items);

public sealed record WebInventoryDto(
    int Id,
    string PartNumber,
    string DisplayPartNumber,
    string? PartDescription,
    int SafetyStockQty,
    int Quantity,
    string? PartRemark,
    int ManufacturerId,
    string? ManufacturerName,
    string? ManufacturerDisplayName,
    string? ManufacturerKeyPartNumber,
    string? ManufacturerKeyPartDescription,
    string CanonicalItemUid,
    string? Mpn,
    int FifoTotalQty,
    int BomMatchedQty,
    int BomReferencedQty,
    int InventoryTotalQty,
    int VariancePickFifo,
    int VarianceFifoBom,
    int VariancePickBom,
    bool IsShortageWarning);

/// <summary>
/// Both fields default to null, so a caller can set only Quantity or only SafetyStockQty. Whether a
/// null field is sent at all depends on the Refit serializer settings.
/// </summary>
public sealed record WebInventoryQuantityUpdateRequest(
    int? Quantity = null,
    int? SafetyStockQty = null);

public sealed record WebCodeSearchCandidateListResponse(WebCodeSearchCandidateDto[] Items);

public sealed record WebCodeSearchCandidateDto(
    int Id,
    string PartNumber,
    string? PartDescription,
    int Quantity,
    int SafetyStockQty,
    string? PartRemark,
    int ManufacturerId,
    string Category,
    string? ManufacturerName,
    string? ManufacturerDisplayName,
    string? ManufacturerKeyPartNumber,
    string? ManufacturerKeyPartDescription,
    string CanonicalItemUid,
    string? Mpn,
    string MatchedValue,
    string MatchedLabel,
    bool RefDesMasked);
#endregion

[Headers("Authorization: Bearer")]
public interface IInventoryApiClient
{
    [Get("/api/web/inventory")]
    Task<WebInventoryListResponse> GetInventoryAsync();

    [Get("/api/web/inventory/search")]
    Task<WebCodeSearchCandidateListResponse> SearchCandidatesAsync(
        [AliasAs("q")] string query,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The id fills the {id} route segment that picks the inventory row.
    /// </summary>
    [Put("/api/web/inventory/{id}/quantity")]
    Task<IApiResponse<object>> UpdateQuantityAsync(
        int id,
        [Body] WebInventoryQuantityUpdateRequest request,
        CancellationToken cancellationToken = default);
}
