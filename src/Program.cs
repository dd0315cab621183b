/*
 * Starts the Windows Forms inventory client and keeps it to one running copy per user session. A
 * second launch signals the first through a named event, which a background thread waits on to
 * bring a window forward, and then exits. The first copy installs process-wide exception hooks,
 * pins the working directory, loads the optional appsettings.json, sets up Serilog and builds the
 * DI container. It then initializes the local cache, restores the saved session and silently
 * refreshes an expired token, shows the login dialog if needed, ensures an organization context,
 * starts a background update check and runs the main form.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Refit;
using Serilog;
using BOMInventoryClient.Cache;
using BOMInventoryClient.Forms;
using BOMInventoryClient.Http;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;

namespace BOMInventoryClient;

static class Program
{
    /// <summary>
    /// Both names use the Local\ namespace, so they are scoped to the current Windows session;
    /// every launch must use the same strings to find the first copy.
    /// </summary>
    private const string SingleInstanceMutexName = "Local\\BOMInventoryClient-SingleInstance-v1";
    private const string ActivateEventName = "Local\\BOMInventoryClient-Activate-v1";

    /// <summary>
    /// Set only once, inside Main, after ConfigureServices; it is null before then.
    /// </summary>
    private static IServiceProvider? _services;
    /// <summary>
    /// Kept in a static so the mutex handle stays open for the whole process, which is what makes
    /// later launches see createdNew as false.
    /// </summary>
    private static Mutex? _singleInstanceMutex;

    [STAThread]
    static void Main()
    {
        // 单实例：已有实例在运行时通知其激活窗口，本进程提示后退出。
        try
        {
            // createdNew is false when another process already created the mutex; an
            // AbandonedMutexException is swallowed and startup continues as the first copy.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);
            if (!createdNew)
            {
                SignalExistingInstance();
                MessageBox.Show("BOM 库存管理系统已在运行中，请勿重复启动。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }
        catch (AbandonedMutexException) { }

        // Started before any window exists, so a second launch during login can still raise the
        // login dialog through the fallback to the first open form.
        StartActivationListener();
        UpdateService.CleanupOldVersions();

        // 全局拦截所有未捕获异常：无论是否崩出主窗体，都落盘到 crash.log 并写 Serilog、弹 MessageBox 告知用户。
        // 之前的 ThreadException 只覆盖 UI 线程，且窗口一关进程就直接退出，难以排查"客户端突然关闭"类问题。
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // SetUnhandledExceptionMode must run before any form is created or WinForms throws; with
        // CatchException, UI-thread exceptions reach OnThreadException and the message loop keeps
        // running.
        Application.ThreadException += OnThreadException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // Both calls must also come before the first window is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // 固定工作目录（%LocalAppData%）避免被父进程（如启动器 cmd）的 cwd 误导：
        // Environment.CurrentDirectory 会继承父进程，导致相对路径全部解析错位。我们把 cwd 强制
        // 设成用户数据目录，相对路径都相对它解析，稳定。
        var dataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // If no local application data folder is reported, the inherited working directory is
        // kept.
        if (!string.IsNullOrEmpty(dataDir)) Environment.CurrentDirectory = Directory.CreateDirectory(dataDir).FullName;

        // Read from the executable's folder, not the working directory that was just changed; the
        // file is optional, so every key read below may be null.
        var config = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .Build();

        // LogPath 支持 %VAR% 占位符（如 appsettings 中用 %APPDATA%\BOMInventoryClient\logs\app.log），
        // 避免将可变盘符硬编码进文件导致不同机器迁移时日志路径错位。
        var rawLogPath = config["Logging:LogPath"]
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BOMInventoryClient", "logs", "app.log");
        // For example, %APPDATA%\BOMInventoryClient\logs\app.log expands to the user's roaming
        // folder; unknown variables stay as written.
        var logPath = Environment.ExpandEnvironmentVariables(rawLogPath);
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);

        // shared allows several processes to write the same file; daily rolling adds a date to the
        // file name and keeps the newest 14 files.
        Log.Logger = new LoggerConfiguration()
            .ReadFrom.Configuration(config)
            .WriteTo.File(logPath,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                shared: true,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14)
            .CreateLogger();

        // The finally flushes the logger on every exit path, including the early return when login
        // is cancelled.
        try
        {
            Log.Information("应用启动");

            var services = new ServiceCollection();
            ConfigureServices(services, config);
            _services = services.BuildServiceProvider();

            // 数据库初始化。
            _services.GetRequiredService<LocalCache>().Initialize();

            // 会话恢复 + token 静默刷新
            var session = _services.GetRequiredService<UserSession>();
            session.LoadFromDisk();
            var apiBase = ApiBase.Resolve(config["ApiClient:BaseUrl"]);
            if (session.IsAuthenticated && session.IsTokenExpired)
            {
                Log.Information("access token 已过期，尝试静默刷新");
                // Blocks startup until the refresh finishes; a failure clears the session so the
                // login branch below runs.
                var refreshed = TokenRefresher.RefreshAsync(session, apiBase).GetAwaiter().GetResult();
                if (refreshed)
                    Log.Information("令牌静默刷新成功");
                else
                {
                    Log.Warning("令牌刷新失败，清除会话并要求重新登录");
                    session.Clear();
                }
            }
            // Also reached after a failed refresh has cleared the session.
            if (!session.IsAuthenticated)
            {
                Log.Information("未登录，准备显示 LoginForm");
                var loginForm = _services.GetRequiredService<LoginForm>();
                Log.Information("LoginForm 实例化完成，准备 ShowDialog");
                // ShowDialog runs its own message loop; any result other than OK ends the app
                // without creating MainForm.
                var result = loginForm.ShowDialog();
                Log.Information("LoginForm ShowDialog 返回 {Result}", result);
                if (result != DialogResult.OK)
                {
                    Log.Information("用户在登录窗体取消，退出应用");
                    return;
                }
            }

            // 组织上下文确保：保证工作台首开即能进组织视角加载数据；失败不阻止启动。
            if (!OrgContextEnsurer.EnsureAsync(session, apiBase).GetAwaiter().GetResult())
            {
                // A false result is logged only, and startup goes on.
                Log.Warning("组织上下文确保失败（无组织或切换接口不可用），继续启动");
            }
            else
            {
                Log.Information("组织上下文已就绪 orgId={OrgId}", session.CurrentOrgId);
            }

            // Resolved only once a session exists, either restored or created by the login dialog.
            var mainForm = _services.GetRequiredService<MainForm>();
            Log.Information("MainForm 实例化完成，准备 Application.Run");

            // 启动期检查更新，fire-and-forget，失败只记日志。
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // The catch keeps a failed check from surfacing as an unobserved task exception.
                try { await UpdateService.CheckAndUpdateAsync(config, "bom-inventory-client"); }
                catch (Exception ex) { Log.Error(ex, "更新检查后台任务异常"); }
            });

            // Blocks until the main form closes; the activation thread is a background thread and
            // does not keep the process alive.
            Application.Run(mainForm);

            Log.Information("Application.Run 返回，应用退出");
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "应用启动失败");
            MessageBox.Show($"应用启动失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>通知已运行的实例把窗口激活到前台。</summary>
    private static void SignalExistingInstance()
    {
        try
        {
            // Returns false when the first copy could not create the event, and then only the
            // message box is shown.
            if (EventWaitHandle.TryOpenExisting(ActivateEventName, out var handle))
            {
                using (handle)
                {
                    handle.Set();
                }
            }
        }
        catch { /* 静默 */ }
    }

    /// <summary>后台线程等待激活信号，收到后还原并激活主窗体。</summary>
    private static void StartActivationListener()
    {
        EventWaitHandle activateEvent;
        try
        {
            // AutoReset means each Set releases one WaitOne and then resets, so every second
            // launch causes one activation; if creation fails, there is no listener.
            activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
        }
        catch
        {
            return;
        }

        var thread = new Thread(() =>
        {
            // WaitOne blocks with no timeout, so the loop lasts as long as the process does.
            while (activateEvent.WaitOne())
            {
                try
                {
                    Form? target = null;
                    // MainForm is preferred; otherwise the first open form is used, for example
                    // the login dialog.
                    for (int i = 0; i < Application.OpenForms.Count; i++)
                    {
                        if (Application.OpenForms[i] is MainForm)
                        {
                            target = Application.OpenForms[i];
                            break;
                        }
                    }
                    if (target == null)
                        target = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                    if (target == null)
                        continue;

                    var form = target;
                    // BeginInvoke queues the restore and activate calls on the form's own UI
                    // thread and does not wait for them.
                    form.BeginInvoke(new Action(() =>
                    {
                        if (form.WindowState == FormWindowState.Minimized)
                            form.WindowState = FormWindowState.Normal;
                        form.Show();
                        form.Activate();
                    }));
                }
                catch { /* 静默 */ }
            }
        })
        {
            IsBackground = true,
            Name = "SingleInstanceActivation"
        };
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
    }

    private static void ConfigureServices(IServiceCollection services, IConfiguration config)
    {
        // Registered as IConfiguration, the static type of the argument.
        services.AddSingleton(config);
        services.AddSingleton<UserSession>();
        services.AddSingleton<LocalCache>();

        var apiBase = ApiBase.Resolve(config["ApiClient:BaseUrl"]);

        // Names map in snake_case, so OrgId is sent as org_id; property matching when reading
        // ignores case, and null properties are left out of request bodies.
        var refitSettings = new Refit.RefitSettings
        {
            ContentSerializer = new Refit.SystemTextJsonContentSerializer(new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            })
        };

        services.AddRefitClient<IApiService>(refitSettings)
            .ConfigureHttpClient(c =>
            {
                c.BaseAddress = new Uri(apiBase);
                // For example, a setting of "45" gives 45 seconds; a missing or non-numeric value
                // gives 30.
                c.Timeout = TimeSpan.FromSeconds(int.TryParse(config["ApiClient:TimeoutSeconds"], out var t) ? t : 30);
            })
            .AddHttpMessageHandler<AuthenticatedHttpClientHandler>();
        // The handler must be transient, because each HttpClient pipeline built by the factory
        // needs its own delegating handler instance.
        services.AddTransient<AuthenticatedHttpClientHandler>();

        // 便捷封装客户端 "api"（ApiClient 通过 CreateClient("api") 构建），带同一鉴权 AuthenticatedHttpClientHandler。
        services.AddHttpClient("api", c =>
        {
            c.BaseAddress = new Uri(apiBase);
            c.Timeout = TimeSpan.FromSeconds(int.TryParse(config["ApiClient:TimeoutSeconds"], out var t) ? t : 30);
        }).AddHttpMessageHandler<AuthenticatedHttpClientHandler>();
        // One ApiClient for the whole process, holding a single client created from the "api"
        // registration.
        services.AddSingleton<ApiClient>(sp => new ApiClient(
            sp.GetRequiredService<IApiService>(),
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("api")));

        // The forms are singletons, so one instance of each is reused for the life of the
        // container.
        services.AddSingleton<MainForm>();
        services.AddSingleton<LoginForm>();
        services.AddSingleton<RegisterForm>();
    }

    // ----------------- 异常钩子 -----------------
    // 1) UI 线程的未捕获异常（Designer/主循环） -> crash.log + Serilog + MessageBox
    private static void OnThreadException(object? sender, ThreadExceptionEventArgs e)
    {
        // Falls back to a placeholder so the dump and the message box never receive null.
        var ex = e.Exception ?? new Exception("Unknown UI thread exception");
        // Written first because it does not depend on Serilog being configured.
        WriteCrashDump("UI_THREAD", ex);
        try { Log.Error(ex, "UI 线程未捕获异常"); } catch { /* Log 还没ready，swallow 防止挡信息 */ }
        try
        {
            MessageBox.Show($"发生未处理异常：{ex.Message}\n\n详细信息已写入 crash.log", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch { /* GUI 崩溃后 MessageBox 也可能失败，忽略 */ }
    }

    // 2) 后台线程（Task.Run / timer / socket 回调）引发的未捕获异常
    private static void OnDomainException(object? sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject can be a non-Exception object, so it is wrapped; the runtime still ends
        // the process after this handler returns.
        var ex = (e.ExceptionObject as Exception) ?? new Exception("Unknown AppDomain exception");
        WriteCrashDump("APP_DOMAIN", ex);
        try { Log.Error(ex, "AppDomain 未捕获异常"); } catch { }
    }

    // 3) async void、Task.Run 没 await 时抛出的 Task 异常
    private static void OnUnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        // SetObserved below stops the runtime from treating this as an unhandled exception.
        WriteCrashDump("UNOBSERVED_TASK", e.Exception);
        try { Log.Error(e.Exception, "未观察的 Task 异常"); } catch { }
        // 标记为已观察
        e.SetObserved();
    }

    /// <summary>把异常堆栈写到 %LocalAppData%\BOMInventoryClient\logs\crash.log，以便下次启动时直接定位失败原因。</summary>
    private static void WriteCrashDump(string kind, Exception ex)
    {
        try
        {
            // A fixed location that does not depend on Logging:LogPath, so crashes are still
            // recorded when the configuration failed.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BOMInventoryClient", "logs");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "crash.log");
            var sb = new System.Text.StringBuilder();
            // Local time.
            sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{kind}]");
            sb.AppendLine($"Exception: {ex.GetType().FullName}");
            sb.AppendLine($"Message: {ex.Message}");
            sb.AppendLine($"Source: {ex.Source}");
            sb.AppendLine("StackTrace:");
            sb.AppendLine(ex.StackTrace);
            var inner = ex.InnerException;
            int depth = 0;
            // Follows at most 10 nested inner exceptions.
            while (inner != null && depth < 10)
            {
                depth++;
                sb.AppendLine($"--- Inner[{depth}]: {inner.GetType().FullName}: {inner.Message}");
                sb.AppendLine(inner.StackTrace);
                inner = inner.InnerException;
            }
            sb.AppendLine();
            // WriteAllText overwrites the file, so crash.log holds only the most recent crash.
            File.WriteAllText(path, sb.ToString());
        }
        catch
        {
            // 写日志失败不能二次抛异常，静默即可
        }
    }
}
