using Refit;

namespace BOMInventoryClient.Services;

/// <summary>
/// Refit client for the web service; bodies are sent as JSON by the content serializer, and the
/// multipart uploads keep their form-data type and boundary.
/// </summary>
public interface IApiService
{
    /// <summary>Send SMS verification code (no auth required)</summary>
    [Post("/api/v1/auth/send-code")]
    Task<ApiResponse<object>> SendCodeAsync([Body] SendCodeRequest req);

    /// <summary>Register a new user</summary>
    [Post("/api/v1/auth/register")]
    Task<ApiResponse<TokenDto>> RegisterAsync([Body] RegisterRequest req);

    /// <summary>Login with email+password</summary>
    [Post("/api/v1/auth/login")]
    Task<ApiResponse<TokenDto>> LoginAsync([Body] LoginRequest req);

    /// <summary>Refresh access token</summary>
    [Post("/api/v1/auth/refresh")]
    Task<ApiResponse<object>> RefreshAsync([Body] RefreshRequest req);

    /// <summary>Logout (revoke refresh token)</summary>
    [Post("/api/v1/auth/logout")]
    Task<ApiResponse<object>> LogoutAsync([Body] RefreshRequest req);

    /// <summary>Forgot password — send reset code to phone</summary>
    [Post("/api/v1/auth/forgot-password")]
    Task<ApiResponse<object>> ForgotPasswordAsync([Body] ForgotPasswordRequest req);

    /// <summary>Reset password by code</summary>
    [Post("/api/v1/auth/reset-password")]
    Task<ApiResponse<object>> ResetPasswordAsync([Body] ResetPasswordRequest req);

    /// <summary>Get current user info</summary>
    [Get("/api/v1/auth/me")]
    Task<ApiResponse<UserDto>> GetMeAsync();

    /// <summary>Update current user profile (name)</summary>
    [Patch("/api/v1/auth/me")]
    Task<ApiResponse<UserDto>> UpdateProfileAsync([Body] UpdateProfileRequest req);

    /// <summary>Change my password (requires old password)</summary>
    [Post("/api/v1/auth/change-password")]
    Task<ApiResponse<object>> ChangePasswordAsync([Body] ChangePasswordRequest req);

    // ==== Parts ====

    /// <summary>List parts with keyword search and pagination</summary>
    [Get("/api/v1/parts")]
    Task<ApiResponse<PartListResponse>> ListPartsAsync(
        [Query] string? keyword,
        [Query] int? category_id,
        [Query] string? manufacturer,
        [Query] int page = 1,
        [Query] int page_size = 20);

    /// <summary>Get single part with codes and spec attributes</summary>
    [Get("/api/v1/parts/{id}")]
    Task<ApiResponse<PartDto>> GetPartAsync(long id);

    /// <summary>Create a new part</summary>
    [Post("/api/v1/parts")]
    Task<ApiResponse<PartDto>> CreatePartAsync([Body] PartCreateRequest req);

    /// <summary>Update a part</summary>
    [Put("/api/v1/parts/{id}")]
    Task<ApiResponse<PartDto>> UpdatePartAsync(long id, [Body] object req);

    /// <summary>Delete a part</summary>
    [Delete("/api/v1/parts/{id}")]
    Task<ApiResponse<object>> DeletePartAsync(long id);

    /// <summary>Import parts from Excel file</summary>
    [Multipart]
    [Post("/api/v1/parts/import")]
    Task<ApiResponse<ImportResultDto>> ImportPartsAsync([AliasAs("file")] StreamPart stream);

    // ==== BOMs ====

    /// <summary>List BOMs with pagination</summary>
    [Get("/api/v1/boms")]
    Task<ApiResponse<BomListResponse>> ListBomsAsync(
        [Query] string? keyword,
        [Query] string? category_code,
        [Query] string? status,
        [Query] int page = 1,
        [Query] int page_size = 20);

    /// <summary>Get BOM detail with items</summary>
    [Get("/api/v1/boms/{id}")]
    Task<ApiResponse<BomDetailDto>> GetBomDetailAsync(long id);

