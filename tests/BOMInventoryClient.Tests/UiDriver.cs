namespace BOMInventoryClient.Tests;

/// <summary>Shows a modal window and drives it from a script running inside its message loop.</summary>
public static class UiDriver
{
    public static DialogResult ShowDialog(Form form, Func<Task> script)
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
