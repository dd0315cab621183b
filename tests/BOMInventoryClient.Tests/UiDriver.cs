using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace BOMInventoryClient.Tests;

/// <summary>
/// Shows a modal window and drives it from a script running inside its message loop. All windows
/// run on one UI thread of the tests' own, started before any control exists: Mono posts every
/// Windows Forms continuation to the thread that made the first control.
/// </summary>
public static class UiDriver
{
    private static readonly Control Ui = StartUiThread();

    [ModuleInitializer]
    internal static void StartBeforeAnyControl() => _ = Ui;

    private static Control StartUiThread()
    {
        Control? marshal = null;
        Exception? failed = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            try
            {
                marshal = new Control();
                _ = marshal.Handle;
                Application.ThreadException += (_, e) => OnUiException(e.Exception);
            }
            catch (Exception ex) { failed = ex; }
            ready.Set();
            // A main window run inside (as the program runs it) ends with a quit message: pump on.
            while (failed == null) Application.Run();
        }) { IsBackground = true, Name = "UI" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return failed == null ? marshal! : throw new InvalidOperationException("no UI thread (is there a display?)", failed);
    }

    private static readonly List<Exception> UiErrors = new();

    /// <summary>
    /// An exception the UI thread did not handle fails the test that runs; Mono's own Windows Forms
    /// sometimes throws inside a paint (no frame of this program): that is reported, not failed.
    /// </summary>
    private static void OnUiException(Exception ex)
    {
        if (ex.StackTrace?.Contains("BOMInventoryClient") == true) UiErrors.Add(ex);
        else Console.Error.WriteLine("Mono Windows Forms: " + ex.Message);
    }

    /// <summary>Runs the work on the UI thread (e.g. to build a window that starts timers) and rethrows its failure here.</summary>
    public static T OnUi<T>(Func<T> work)
    {
        if (!Ui.InvokeRequired) return work();
        T result = default!;
        ExceptionDispatchInfo? error = null;
        Ui.Invoke(new Action(() =>
        {
            try { result = work(); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
        }));
        error?.Throw();
        return result;
    }

    public static DialogResult ShowDialog(Form form, Func<Task> script) => Run(form.ShowDialog, script);

    /// <summary>
    /// Runs the blocking UI work (a modal window, or the program's Main) on the UI thread with the
    /// script started inside its message loop; when the script ends, every window still open closes.
    /// </summary>
    public static T Run<T>(Func<T> blocking, Func<Task> script) => OnUi(() =>
    {
        Task? run = null;
        // Ticks on after the script starts: a modal loop told to end under a nested one ends only
        // at its next message, and under Xvfb an idle loop gets none.
        var tick = new System.Windows.Forms.Timer { Interval = 50 };
        tick.Tick += (_, _) => run ??= RunAsync(script);
        tick.Start();
        var context = SynchronizationContext.Current;
        var result = blocking();
        tick.Dispose();
        // Mono swaps the Windows Forms context for a thread-pool one when the program's own
        // Application.Run ends; every later await would then touch windows from pool threads.
        SynchronizationContext.SetSynchronizationContext(context);
        // The script may still be awaiting when the window closes: let it finish here.
        while (run is { IsCompleted: false })
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        run?.GetAwaiter().GetResult();
        // Windows left behind are finalized now, while no script enumerates the open windows:
        // Mono's finalizer removes them from that list on its own thread.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        if (UiErrors.Count > 0)
        {
            var error = UiErrors[0];
            UiErrors.Clear();
            ExceptionDispatchInfo.Capture(error).Throw();
        }
        return result;
    });

    private static async Task RunAsync(Func<Task> script)
    {
        try { await script(); }
        finally
        {
            // Topmost first, each gone before the next: nested modal loops end from the inside out.
            foreach (var open in Application.OpenForms.Cast<Form>().Where(f => f.Visible).Reverse().ToList())
            {
                open.Close();
                for (var i = 0; i < 100 && open.Visible; i++) await Task.Delay(50);
            }
        }
    }

    /// <summary>Closes a window and waits until it is gone, so the next look-up cannot find it again.</summary>
    public static async Task Close(Form form)
    {
        form.Close();
        await Until(() => !form.Visible);
    }

    public static async Task Until(Func<bool> condition, int timeoutMs = 15000)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("condition not met");
            await Task.Delay(50);
        }
    }

    /// <summary>Hosts a page in a window the way MainForm's manage menu does, and drives it.</summary>
    public static void ShowPage(UserControl page, Func<Task> script) => OnUi(() =>
    {
        using var form = new Form { Text = page.GetType().Name, Width = 1100, Height = 720 };
        page.Dock = DockStyle.Fill;
        form.Controls.Add(page);
        return ShowDialog(form, script);
    });

    /// <summary>Clicks from a posted message, so a modal window the click opens does not block the script.</summary>
    public static void Click(Button button) => button.BeginInvoke(new Action(button.PerformClick));

    /// <summary>The visible button with that text (pages name their buttons by text only).</summary>
    public static Button Button(Control root, string text) =>
        All(root).OfType<Button>().First(b => b.Text == text && b.Visible);

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>Waits for a message box, answers it ("OK", "Yes", "No", "Cancel" under Mono) and returns its message.</summary>
    public static async Task<string> AnswerMessageBox(string button = "OK")
    {
        Form? box = null;
        await Until(() => (box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible)) != null);
        var text = (string?)box!.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(box) ?? "";
        box.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
        await Settle(box);
        return text;
    }

    /// <summary>Waits for Mono's open / save file dialog, types the path and confirms it.</summary>
    public static async Task AnswerFileDialog(string path)
    {
        Form? dlg = null;
        await Until(() => (dlg = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "DialogForm" && f.Visible
            && f.Controls.OfType<Button>().Any(b => b.Text is "Open" or "Save"))) != null);
        dlg!.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        dlg.Controls.OfType<Button>().First(b => b.Text is "Open" or "Save").PerformClick();
        await Settle(dlg);
    }

    /// <summary>Lets the code that showed the closed box run on (e.g. re-enable its button) before the script goes on.</summary>
    private static async Task Settle(Form closed)
    {
        await Until(() => !closed.Visible);
        await Task.Delay(100);
    }

    public static T Find<T>(Control root, string name) where T : Control =>
        (T)root.Controls.Find(name, true).Single();

    /// <summary>Waits for a visible window of that type and returns the topmost.</summary>
    public static async Task<T> Opened<T>() where T : Form
    {
        await Until(() => OpenForm<T>() != null);
        return OpenForm<T>()!;
    }

    /// <summary>The cells of a grid column as text, top row first.</summary>
    public static string[] Column(DataGridView grid, string name) =>
        grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[name].Value)).ToArray();

    /// <summary>Makes the row whose cell in that column shows the value the current one.</summary>
    public static void Select(DataGridView grid, string column, string value) =>
        grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells[column].Value) == value).Cells[column];

    /// <summary>The topmost visible window of that type.</summary>
    public static T? OpenForm<T>() where T : Form => Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible);
}
