/*
 * A modal window that runs one download, update, repair or launcher staging job and shows its
 * DeliveryProgress. Cancel stops the job through its token; closing is refused while it runs.
 * Succeeded is true only when the job finished. With closeWhenComplete the window closes itself
 * on success, otherwise it stays open showing the result until the user closes it.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Cyleren.Launcher.Desktop;

/// <summary>
/// The job starts when the window loads, with a Progress that reports back on the UI thread to
/// update the bar and status. One button serves both purposes: while the job runs it requests
/// cancellation, and afterwards it closes the window. Each failure kind maps to its own status text
/// and leaves Succeeded false. The token source belongs to the window and is disposed when the
/// window closes.
/// </summary>
internal sealed class TransferDialog : Window
{
    /// <summary>
    /// The work receives this token. It is disposed on Closed, and closing is refused while the
    /// work runs, so the work does not see it disposed while it is still running.
    /// </summary>
    private readonly CancellationTokenSource cancel = new();
    /// <summary>
    /// Set for the span of the awaited work. It selects the button's meaning and whether Closing is
    /// vetoed.
    /// </summary>
    private bool running;
    internal bool Succeeded { get; private set; }

    internal TransferDialog(Window owner, string name, string action, Func<IProgress<DeliveryProgress>, CancellationToken, Task> work, bool closeWhenComplete)
    {
        Owner = owner; Title = action + " " + name; Width = 480; MinWidth = 380; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Style = (Style)FindResource(typeof(Window)); Icon = (System.Windows.Media.ImageSource)FindResource("AppIconImage");
        var panel = new StackPanel { Margin = new Thickness(24) };
        var status = new TextBlock { Text = "Preparing…", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
        var bar = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 0, 0, 16) };
        var button = new Button { Content = "Cancel" };
        panel.Children.Add(new TextBlock { Text = action + " " + name, FontSize = 22 });
        panel.Children.Add(status); panel.Children.Add(bar); panel.Children.Add(button);
        Content = panel;
        var progress = new Progress<DeliveryProgress>(p =>
        {
            bar.Value = p.Percent;
            status.Text = p.Stage switch
            {
                DeliveryStage.Authorising => "Checking access…",
                DeliveryStage.WaitingForApplication => "Waiting for the application to close…",
                DeliveryStage.Downloading => $"Downloading and verifying… {p.Percent:0}%",
                DeliveryStage.Installing => "Installing verified files…",
                _ => "Verified."
            };
        });
        button.Click += (_, _) => { if (running) { cancel.Cancel(); button.IsEnabled = false; status.Text = "Cancelling…"; } else Close(); };
        // Closing with the title-bar button or Alt+F4 during the job only requests cancellation.
        // The user closes the window again once the job has stopped.
        Closing += (_, e) => { if (running) { e.Cancel = true; cancel.Cancel(); } };
        Closed += (_, _) => cancel.Dispose();
        Loaded += async (_, _) =>
        {
            running = true;
            try { await work(progress, cancel.Token); Succeeded = true; bar.Value = 100; status.Text = action + " complete. All files verified."; }
            catch (OperationCanceledException) { status.Text = action + " cancelled. Verified files are kept for the next attempt."; }
            catch (ServiceException refused) { status.Text = refused.Message; }
            catch (HttpRequestException) { status.Text = "Network or provider unavailable. Retry to resume verified files."; }
            catch (Exception) { status.Text = action + " could not be verified safely. Retry, or contact the owner."; }
            finally { running = false; button.Content = "Close"; button.IsEnabled = true; }
            // This runs after finally has cleared running, so the Closing handler does not veto
            // the close that DialogResult starts.
            if (Succeeded && closeWhenComplete) DialogResult = true;
        };
    }
}
