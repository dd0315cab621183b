using System.Text.Json.Serialization;

namespace BOMInventoryClient.Services;

public sealed record FeedbackDto(
    long Id,
    int? OrgId,
    long UserId,
    string? UserName,
    string Title,
    string Content,
    string? Contact,
    string Status,
    string? Reply,
    string? AttachmentName,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>Paginated feedback list response.</summary>
public sealed record FeedbackListResponse(
    [property: JsonPropertyName("items")] FeedbackDto[] Items,
    [property: JsonPropertyName("total")] int Total,
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("pageSize")] int PageSize);

/// <summary>Distinct-values list response.</summary>
public sealed record DistinctListResponse(
    [property: JsonPropertyName("items")] string[] Items);
