/*
 * Takes an exclusive lifetime handle on the launcher's staging folder before any window opens and
 * keeps it until the process exits. If the handle cannot be taken, the main window is never
 * created. Instead a small window built in code says an update is finishing, and the application
 * ends with exit code 1.
 */
using System;
using System.IO;
using System.Windows;

namespace Cyleren.Launcher.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Held open for the whole run, and disposed only in OnExit, so the folder stays locked for as
    /// long as this launcher is alive.
    /// </summary>
    private FileStream? bootstrapLifetime;

    protected override void OnStartup(StartupEventArgs e)
    {
        try { bootstrapLifetime = LauncherBootstrap.RuntimeLock(LauncherBootstrap.StagingRoot); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Clearing StartupUri stops WPF from creating MainWindow, and the return skips
            // base.OnStartup entirely.
            StartupUri = null;
            new LauncherStartupNotice("A launcher update is finishing. Close this window and try again shortly.").ShowDialog();
            Shutdown(1);
            return;
        }
        base.OnStartup(e);
    }
    protected override void OnExit(ExitEventArgs e) { bootstrapLifetime?.Dispose(); base.OnExit(e); }
}

/// <summary>
/// Builds its content in code and takes its styles from the application resources.
/// </summary>
internal sealed class LauncherStartupNotice : Window
{
    internal LauncherStartupNotice(string message)
    {
        Title = "ElviFen";
        Width = 470;
        MinWidth = 360;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Style = (Style)FindResource(typeof(Window));
        Icon = (System.Windows.Media.ImageSource)FindResource("AppIconImage");
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(24) };
        Content = panel;
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Launcher", FontSize = 24, Margin = new Thickness(0,0,0,12) });
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = message });
        var close = new System.Windows.Controls.Button { Content = "Close", Style = (Style)FindResource("PrimaryButton"), Margin = new Thickness(0,16,0,0) };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
    }
}
