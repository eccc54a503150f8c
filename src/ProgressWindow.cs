/*
 * Shows a WPF progress window for an installer process whose id is passed on the command line, and
 * sets a named "Ready" event once the window first renders. A 150 ms timer then polls whether the
 * installer has exited and whether the "Installed" event is set. Each result moves the window
 * through its installing, restarting and closed states, or to an explanation the user dismisses.
 * The restart ends when a process running the expected executable beside this program shows a main
 * window. If the installer process or either event is missing, Main returns without showing
 * anything.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

static class ProgressWindow
{
    [STAThread]
    public static void Main(string[] args)
    {
        int installerId;
        // args[0] is the version text shown in the window and args[1] the installer's process id;
        // any other shape exits silently.
        if (args.Length != 2 || !int.TryParse(args[1], out installerId)) return;

        // The installer's id in the event names ties this window to one installer run.
        var prefix = @"Local\DenoUpdater." + installerId + ".";
        try
        {
            using (var installer = Process.GetProcessById(installerId))
            using (var ready = EventWaitHandle.OpenExisting(prefix + "Ready"))
            using (var installed = EventWaitHandle.OpenExisting(prefix + "Installed"))
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Progress.xaml"))
            {
                var application = new Application();
                var window = (Window)XamlReader.Load(stream);
                var heading = (TextBlock)window.FindName("Heading");
                var detail = (TextBlock)window.FindName("Detail");
                var dismiss = (Button)window.FindName("Dismiss");
                var clock = new Stopwatch();
                var restart = new Stopwatch();
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                ((TextBlock)window.FindName("VersionTag")).Text = "v" + args[0];
                window.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
                {
                    if (e.ButtonState == MouseButtonState.Pressed) window.DragMove();
                };
                dismiss.Click += delegate { window.Close(); };

                // Stopping the timer first keeps later ticks from overwriting the message, so only
                // Dismiss remains active.
                Action<string, string> explain = delegate(string message, string hint)
                {
                    timer.Stop();
                    heading.Text = message;
                    detail.Text = hint;
                    window.Topmost = false;
                    ((UIElement)window.FindName("Progress")).Visibility = Visibility.Collapsed;
                    ((UIElement)window.FindName("Steps")).Visibility = Visibility.Collapsed;
                    dismiss.Visibility = Visibility.Visible;
                    dismiss.Focus();
                };

                window.ContentRendered += delegate
                {
                    // The guard makes sure the clock starts and Ready is set only once, even if
                    // ContentRendered fires again.
                    if (clock.IsRunning) return;
                    clock.Start();
                    ready.Set();
                    timer.Start();
                };

                timer.Tick += delegate
                {
                    bool dead = installer.HasExited;
                    // A zero timeout only checks the event and never blocks the UI thread.
                    bool success = installed.WaitOne(0);

                    // The installer exited without signalling Installed, so the install ended
                    // early.
                    if (dead && !success)
                    {
                        explain("Update interrupted", "Open Deno Updater and check the version before trying again.");
                        return;
                    }

                    // The 900 ms floor keeps the installing state visible briefly even when the
                    // install finishes at once. Checking restart.IsRunning makes this block run
                    // once.
                    if (success && !restart.IsRunning && clock.ElapsedMilliseconds >= 900)
                    {
                        restart.Start();
                        heading.Text = "Restarting Deno Updater";
                        detail.Text = "The new files are in place. Opening v" + args[0] + "…";
                        var installStep = (TextBlock)window.FindName("InstallStep");
                        installStep.Foreground = new SolidColorBrush(Color.FromRgb(115, 213, 201));
                        installStep.Text = "✓  Installed";
                        var restartStep = (TextBlock)window.FindName("RestartStep");
                        restartStep.Foreground = new SolidColorBrush(Color.FromRgb(195, 174, 255));
                        restartStep.Text = "●  Restarting";
                    }

                    // restart reads zero until success starts it. For example, if Installed is
                    // seen at 1.2 s, the window closes no earlier than about 2.1 s, and only once
                    // the app window appears.
                    if (dead && restart.ElapsedMilliseconds >= 900 && AppWindowVisible())
                    {
                        timer.Stop();
                        window.Close();
                        return;
                    }

                    // Reached only after the restart has begun, so the files are in place even
                    // though no window appeared within 20 s.
                    if (dead && restart.Elapsed.TotalSeconds > 20)
                        explain("Update installed", "If Deno Updater hasn’t reopened, start it from the Start menu.");

                    if (!dead && clock.Elapsed.TotalMinutes > 3)
                        explain("Taking longer than usual", "Windows is still running the installer. Closing this window leaves it running.");
                };

                // Run blocks until the window closes; the handles and stream are disposed after it
                // returns.
                application.Run(window);
            }
        }
        catch (ArgumentException) { }
        catch (WaitHandleCannotBeOpenedException) { }
    }

    private static bool AppWindowVisible()
    {
        var expected = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "deno-updater.exe");
        bool found = false;
        // Matching by name finds candidates, and the full path check below rejects copies
        // installed elsewhere.
        foreach (var process in Process.GetProcessesByName("deno-updater"))
        {
            using (process)
            {
                try
                {
                    if (process.MainWindowHandle != IntPtr.Zero &&
                        string.Equals(process.MainModule.FileName, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                    }
                }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }
        }
        return found;
    }
}
