namespace BOMInventoryClient.Services;

/// <summary>BOM 編集セッション応答。</summary>
public sealed record EditSessionDto(
    long     SessionId,
    long     BomId,
    long     UserId,
    DateTimeOffset StartedAt,
    DateTimeOffset ExpiresAt);

/// <summary>BOM 明細 (`bom` に `bom_item` 一覧を同梱)。</summary>
public sealed record BomDetailDto(
    long   Id,
    string BomCode,
    string CategoryCode,
    string ProductName,
    string ProductPn,
    int    VersionMajor,
    int    VersionMinor,
    string Status,
    long?  ParentBomId,
    DateTimeOffset? ReleasedAt,
    long?  ReleasedBy,
    int    RowVersion,
    string? Description,
    long?  CreatedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    BomItemDto[]   Items);

/// <summary>BOM 複製リクエスト (POST /boms/{id}/clone を切り出す場合の引数)。</summary>
public sealed record BomCloneRequest(
    int? NewMajor,
    int? NewMinor,
    string? Description,
    string? ChangeLog);
