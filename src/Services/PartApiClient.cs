/*
 * Declares records and a Refit interface for part lookup, code mapping, description edits and
 * Excel import. Each code mutation returns the part's full updated matching view: add, change
 * primary, remove, promote to MPN and detach MPN. A caller can therefore replace its copy without
 * refetching.
 */
namespace BOMInventoryClient.Services;

using Refit;
using System.Threading.Tasks;

#region Dtos
public sealed record PartManufacturerDto(
    int Id,
    string Name);

public sealed record PartCodeDto(
    int Id,
    string Code,
    string? CodeType,
    bool IsPrimary,
    string? Source);

public sealed record PartMatchingDto(
    int ItemMasterId,
    string Category,
    PartManufacturerDto? Manufacturer,
    string CanonicalItemUid,
    string? Mpn,
    PartCodeDto[] Codes);

public sealed record PartDescriptionUpdateRequest(string? PartDescription);
#endregion

[Headers("Authorization: Bearer")]
public interface IPartApiClient
{
    [Get("/api/web/parts")]
    Task<PartListResponse> GetPartsAsync();

    [Get("/api/web/parts/{id}/matching")]
    Task<PartMatchingDto> GetMatchingAsync(int id);

    [Post("/api/web/parts/{id}/codes")]
    Task<PartMatchingDto> AddCodeAsync(int id, [Body] PartCodeCreateDto request);

    [Patch("/api/web/parts/{id}/codes/{codeId}/primary")]
    Task<PartMatchingDto> ChangePrimaryAsync(int id, int codeId);

    [Delete("/api/web/parts/{id}/codes/{codeId}")]
    Task<PartMatchingDto> RemoveCodeAsync(int id, int codeId);

    [Post("/api/web/parts/{id}/codes/{codeId}/promote-to-mpn")]
    Task<PartMatchingDto> PromoteToMpnAsync(int id, int codeId);

    [Post("/api/web/parts/{id}/detach-mpn")]
    Task<PartMatchingDto> DetachMpnAsync(int id);

    [Patch("/api/web/parts/{id}/description")]
    Task<PartDto> UpdateDescriptionAsync(int id, [Body] PartDescriptionUpdateRequest request);

    /// <summary>
    /// The spreadsheet goes up as a multipart field named excelFile. Unlike the database uploads
    /// and the BOM diff import, this method returns the result directly, so a non-success status
    /// throws.
    /// </summary>
    [Multipart]
    [Post("/api/web/parts/import")]
    Task<ImportResultDto> ImportPartsExcelAsync([AliasAs("excelFile")] StreamPart excelFile);
}
