/*
 * Immutable records for operation log entries, a paged list of them with its total count, and a
 * plain list of action strings.
 */
using System.Text.Json;

namespace BOMInventoryClient.Services;

/// <summary>
/// Every field except Id and CreatedAt may be null; BeforeJson and AfterJson hold untyped JSON.
/// </summary>
public sealed record OperationLogDto(
    long Id,
    int? OrgId,
    long? UserId,
    string? UserName,
    string? Action,
    string? ResourceType,
    long? ResourceId,
    JsonElement? BeforeJson,
    JsonElement? AfterJson,
    string? Ip,
    string? UserAgent,
    string? Remark,
    DateTimeOffset CreatedAt);

public sealed record OperationLogListResponse(OperationLogDto[] Items, int Total, int Page, int PageSize);
public sealed record OperationLogActionsResponse(string[] Items);