    /// <summary>Create a new BOM</summary>
    [Post("/api/v1/boms")]
    Task<ApiResponse<BomDto>> CreateBomAsync([Body] object req);

    /// <summary>List preset BOM categories</summary>
    [Get("/api/v1/boms/categories")]
    Task<ApiResponse<BomCategoryDto[]>> ListBomCategoriesAsync();

    /// <summary>Update a BOM (requires edit session + If-Match header)</summary>
    [Put("/api/v1/boms/{id}")]
    Task<ApiResponse<BomDto>> UpdateBomAsync(long id, [Body] BomUpdateRequest req, [Header("If-Match")] int? ifMatch = null);

    /// <summary>Add an item to a BOM</summary>
    [Post("/api/v1/boms/{id}/items")]
    Task<ApiResponse<object>> AddBomItemAsync(long id, [Body] BomItemCreateRequest req);

    /// <summary>Update a BOM item</summary>
    [Put("/api/v1/boms/{id}/items/{itemId}")]
    Task<ApiResponse<object>> UpdateBomItemAsync(long id, long itemId, [Body] BomItemUpdateRequest req);

    /// <summary>Delete a BOM item</summary>
    [Delete("/api/v1/boms/{id}/items/{itemId}")]
    Task<ApiResponse<object>> DeleteBomItemAsync(long id, long itemId);

    /// <summary>Publish a BOM version</summary>
    [Post("/api/v1/boms/{id}/publish")]
    Task<ApiResponse<BomDto>> PublishBomAsync(long id, [Body] object req);

    /// <summary>Archive a BOM (revertible)</summary>
    [Post("/api/v1/boms/{id}/archive")]
    Task<ApiResponse<BomDto>> ArchiveBomAsync(long id);

    /// <summary>Un-archive a previously archived BOM</summary>
    [Post("/api/v1/boms/{id}/unarchive")]
    Task<ApiResponse<BomDto>> UnarchiveBomAsync(long id);

    /// <summary>Delete a BOM</summary>
    [Delete("/api/v1/boms/{id}")]
    Task<ApiResponse<object>> DeleteBomAsync(long id);

    /// <summary>Clone a BOM</summary>
    [Post("/api/v1/boms/{id}/clone")]
    Task<ApiResponse<BomDto>> CloneBomAsync(long id, [Body] BomCloneRequest req);

    /// <summary>Expand a BOM to part list</summary>
    [Get("/api/v1/boms/{id}/expand")]
    Task<ApiResponse<object[]>> ExpandBomAsync(long id, [Query] int? root_item_id = null);

    /// <summary>Get BOM summary (part count, total qty)</summary>
    [Get("/api/v1/boms/{id}/summary")]
    Task<ApiResponse<BomSummaryDto>> SummaryBomAsync(long id);

    /// <summary>Acquire edit session</summary>
    [Post("/api/v1/boms/{id}/edit-session")]
    Task<ApiResponse<EditSessionDto>> AcquireEditSessionAsync(long id);

    /// <summary>Heartbeat edit session</summary>
    [Post("/api/v1/boms/{id}/edit-session/{sessionId}/heartbeat")]
    Task<ApiResponse<EditSessionDto>> HeartbeatEditSessionAsync(long id, long sessionId);

    /// <summary>Release edit session</summary>
    [Delete("/api/v1/boms/{id}/edit-session/{sessionId}")]
    Task<ApiResponse<object>> ReleaseEditSessionAsync(long id, long sessionId);

    /// <summary>Import BOM from Excel</summary>
    [Multipart]
    [Post("/api/v1/boms/import")]
    Task<ApiResponse<ImportResultDto>> ImportBomAsync(
        [AliasAs("file")] StreamPart stream,
        [AliasAs("product_name")] string productName,
        [AliasAs("product_pn")] string productPn,
        [AliasAs("category_code")] string categoryCode);

    // ==== Inventory ====

