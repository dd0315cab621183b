/*
 * Immutable request and result records for account actions: password change and phone-based reset,
 * organization rename, profile update, token refresh and data clearing.
 */
namespace BOMInventoryClient.Services;

public sealed record ChangePasswordRequest(string OldPassword, string NewPassword);

public sealed record RenameOrgRequest(string Name);

/// <summary>
/// Cleared maps each key to an int count, with Total carried as a separate value.
/// </summary>
public sealed record ClearDataResultDto(Dictionary<string, int> Cleared, int Total);

public sealed record RefreshRequest(string RefreshToken);

public sealed record SendCodeRequest(string Phone);

public sealed record ForgotPasswordRequest(string Phone);

public sealed record ResetPasswordRequest(string Phone, string Code, string NewPassword);

public sealed record UpdateProfileRequest(string DisplayName);
