/*
 * Checks a release endpoint for a newer build of the running assembly, either at startup or on
 * request from the user, and hands installation off to a separate updater executable. Both entry
 * points call QueryLatestAsync and then PromptAndLaunchUpdater. That method shows the prompt
 * dialog, then either records the ignored version in a JSON preference file under local app data,
 * or writes a task file, starts the updater and terminates this process. The startup check stores
 * the resolved base URL in a static field that the interactive check reuses, so the startup check
 * is meant to run first. Errors are caught and logged; message boxes appear for interactive
 * failures and for problems finding or starting the updater.
 */
using BOMInventoryClient.Dialogs;
using BOMInventoryClient.Http;
using Microsoft.Extensions.Configuration;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BOMInventoryClient.Services;

/// <summary>
/// 客户端启动时自检更新：调 /api/v1/releases/latest，有新版则弹窗询问，
/// 用户确认后启动 BOMUpdater.exe 并退出本进程由 updater 接管安装与重启。
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// Channel and platform are fixed query values, so every request asks for the same release
    /// stream.
    /// </summary>
    private const string DefaultChannel = "stable";
    private const string DefaultPlatform = "win-x64";
    private const string UpdaterExeName = "BOMUpdater.exe";

    /// <summary>
    /// Written only by CheckAndUpdateAsync and read by CheckForUpdateInteractiveAsync; it is null
    /// until a startup check has run in this process.
    /// </summary>
    private static string? _lastBaseUrl;

    /// <summary>
    /// The same local app data folder also holds update_task.json, written in
    /// PromptAndLaunchUpdater.
    /// </summary>
    private static string PrefPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BOMInventoryClient", "update_pref.json");

    /// <summary>
    /// 启动期入口。所有失败都吞掉只记日志，绝不影响主程序启动。
    /// 用户已被忽略的版本不再弹窗（强制更新除外）。
    /// </summary>
    public static async Task CheckAndUpdateAsync(IConfiguration config, string appKey)
    {
        try
        {
            var baseUrl = ApiBase.Resolve(config["ApiClient:BaseUrl"]);
            _lastBaseUrl = baseUrl;

            var current = GetCurrentVersion();
            Log.Information("更新检查开始 appKey={AppKey} current={Version}", appKey, current);

            var info = await QueryLatestAsync(baseUrl, appKey, current);
            // A null result covers a response whose data field is missing or JSON null.
            if (info is null || info.NeedUpdate != true)
            {
                Log.Information("当前已是最新版本");
                return;
            }

            // 用户忽略的版本：非强制更新则跳过
            var ignored = GetIgnoredVersion();
            // Exact string comparison, so "1.2.0" and "1.2" count as different versions; a
            // mandatory release is prompted even when its version was ignored.
            if (!info.IsMandatory && info.Version == ignored)
            {
                Log.Information("版本 {Version} 已被用户忽略，本次启动跳过提醒", info.Version);
                return;
            }

            Log.Information("发现新版本 {Version} mandatory={Mandatory}", info.Version, info.IsMandatory);
            PromptAndLaunchUpdater(info);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "更新检查失败");
        }
    }

    /// <summary>
    /// 用户主动点"检查更新"菜单触发。无论是否被忽略都会弹窗；
    /// 已是最新版时显示一条 MessageBox 告知，不静默。
    /// </summary>
    public static async Task CheckForUpdateInteractiveAsync(string appKey)
    {
        try
        {
            // Without a prior startup check, the fixed fallback base is used instead of the
            // configured one.
            var baseUrl = _lastBaseUrl
                          ?? "https://bom-server.example"; // CheckAndUpdateAsync 至少应已跑过一次
            var current = GetCurrentVersion();
            Log.Information("手动检查更新 appKey={AppKey} current={Version}", appKey, current);

            var info = await QueryLatestAsync(baseUrl, appKey, current);
            if (info is null || info.NeedUpdate != true)
            {
                Log.Information("手动检查：当前已是最新版本");
                MessageBox.Show($"当前已是最新版本 v{current}", "检查更新",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Log.Information("手动检查发现新版本 {Version} mandatory={Mandatory}", info.Version, info.IsMandatory);
            PromptAndLaunchUpdater(info);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "手动检查更新失败");
            // Timeouts, non-success HTTP statuses and JSON errors from QueryLatestAsync all end up
            // here and are shown to the user.
            MessageBox.Show($"检查更新失败：{ex.Message}", "检查更新",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static string? GetIgnoredVersion()
    {
        try
        {
            if (!File.Exists(PrefPath)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(PrefPath));
            // A missing property or a non-string value yields null, so a malformed preference file
            // simply means no version is ignored.
            return doc.RootElement.TryGetProperty("ignoredVersion", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "读取更新偏好失败");
            return null;
        }
    }

    private static void SaveIgnoredVersion(string version)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PrefPath)!);
            // The file is rewritten with this single property, so ignoring a newer version
            // replaces the previously ignored one.
            File.WriteAllText(PrefPath, JsonSerializer.Serialize(new { ignoredVersion = version }));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "保存更新偏好失败");
        }
    }

    /// <summary>
    /// 启动早期同步清理旧版残留的 {Exe}.old。
    /// </summary>
    public static void CleanupOldVersions()
    {
        try
        {
            var mainModule = Process.GetCurrentProcess().MainModule;

            // For an executable at D:\App\App.exe this checks D:\App\App.exe.old.
            var oldPath = mainModule!.FileName + ".old"; // BOMInventoryClient.exe.old
            if (File.Exists(oldPath))
            {
                File.Delete(oldPath);
                Log.Information("清理旧版本残留 {Path}", oldPath);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "清理旧版本残留失败");
        }
    }

    private static string GetCurrentVersion()
    {
        var v = typeof(UpdateService).Assembly.GetName().Version;
        return v is null ? "0.1.0" : v.ToString(3);
    }

    private static async Task<ReleaseInfo?> QueryLatestAsync(string baseUrl, string appKey, string currentVersion)
    {
        // A new client is created and disposed on each call; exceeding the 15-second timeout
        // throws to the caller's catch.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // TrimEnd prevents a double slash when the base ends in "/"; an appKey of "a b" is sent as
        // "app_key=a%20b".
        var url = $"{baseUrl.TrimEnd('/')}/api/v1/releases/latest" +
                  $"?app_key={Uri.EscapeDataString(appKey)}" +
                  $"&current_version={Uri.EscapeDataString(currentVersion)}" +
                  $"&channel={DefaultChannel}&platform={DefaultPlatform}";
        // GetStringAsync throws on a non-success status, so error responses never reach
        // deserialization.
        var body = await http.GetStringAsync(url);
        // Case-insensitive matching applies on top of the JsonPropertyName attributes; Code and
        // Msg are read but never checked.
        var resp = JsonSerializer.Deserialize<ApiResponse<ReleaseInfo>>(
            body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        return resp?.Data;
    }

    private static void PromptAndLaunchUpdater(ReleaseInfo info)
    {
        // 启动期检查在线程池上运行：提示框切回主窗口的 UI 线程显示。
        var ui = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.IsHandleCreated && !f.IsDisposed);
        // When no open form has a handle, ui is null and the dialog runs on the current thread.
        if (ui is { InvokeRequired: true })
        {
            // Invoke blocks until the re-entered call completes on the UI thread, where
            // InvokeRequired is false, so this branch runs at most once.
            ui.Invoke(new Action(() => PromptAndLaunchUpdater(info)));
            return;
        }

        using var dlg = new UpdatePromptDialog(info.Version, info.ReleaseNotes, info.IsMandatory);
        dlg.ShowDialog();

        // Only Update falls through to the launch steps; Ignore and every other choice return
        // without starting anything.
        switch (dlg.Choice)
        {
            case UpdatePromptDialog.UpdateChoice.Update:
                break; // 继续走升级流程
            case UpdatePromptDialog.UpdateChoice.Ignore:
                SaveIgnoredVersion(info.Version);
                Log.Information("用户选择忽略版本 {Version}，后续启动不再提醒", info.Version);
                return;
            default: // Later / 关闭弹窗
                Log.Information("用户选择稍后更新 {Version}", info.Version);
                return;
        }

        // 找到 updater：与当前主程序同目录
        var baseDir = AppContext.BaseDirectory;
        // The updater is expected in the application base directory, not the working directory.
        var updaterPath = Path.Combine(baseDir, UpdaterExeName);
        if (!File.Exists(updaterPath))
        {
            Log.Error("未找到更新程序 {Path}", updaterPath);
            MessageBox.Show($"未找到更新程序：{UpdaterExeName}", "更新失败",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The resolved path of the running executable becomes TargetExe, and the process id is
        // sent alongside it.
        var currentExe = Process.GetCurrentProcess().MainModule!.FileName!;

        // Release fields are copied unchanged from the server response, including a FileSize that
        // may be null.
        var task = new UpdateTaskFile
        {
            TargetExe = currentExe,
            MainProcessId = Environment.ProcessId,
            Version = info.Version,
            ReleaseNotes = info.ReleaseNotes,
            DownloadUrl = info.DownloadUrl,
            FileSize = info.FileSize,
            FileHash = info.FileHash,
            FileName = info.FileName
        };

        var appDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BOMInventoryClient");
        Directory.CreateDirectory(appDir);
        var taskPath = Path.Combine(appDir, "update_task.json");
        // The task file is written before the updater starts, overwriting any previous one, so the
        // file exists once the updater begins.
        File.WriteAllText(taskPath, JsonSerializer.Serialize(task, new JsonSerializerOptions { WriteIndented = false }));

        Log.Information("启动更新程序 {Updater}，主程序即将退出", updaterPath);
        try
        {
            // 用 ArgumentList 传任务文件路径，路径含空格时也能作为单个参数传递。
            var psi = new ProcessStartInfo
            {
                FileName = updaterPath,
                UseShellExecute = true,
                WorkingDirectory = baseDir,
                ArgumentList = { taskPath }
            };
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "启动更新程序失败");
            MessageBox.Show($"启动更新程序失败：{ex.Message}", "更新失败",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            // After a failed launch, the task file stays on disk and this process keeps running.
            return;
        }

        // 主程序退出让 updater 接管。Environment.Exit 立即终止本进程。
        Environment.Exit(0);
    }

    /// <summary>
    /// Response envelope; only Data is used by QueryLatestAsync.
    /// </summary>
    private sealed class ApiResponse<T>
    {
        [JsonPropertyName("code")] public int Code { get; set; }
        [JsonPropertyName("msg")] public string? Msg { get; set; }
        [JsonPropertyName("data")] public T? Data { get; set; }
    }

    /// <summary>
    /// String properties default to "" when the server omits them, so the dialog and the task file
    /// never receive null for those fields.
    /// </summary>
    public sealed class ReleaseInfo
    {
        [JsonPropertyName("need_update")] public bool NeedUpdate { get; set; }
        [JsonPropertyName("is_mandatory")] public bool IsMandatory { get; set; }
        [JsonPropertyName("app_key")] public string AppKey { get; set; } = "";
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("release_notes")] public string? ReleaseNotes { get; set; }
        [JsonPropertyName("file_name")] public string FileName { get; set; } = "";
        [JsonPropertyName("file_size")] public long? FileSize { get; set; }
        [JsonPropertyName("file_hash")] public string FileHash { get; set; } = "";
        [JsonPropertyName("download_url")] public string DownloadUrl { get; set; } = "";
        [JsonPropertyName("published_at")] public DateTime? PublishedAt { get; set; }
    }

    /// <summary>与 BOMUpdater 约定的 update_task.json 结构</summary>
    private sealed class UpdateTaskFile
    {
        /// <summary>
        /// Snake_case names set the JSON layout of update_task.json, which the updater reads;
        /// renaming any attribute changes that layout.
        /// </summary>
        [JsonPropertyName("target_exe")] public string TargetExe { get; set; } = "";
        [JsonPropertyName("main_process_id")] public int MainProcessId { get; set; }
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("release_notes")] public string? ReleaseNotes { get; set; }
        [JsonPropertyName("download_url")] public string DownloadUrl { get; set; } = "";
        [JsonPropertyName("file_size")] public long? FileSize { get; set; }
        [JsonPropertyName("file_hash")] public string FileHash { get; set; } = "";
        [JsonPropertyName("file_name")] public string FileName { get; set; } = "";
    }
}
