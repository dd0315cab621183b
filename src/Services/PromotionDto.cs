/*
 * Immutable record for one promotion, with optional description, links and target, plus ordering
 * and an active flag.
 */
namespace BOMInventoryClient.Services
{
    public sealed record PromotionDto(
        long Id,
        string AdType,
        string Title,
        string? Description,
        string? Url,
        string? ImageUrl,
        string? Target,
        int SortOrder,
        bool IsActive);

}
