namespace BOMInventoryClient.Tests;

/// <summary>Shows a modal window and drives it from a script running inside its message loop.</summary>
public static class UiDriver
{
    public static DialogResult ShowDialog(Form form, Func<Task> script)
    {
        // Mono's WindowsFormsSynchronizationContext posts to the thread that first used it, but xunit runs
        // each test on some pool thread: awaits here resume through a control of this thread instead (kept
        // undisposed, so a late continuation still has somewhere to go).
        WindowsFormsSynchronizationContext.AutoInstall = false;
        var marshal = new Control();
        marshal.CreateControl();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new ThreadContext(marshal));
        try { return ShowDialogHere(form, script); }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    private sealed class ThreadContext(Control marshal) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => marshal.BeginInvoke(d, state);
        public override void Send(SendOrPostCallback d, object? state) => marshal.Invoke(d, state);
        public override SynchronizationContext CreateCopy() => this;
    }

    private static DialogResult ShowDialogHere(Form form, Func<Task> script)
    {
        Task? run = null;
        var start = new System.Windows.Forms.Timer { Interval = 50 };
        start.Tick += (_, _) =>
        {
            start.Stop();
            run = RunAsync(form, script);
        };
        start.Start();
        var result = form.ShowDialog();
        start.Dispose();
        // The script may still be awaiting when the window closes: let it finish here.
        while (run is { IsCompleted: false })
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        run?.GetAwaiter().GetResult();
        return result;
    }

    private static async Task RunAsync(Form form, Func<Task> script)
    {
        try { await script(); }
        finally
        {
            foreach (var open in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f != form).Reverse().ToList())
                open.Close();
            if (form.Visible) form.Close();
        }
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
    public static void ShowPage(UserControl page, Func<Task> script)
    {
        using var form = new Form { Text = page.GetType().Name, Width = 1100, Height = 720 };
        page.Dock = DockStyle.Fill;
        form.Controls.Add(page);
        ShowDialog(form, script);
    }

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
    }

    public static T Find<T>(Control root, string name) where T : Control =>
        (T)root.Controls.Find(name, true).Single();

    public static T? OpenForm<T>() where T : Form => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);

    public static void Screenshot(Form form, string path)
    {
        using var bmp = new System.Drawing.Bitmap(form.Width, form.Height);
        form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
        bmp.Save(path);
    }
}
