/*
 * Declares records and a Refit interface for production plan lines and for comparing planned
 * material needs against a current BOM. Every method except the planner list returns a response
 * wrapper, so a failed status reaches the caller without an exception. Create, update and delete
 * expose only the status. The produced-quantity, diff and import calls also carry a typed body.
 */
using Refit;

namespace BOMInventoryClient.Services;

#region Dtos
public sealed record WebProductionPlannerListResponse(WebProductionPlannerDto[] Items);

public sealed record WebProductionPlannerDto(
    int Id,
    string AssyModelCode,
    string Color,
    int PlanQty,
    int ProducedQty,
    int RemainingQty,
    string BomVersion,
    string? ProductionLot,
    string CreatedDate);

public sealed record WebProductionPlannerCreateRequest(
    string AssyModelCode,
    string? Color,
    int PlanQty,
    string BomVersion,
    string? ProductionLot);

/// <summary>
/// Unlike create, update also sends Date and ProducedQty and requires Color. The date travels as a
/// plain string.
/// </summary>
public sealed record WebProductionPlannerUpdateRequest(
    string Date,
    string AssyModelCode,
    string Color,
    int PlanQty,
    int ProducedQty,
    string BomVersion,
    string? ProductionLot);

public sealed record WebProductionProducedQtyUpdateRequest(
    int LineId,
    int ProducedQty);

public sealed record WebProductionBomDiffResponse(
    bool HasPlannerMatch,
    int MaterialNeedRows,
    int CurrentBomRows,
    int SharedItemCount,
    int MissingCurrentCount,
    int ExtraCurrentCount,
    WebProductionBomDiffRowDto[] Rows);

public sealed record WebProductionBomDiffRowDto(
    string Status,
    string CanonicalItemUid,
    string PartNumber,
    string? ManufacturerName,
    string? PartDescription,
    int TotalQtyNeeded,
    int CurrentQuantity,
    int MissingQty);

public sealed record WebProductionBomDiffCurrentImportRequest(string OriginalFilename);

public sealed record WebProductionBomDiffCurrentImportResponse(
    bool Success,
    string Message,
    int ImportedCount,
    int SkippedCount);
#endregion

[Headers("Authorization: Bearer")]
public interface IProductionApiClient
{
    [Get("/api/web/production/planner")]
    Task<WebProductionPlannerListResponse> GetPlannerAsync();

    [Post("/api/web/production/planner")]
    Task<IApiResponse<object>> CreateAsync([Body] WebProductionPlannerCreateRequest request);

    [Put("/api/web/production/planner/{id}")]
    Task<IApiResponse<object>> UpdateAsync(int id, [Body] WebProductionPlannerUpdateRequest request);

    [Post("/api/web/production/planner/{id}/produced-qty")]
    Task<ApiResponse<WebProductionPlannerDto>> UpdateProducedQtyAsync(
        int id,
        [Body] WebProductionProducedQtyUpdateRequest request);

    [Delete("/api/web/production/planner/{id}")]
    Task<IApiResponse<object>> DeleteAsync(int id);

    /// <summary>
    /// When lineId is null, Refit leaves the lineId query parameter out of the URL.
    /// </summary>
    [Get("/api/web/production/bom-diff")]
    Task<ApiResponse<WebProductionBomDiffResponse>> GetBomDiffAsync(
        [AliasAs("lineId")] int? lineId = null);

    /// <summary>
    /// The file and the original filename travel as two fields of one multipart form, named
    /// excelFile and originalFilename.
    /// </summary>
    [Multipart]
    [Post("/api/web/production/bom-diff/current/import")]
    Task<ApiResponse<WebProductionBomDiffCurrentImportResponse>> ImportCurrentBomDiffExcelAsync(
        [AliasAs("excelFile")] StreamPart excelFile,
        [AliasAs("originalFilename")] string originalFilename);
}
