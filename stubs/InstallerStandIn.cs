/*
 * Stand-in, not part of the product: plays the two outside programs that ProgressWindow works with.
 * With no arguments it is the updated app and shows a plain main window until closed. With
 * <version> <seconds> [restart|interrupt] it is the installer: it creates the Ready and Installed
 * events named from its own process id, starts ProgressWindow.exe from its own folder, waits for
 * Ready, then "installs" for <seconds>. With interrupt it exits without setting Installed;
 * otherwise it sets Installed, and with restart it also starts itself as the updated app.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

static class InstallerStandIn
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            new Application().Run(new Window { Title = "Updated app (stand-in)", Width = 480, Height = 320 });
            return;
        }

        int id = Process.GetCurrentProcess().Id;
        var prefix = @"Local\DenoUpdater." + id + ".";
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        string word = args.Length > 2 ? args[2] : "";
        // Manual reset, so that every poll of the window sees Installed once it is set.
        using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, prefix + "Ready"))
        using (var installed = new EventWaitHandle(false, EventResetMode.ManualReset, prefix + "Installed"))
        {
            Process.Start(Path.Combine(folder, "ProgressWindow.exe"), args[0] + " " + id);
            ready.WaitOne();
            Thread.Sleep(TimeSpan.FromSeconds(int.Parse(args[1])));
            if (word == "interrupt") return;
            installed.Set();
            if (word == "restart") Process.Start(Path.Combine(folder, "deno-updater.exe"));
        }
    }
}