    /// <summary>List warehouses (optionally keyword search)</summary>
    [Get("/api/v1/inventory/warehouses")]
    Task<ApiResponse<WarehouseDto[]>> ListWarehousesAsync([Query] string? keyword);

    /// <summary>Create a warehouse</summary>
    [Post("/api/v1/inventory/warehouses")]
    Task<ApiResponse<WarehouseDto>> CreateWarehouseAsync([Body] object req);

    /// <summary>Update a warehouse</summary>
    [Put("/api/v1/inventory/warehouses/{whId}")]
    Task<ApiResponse<WarehouseDto>> UpdateWarehouseAsync(long whId, [Body] object req);

    /// <summary>List batches</summary>
    [Get("/api/v1/inventory/batches")]
    Task<ApiResponse<object>> ListBatchesAsync(
        [AliasAs("part_id")] long? partId,
        [AliasAs("warehouse_id")] int? warehouseId,
        [AliasAs("location_code")] string? locationCode = null,
        [AliasAs("page")] int page = 1,
        [AliasAs("page_size")] int pageSize = 50);

    /// <summary>List batches with total count</summary>
    [Get("/api/v1/inventory/batches")]
    Task<ApiResponse<BatchPageResponse>> ListBatchesPageAsync(
        [AliasAs("part_id")] long? partId,
        [AliasAs("warehouse_id")] int? warehouseId,
        [AliasAs("location_code")] string? locationCode = null,
        [AliasAs("page")] int page = 1,
        [AliasAs("page_size")] int pageSize = 200);

    /// <summary>List locations summary</summary>
    [Get("/api/v1/inventory/locations/summary")]
    Task<ApiResponse<object>> ListLocationsSummaryAsync(
        [AliasAs("warehouse_id")] int? warehouseId = null);

    /// <summary>Inbound operation</summary>
    [Post("/api/v1/inventory/in")]
    Task<ApiResponse<object>> InboundAsync([Body] InboundRequest req);

    /// <summary>Outbound operation</summary>
    [Post("/api/v1/inventory/out")]
    Task<ApiResponse<object>> OutboundAsync([Body] OutboundRequest req);

    /// <summary>Transfer between warehouses</summary>
    [Post("/api/v1/inventory/transfer")]
    Task<ApiResponse<TransferCreatedResponse>> TransferAsync([Body] TransferRequest req);

    /// <summary>List inventory transactions</summary>
    [Get("/api/v1/inventory/transactions")]
    Task<ApiResponse<TransactionPageResponse>> ListTransactionsAsync(
        [AliasAs("txn_type")] string? txnType,
        [AliasAs("date_from")] string? dateFrom,
        [AliasAs("date_to")] string? dateTo,
        [AliasAs("keyword")] string? keyword,
        [AliasAs("page")] int page = 1,
        [AliasAs("page_size")] int pageSize = 50);

    /// <summary>Void a transaction</summary>
    [Delete("/api/v1/inventory/transactions/{txn_id}")]
    Task<ApiResponse<object>> VoidTransactionAsync(long txn_id);

    // ==== Stocktaking ====

    /// <summary>List stocktakings</summary>
    [Get("/api/v1/stocktakings")]
    Task<ApiResponse<StocktakingPageResponse>> ListStocktakingsAsync(
        [AliasAs("status")] string? status,
        [AliasAs("page")] int page = 1,
        [AliasAs("page_size")] int pageSize = 50);

    /// <summary>Create a stocktaking</summary>
    [Post("/api/v1/stocktakings")]
    Task<ApiResponse<StocktakingDto>> CreateStocktakingAsync([Body] StocktakingCreateRequest req);

    /// <summary>Get stocktaking detail</summary>
    [Get("/api/v1/stocktakings/{id}")]
    Task<ApiResponse<StocktakingDto>> GetStocktakingAsync(long id);

    /// <summary>Save stocktaking items</summary>
    [Post("/api/v1/stocktakings/{id}/items")]
    Task<ApiResponse<StocktakingDto>> SaveStocktakingItemsAsync(long id, [Body] StocktakingItemsSaveRequest req);

