// Stand-in for BOMUpdater.exe, the separate program that installs a new client version. It installs
// nothing: it records the update task file it was given (update_task.json written by
// UpdateService) in updater.log beside that file, so the update flow can be followed to its end.
using System;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0 || !File.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: BOMUpdater <update_task.json>");
            return 2;
        }
        var log = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0]))!, "updater.log");
        File.AppendAllText(log, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {args[0]}{Environment.NewLine}{File.ReadAllText(args[0])}{Environment.NewLine}");
        Console.WriteLine("update task recorded in " + log);
        return 0;
    }
}
