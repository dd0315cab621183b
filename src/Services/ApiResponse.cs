namespace BOMInventoryClient.Services;

/// <summary>
/// The service's envelope {"code":0,"msg":"...","data":...}: Code 0 means success, otherwise Msg
/// says why.
/// </summary>
public sealed record ApiResponse<T>(int Code, string? Msg, T? Data);