    /// <summary>Complete a stocktaking</summary>
    [Post("/api/v1/stocktakings/{id}/complete")]
    Task<ApiResponse<StocktakingDto>> CompleteStocktakingAsync(long id, [Body] object req);

    /// <summary>Cancel a stocktaking</summary>
    [Post("/api/v1/stocktakings/{id}/cancel")]
    Task<ApiResponse<StocktakingDto>> CancelStocktakingAsync(long id);

    /// <summary>Admin: clear all business data (requires confirm)</summary>
    [Post("/api/v1/admin/clear-data")]
    Task<ApiResponse<ClearDataResultDto>> ClearDataAsync([Query] string confirm);

    /// <summary>Import inbound records from Excel</summary>
    [Multipart]
    [Post("/api/v1/inventory/in/import")]
    Task<ApiResponse<ImportResultDto>> ImportInboundAsync([AliasAs("file")] StreamPart stream);

    // ==== Suppliers ====

    /// <summary>List suppliers (with optional keyword search)</summary>
    [Get("/api/v1/suppliers")]
    Task<ApiResponse<SupplierListResponse>> ListSuppliersAsync(
        [Query] string? keyword,
        [Query] int page = 1,
        [Query] int page_size = 50);

    /// <summary>Create a supplier</summary>
    [Post("/api/v1/suppliers")]
    Task<ApiResponse<SupplierDto>> CreateSupplierAsync([Body] SupplierCreateRequest req);

    /// <summary>Update a supplier</summary>
    [Put("/api/v1/suppliers/{id}")]
    Task<ApiResponse<SupplierDto>> UpdateSupplierAsync(int id, [Body] object req);

    /// <summary>Delete a supplier</summary>
    [Delete("/api/v1/suppliers/{id}")]
    Task<ApiResponse<object>> DeleteSupplierAsync(int id);

    // ==== Part model codes (元件型号编码) ====

    /// <summary>Add a part model code to an existing part</summary>
    [Post("/api/v1/parts/{partId}/codes")]
    Task<ApiResponse<PartDto>> AddPartCodeAsync(long partId, [Body] PartCodeCreateDto req);

    /// <summary>Update a part model code</summary>
    [Put("/api/v1/part_codes/{codeId}")]
    Task<ApiResponse<object>> UpdatePartCodeAsync(long codeId, [Body] PartCodeUpdateDto req);

    /// <summary>Delete a part model code</summary>
    [Delete("/api/v1/part_codes/{codeId}")]
    Task<ApiResponse<object>> DeletePartCodeAsync(long codeId);

    /// <summary>Set a model code as the primary version</summary>
    [Post("/api/v1/part_codes/{codeId}/set_primary")]
    Task<ApiResponse<object>> SetPrimaryPartCodeAsync(long codeId);

    // ==== Part supplier codes ====

    /// <summary>List all supplier codes for a part</summary>
    [Get("/api/v1/parts/{partId}/supplier_codes")]
    Task<ApiResponse<PartSupplierCodeListResponse>> ListPartSupplierCodesAsync(long partId);

    /// <summary>Create a supplier code binding for a part</summary>
    [Post("/api/v1/parts/{partId}/supplier_codes")]
    Task<ApiResponse<PartSupplierCodeDto>> CreatePartSupplierCodeAsync(long partId, [Body] PartSupplierCodeCreateRequest req);

    /// <summary>List all supplier codes under a supplier</summary>
    [Get("/api/v1/suppliers/{supplierId}/codes")]
    Task<ApiResponse<PartSupplierCodeListResponse>> ListSupplierCodesAsync(int supplierId);

    /// <summary>Update a supplier code binding</summary>
    [Put("/api/v1/part_supplier_codes/{pscId}")]
    Task<ApiResponse<PartSupplierCodeDto>> UpdatePartSupplierCodeAsync(long pscId, [Body] PartSupplierCodeUpdateRequest req);

