/*
 * Wraps the Refit-generated IApiService, exposed as Api, together with the raw HttpClient it is
 * given. That client handles the calls made by hand: a byte download, a generic multipart upload,
 * multipart feedback submission and mobile session creation. Relative URLs in these calls resolve
 * against the client's BaseAddress. Both multipart methods send the file under the part name
 * "file" and deserialize the response body with the shared snake_case options.
 */
using System.Text.Json;

namespace BOMInventoryClient.Services;

/// <summary>
/// API 客户端封装：包一层 Refit IApiService，兼容下载 & 上传方法。
/// </summary>
public sealed class ApiClient
{
    private readonly HttpClient _http;

    public IApiService Api { get; }
    /// <summary>
    /// Trailing slashes are trimmed, so a base address ending in "/" yields the same text without
    /// it; with no BaseAddress this is an empty string.
    /// </summary>
    public string BaseUrl => _http.BaseAddress?.ToString().TrimEnd('/') ?? "";

    public ApiClient(IApiService api, HttpClient http) { Api = api; _http = http; }

    /// <summary>下载文件，返回二进制内容</summary>
    public async Task<byte[]> DownloadFileAsync(string url)
    {
        using var resp = await _http.GetAsync(url);
        // Any non-success status throws here, before the body is read.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsByteArrayAsync();
    }

    /// <summary>上传文件（multipart）</summary>
    public async Task<ApiResponse<ImportResultDto>> UploadFileAsync(
        string url, string filePath, string contentType,
        params (string key, string? value)[] formFields)
    {
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var ms = new MemoryStream();
        await fs.CopyToAsync(ms);
        // The whole file is buffered into a byte array before the request is built.
        var bytes = ms.ToArray();

        using var form = new MultipartFormDataContent();
        var fileContent = new ByteArrayContent(bytes);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        // Only the extension of the local path is sent; the file name is always "upload" plus that
        // extension, quoted by hand.
        fileContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
        {
            Name = "\"file\"",
            FileName = "\"upload" + Path.GetExtension(filePath) + "\""
        };
        form.Add(fileContent);
        // Fields whose value is null are left out of the form rather than sent empty.
        foreach (var (key, value) in formFields)
            if (value != null)
                form.Add(new StringContent(value), key);

        var resp = await _http.PostAsync(url, form);
        // The status code is not checked; the body is deserialized whatever the status.
        var json = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<ApiResponse<ImportResultDto>>(json, JsonOpts)!;
    }

    // ---- 用户反馈 ----

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// 提交用户反馈（multipart）。filePath 非空时附带该文件及其文件名。
    /// </summary>
    public async Task<ApiResponse<FeedbackDto>> SubmitFeedbackAsync(
        string title, string content, string? contact, string? filePath)
    {
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(title), "title");
        form.Add(new StringContent(content), "content");
        // A blank or whitespace contact is omitted entirely.
        if (!string.IsNullOrWhiteSpace(contact))
            form.Add(new StringContent(contact), "contact");

        if (!string.IsNullOrEmpty(filePath))
        {
            var bytes = await File.ReadAllBytesAsync(filePath);
            var fileContent = new ByteArrayContent(bytes);
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            fileContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
            {
                Name = "\"file\"",
                FileName = "\"upload" + Path.GetExtension(filePath) + "\""
            };
            form.Add(fileContent);
            // Since the disposition name is generic, the real file name travels in its own
            // file_name field.
            form.Add(new StringContent(Path.GetFileName(filePath)), "file_name");
        }

        var resp = await _http.PostAsync("/api/v1/feedback", form);
        var json = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<ApiResponse<FeedbackDto>>(json, JsonOpts)!;
    }

    /// <summary>
    /// Returns the string at data.c from the session response. It returns null on a non-success
    /// status, a missing property or any exception, which is swallowed; a JSON null at c also
    /// yields null.
    /// </summary>
    public async Task<string?> CreateMobileSessionAsync()
    {
        try
        {
            using var resp = await _http.PostAsync("/api/v1/m/session", null);
            if (!resp.IsSuccessStatusCode) return null;
            using var stream = await resp.Content.ReadAsStreamAsync();
            using var doc = await JsonDocument.ParseAsync(stream);
            if (doc.RootElement.TryGetProperty("data", out var d) &&
                d.TryGetProperty("c", out var c))
                return c.GetString();
        }
        catch { }
        return null;
    }

}
