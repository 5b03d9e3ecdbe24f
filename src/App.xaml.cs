/*
 * Handles application startup. It either hands the arguments to the command-line runner and exits,
 * or opens the main window and, when given a single existing .bratedex file, loads that file.
 */
using System;
using System.IO;
using System.Windows;
using Bratedex.LabelStudio.Services;

namespace Bratedex.LabelStudio;

/// <summary>
/// Standalone app entry.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Headless mode: CliRunner handles the args and the app exits; otherwise the app starts
        // normally, opening a .bratedex file passed as the only argument.
        if (CliRunner.TryRun(e.Args))
        {
            // Shutdown passes Environment.ExitCode on as the process exit code, and the return
            // skips creating any window.
            Shutdown(Environment.ExitCode);
            return;
        }

        var main = new MainWindow();
        // All three conditions must hold: exactly one argument, an existing file and the .bratedex
        // extension, matched case-insensitively. Any other arguments start a normal session.
        bool openedViaFile = e.Args.Length == 1
            && File.Exists(e.Args[0])
            && e.Args[0].EndsWith(".bratedex", StringComparison.OrdinalIgnoreCase);
        // This flag is set before Show, and the template is opened only after the window is shown,
        // by Start, which first offers the recovery snapshot as a normal start does.
        main.SuppressWelcome = openedViaFile;
        main.Show();
        if (openedViaFile) main.Start(e.Args[0]);
    }
}
