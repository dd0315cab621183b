/*
 * Positional records for creating, partially updating and merging Dict entries, plus a merge
 * result.
 */
namespace BOMInventoryClient.Services
{
    /// <summary>
    /// SortOrder defaults to 0 when omitted.
    /// </summary>
    public sealed record DictCreateRequest(
        string Code,
        string Name,
        string[] Aliases,
        int SortOrder = 0);

    /// <summary>
    /// Every member is nullable, so any subset may be set.
    /// </summary>
    public sealed record DictUpdateRequest(
        string? Name,
        string[]? Aliases,
        int? SortOrder,
        bool? IsActive);

    public sealed record DictMergeRequest(
        string SourceCode,
        string TargetCode);

    public sealed record DictMergeResultDto(
        string TargetCode,
        int MovedParts);
}