    /// <summary>Delete a supplier code binding</summary>
    [Delete("/api/v1/part_supplier_codes/{pscId}")]
    Task<ApiResponse<object>> DeletePartSupplierCodeAsync(long pscId);

    /// <summary>Lookup last_part_code by supplier_code</summary>
    [Post("/api/v1/part_supplier_codes/lookup")]
    Task<ApiResponse<SupplierCodeLookupResult>> LookupBySupplierCodeAsync([Body] SupplierCodeLookupRequest req);

    /// <summary>Batch lookup last_part_code by multiple supplier_codes</summary>
    [Post("/api/v1/part_supplier_codes/bulk_lookup")]
    Task<ApiResponse<SupplierCodeBulkLookupResult>> BulkLookupBySupplierCodeAsync([Body] SupplierCodeBulkLookupRequest req);

    // ==== Part prices ====

    /// <summary>List price history for a part</summary>
    [Get("/api/v1/parts/{partId}/prices")]
    Task<ApiResponse<PartPriceListResponse>> ListPartPricesAsync(
        long partId,
        [Query] int? supplier_id,
        [Query] int page = 1,
        [Query] int page_size = 50);

    /// <summary>Create a price record for a part</summary>
    [Post("/api/v1/parts/{partId}/prices")]
    Task<ApiResponse<PartPriceDto>> CreatePartPriceAsync(long partId, [Body] PartPriceCreateRequest req);

    /// <summary>Update a price record</summary>
    [Put("/api/v1/part_prices/{priceId}")]
    Task<ApiResponse<PartPriceDto>> UpdatePartPriceAsync(long priceId, [Body] object req);

    /// <summary>Delete a price record</summary>
    [Delete("/api/v1/part_prices/{priceId}")]
    Task<ApiResponse<object>> DeletePartPriceAsync(long priceId);

    // ==== Distinct values (for autocomplete) ====

    /// <summary>Distinct manufacturers (for autocomplete)</summary>
    [Get("/api/v1/parts/distinct-manufacturers")]
    Task<ApiResponse<DistinctListResponse>> GetDistinctManufacturersAsync();

    /// <summary>Distinct packages (for autocomplete)</summary>
    [Get("/api/v1/parts/distinct-packages")]
    Task<ApiResponse<DistinctListResponse>> GetDistinctPackagesAsync();

    /// <summary>Distinct units (for autocomplete)</summary>
    [Get("/api/v1/parts/distinct-units")]
    Task<ApiResponse<DistinctListResponse>> GetDistinctUnitsAsync();

    // ==== Dictionaries ====

    /// <summary>List dictionary items by type</summary>
    [Get("/api/v1/dicts/{dictType}")]
    Task<ApiResponse<DictItemDto[]>> ListDictsAsync(string dictType, [Query][AliasAs("include_inactive")] bool? includeInactive = null);

    /// <summary>Create dictionary item</summary>
    [Post("/api/v1/dicts/{dictType}")]
    Task<ApiResponse<Dictionary<string, string>>> CreateDictAsync(string dictType, [Body] DictCreateRequest req);

    /// <summary>Update dictionary item</summary>
    [Put("/api/v1/dicts/{dictType}/{code}")]
    Task<ApiResponse<Dictionary<string, string>>> UpdateDictAsync(string dictType, string code, [Body] DictUpdateRequest req);

    /// <summary>Delete dictionary item</summary>
    [Delete("/api/v1/dicts/{dictType}/{code}")]
    Task<ApiResponse<Dictionary<string, string>>> DeleteDictAsync(string dictType, string code);

    /// <summary>Merge two dictionary items</summary>
    [Post("/api/v1/dicts/{dictType}/merge")]
    Task<ApiResponse<DictMergeResultDto>> MergeDictsAsync(string dictType, [Body] DictMergeRequest req);

    /// <summary>List promotions</summary>
    [Get("/api/v1/promotions")]
    Task<ApiResponse<PromotionDto[]>> ListPromotionsAsync();

    // ==== Feedback (意见反馈) ====

