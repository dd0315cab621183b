/*
 * Turns exceptions into a message for the user. A Refit ApiException that carries a body has that
 * body parsed for a reason: a top-level string msg first, then the first usable msg of a detail
 * array, or a string detail. If none is found, the message falls back to one naming the HTTP
 * status code. Any other exception yields its own Message.
 */
using System.Text.Json;
using Refit;

namespace BOMInventoryClient.Services;

/// <summary>把 API 异常翻译成面向用户的中文错误文案。</summary>
public static class ApiErrors
{
    /// <summary>
    /// 提取异常的可读消息：优先取服务端 response 体里的 FastAPI detail / msg，
    /// 兜底用异常自带的 Message。
    /// </summary>
    public static string Friendly(Exception ex)
    {
        if (ex is ApiException apiEx && apiEx.HasContent)
        {
            var body = TryParseBody(apiEx.Content);
            if (!string.IsNullOrWhiteSpace(body))
                return body;
            // 有响应体但解析不出 detail/msg，给个兜底提示带上 HTTP 状态码
            return $"请求失败（HTTP {(int)apiEx.StatusCode}）";
        }
        return ex.Message;
    }

    /// <summary>
    /// 从响应体里抠出一个简短的可读原因：
    /// - FastAPI 422: 形如 {"detail":[{"msg":"Value error, 手机号格式错误"}, ...]}
    /// - FastAPI 400/409/404: 形如 {"detail":"..."}
    /// - 统一包络: 形如 {"code":-1,"msg":"..."}
    /// </summary>
    private static string? TryParseBody(string? content)
    {
        if (string.IsNullOrWhiteSpace(content)) return null;
        try
        {
            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;
            // Arrays or scalars at the root give no reason.
            if (root.ValueKind != JsonValueKind.Object) return null;

            // 统一包络优先
            if (root.TryGetProperty("msg", out var msg) && msg.ValueKind == JsonValueKind.String)
                return msg.GetString();

            if (!root.TryGetProperty("detail", out var detail))
                return null;

            // FastAPI validation (422): detail 是数组
            if (detail.ValueKind == JsonValueKind.Array)
                return ExtractFirstValidationError(detail);

            // HTTPException: detail 是字符串
            return detail.ValueKind == JsonValueKind.String ? detail.GetString() : null;
        }
        catch (JsonException)
        {
            // A body that is not valid JSON gives null, so Friendly falls back to the status-code
            // message.
            return null;
        }
    }

    /// <summary>
    /// Takes the first array item with a non-blank string msg.
    /// </summary>
    private static string ExtractFirstValidationError(JsonElement arr)
    {
        foreach (var item in arr.EnumerateArray())
        {
            if (item.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String)
            {
                var text = m.GetString();
                if (string.IsNullOrWhiteSpace(text)) continue;

                // 去掉第一个冒号之前的前缀
                var colon = text.IndexOf(':');
                // Example: "Value error: bad phone" becomes "bad phone"; text ending at the colon,
                // or with only spaces after it, is returned unchanged.
                if (colon >= 0 && text.Length > colon + 1)
                {
                    var stripped = text[(colon + 1)..].Trim();
                    if (stripped.Length > 0) return stripped;
                }
                return text;
            }
        }
        // Reached when no item has a usable msg, including an empty array.
        return "请求参数有误，请检查输入";
    }
}
