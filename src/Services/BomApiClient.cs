/*
 * Declares records and a Refit interface for bill-of-materials masters and the components nested
 * under each master. Component routes carry the master id first, then the component id. One upsert
 * record per entity serves both create and update. Writes return the saved entity inside a
 * response wrapper, while deletes return only a success flag.
 */
using Refit;
using System.Threading.Tasks;

namespace BOMInventoryClient.Services;

#region Dtos
public sealed record WebBomMasterDto(
    int Id,
    string ModelName,
    string Category,
    string? Description,
    int? ManagedItemId,
    string? ManagedItemRawValue);

public sealed record WebBomMasterListResponse(WebBomMasterDto[] Items);

/// <summary>
/// Id is nullable so the same body works for create, which can leave it null, and for update, where
/// the route id also identifies the master. ManagedItemRawValue is required here, although it is
/// nullable in WebBomMasterDto.
/// </summary>
public sealed record WebBomMasterUpsertDto(
    int? Id,
    string ModelName,
    string Category,
    string? Description,
    int? ManagedItemId,
    string ManagedItemRawValue);

public sealed record WebBomMasterResponse(WebBomMasterDto BomMaster);

public sealed record WebApiResult(bool Success);

public sealed record WebBomComponentDto(
    int Id,
    string ComponentRefDes,
    string PartNumber,
    string? Manufacturer,
    string? PartDescription,
    int Quantity,
    string? Remark,
    int DisplayOrder,
    string? Revision,
    string CanonicalItemUid);

public sealed record WebBomComponentListResponse(WebBomComponentDto[] Items);

/// <summary>
/// Unlike the master upsert, Id is not nullable, so a create call still has to send a value.
/// </summary>
public sealed record WebBomComponentUpsertDto(
    int Id,
    string ComponentRefDes,
    string PartNumber,
    string? Manufacturer,
    string? PartDescription,
    int Quantity,
    string? Remark,
    int DisplayOrder,
    string? Revision,
    string CanonicalItemUid);

public sealed record WebBomComponentResponse(WebBomComponentDto Component);
#endregion

[Headers("Authorization: Bearer")]
public interface IBomApiClient
{
    [Get("/api/web/bom/masters")]
    Task<WebBomMasterListResponse> GetMastersAsync();

    [Post("/api/web/bom/masters")]
    Task<WebBomMasterResponse> CreateMasterAsync([Body] WebBomMasterUpsertDto request);

    [Put("/api/web/bom/masters/{id}")]
    Task<WebBomMasterResponse> UpdateMasterAsync(int id, [Body] WebBomMasterUpsertDto request);

    [Delete("/api/web/bom/masters/{id}")]
    Task<WebApiResult> DeleteMasterAsync(int id);

    [Get("/api/web/bom/masters/{masterId}/components")]
    Task<WebBomComponentListResponse> GetComponentsAsync(int masterId);

    [Post("/api/web/bom/masters/{masterId}/components")]
    Task<WebBomComponentResponse> CreateComponentAsync(int masterId, [Body] WebBomComponentUpsertDto request);

    [Put("/api/web/bom/masters/{masterId}/components/{id}")]
    Task<WebBomComponentResponse> UpdateComponentAsync(
        int masterId,
        int id,
        [Body] WebBomComponentUpsertDto request);

    [Delete("/api/web/bom/masters/{masterId}/components/{id}")]
    Task<WebApiResult> DeleteComponentAsync(int masterId, int id);
}