    /// <summary>List my feedback submissions</summary>
    [Get("/api/v1/feedback/my")]
    Task<ApiResponse<FeedbackListResponse>> ListMyFeedbackAsync(
        [Query] int page = 1,
        [Query] int page_size = 20);

    // ==== Operation logs (操作日志) ====

    /// <summary>List operation logs for current organization</summary>
    [Get("/api/v1/operation-logs")]
    Task<ApiResponse<OperationLogListResponse>> ListOperationLogsAsync(
        [AliasAs("action")] string? action = null,
        [AliasAs("resource_type")] string? resourceType = null,
        [AliasAs("keyword")] string? keyword = null,
        [AliasAs("date_from")] string? dateFrom = null,
        [AliasAs("date_to")] string? dateTo = null,
        [AliasAs("page")] int page = 1,
        [AliasAs("page_size")] int pageSize = 50);

    /// <summary>Distinct action codes (for filter dropdown)</summary>
    [Get("/api/v1/operation-logs/actions")]
    Task<ApiResponse<OperationLogActionsResponse>> ListLogActionsAsync();

    // ==== Organization management ====

    /// <summary>List organization members</summary>
    [Get("/api/v1/organizations/members")]
    Task<ApiResponse<MemberListResponse>> ListMembersAsync();

    /// <summary>Rename current organization</summary>
    [Patch("/api/v1/organizations/me/name")]
    Task<ApiResponse<OrgDto>> RenameOrgAsync([Body] RenameOrgRequest req);

    /// <summary>Add a member to current organization</summary>
    [Post("/api/v1/organizations/members")]
    Task<ApiResponse<MemberDto>> AddMemberAsync([Body] AddMemberRequest req);

    /// <summary>Change a member's role</summary>
    [Put("/api/v1/organizations/members/{memberId}/role")]
    Task<ApiResponse<MemberDto>> ChangeMemberRoleAsync(int memberId, [Body] RoleChangeRequest req);

    /// <summary>Remove a member from organization</summary>
    [Delete("/api/v1/organizations/members/{memberId}")]
    Task<ApiResponse<object>> RemoveMemberAsync(int memberId);

    /// <summary>Leave organization</summary>
    [Post("/api/v1/organizations/members/leave")]
    Task<ApiResponse<object>> LeaveOrgAsync();

    /// <summary>Get my own permission flags</summary>
    [Get("/api/v1/organizations/members/me/permissions")]
    Task<ApiResponse<MemberPermissionsResult>> GetMyPermissionsAsync();

    /// <summary>Get a specific member's permission flags</summary>
    [Get("/api/v1/organizations/members/{memberId}/permissions")]
    Task<ApiResponse<MemberPermissionsResult>> GetMemberPermissionsAsync(int memberId);

    /// <summary>Set a member's permission flags</summary>
    [Put("/api/v1/organizations/members/{memberId}/permissions")]
    Task<ApiResponse<MemberPermissionsResult>> SetMemberPermissionsAsync(int memberId, [Body] MemberPermissionsRequest req);

    // ==== Invitations (邀请码) ====

    /// <summary>List invitations of current organization</summary>
    [Get("/api/v1/organizations/invitations")]
    Task<ApiResponse<InvitationListResponse>> ListInvitationsAsync(
        [AliasAs("status")] string? status = null);

    /// <summary>Create an invitation</summary>
    [Post("/api/v1/organizations/invitations")]
    Task<ApiResponse<InvitationCreatedDto>> CreateInvitationAsync([Body] InvitationCreateRequest req);

    /// <summary>Revoke an invitation</summary>
    [Delete("/api/v1/organizations/invitations/{id}")]
    Task<ApiResponse<object>> RevokeInvitationAsync(long id);

    /// <summary>Accept an invitation by code</summary>
    [Post("/api/v1/organizations/invitations/accept")]
    Task<ApiResponse<InvitationAcceptResult>> AcceptInvitationAsync([Body] InvitationAcceptRequest req);
}
