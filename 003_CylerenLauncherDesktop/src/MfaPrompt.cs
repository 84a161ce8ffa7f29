/*
 * A modal window that asks for the authenticator code and passes it to the verify callback. An
 * empty code is refused before any call; a refused code shows the service's message and the window
 * stays open. DialogResult is true only after verify succeeds.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Cyleren.Launcher.Desktop;

/// <summary>
/// Builds the whole layout in code from the application's Window style, icon and named styles.
/// Pressing Verify trims the input and disables both buttons while the callback runs, so the code
/// cannot be sent twice or the window cancelled mid-call. A ServiceException clears the code so it
/// can be typed again, while a network failure keeps it for a retry. Cancel and Escape close the
/// window with no result.
/// </summary>
internal sealed class MfaPrompt : Window
{
    internal MfaPrompt(Window owner, Func<string, Task> verify)
    {
        Owner = owner; Title = "Authenticator"; Width = 420; MinWidth = 360; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Style = (Style)FindResource(typeof(Window)); Icon = (System.Windows.Media.ImageSource)FindResource("AppIconImage");
        var panel = new StackPanel { Margin = new Thickness(24) };
        // MaxLength limits only what can be typed. The callback decides whether the trimmed code
        // is acceptable.
        var code = new TextBox { MaxLength = 12, Margin = new Thickness(0, 0, 0, 12) };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        var confirm = new Button { Content = "Verify", IsDefault = true, Style = (Style)FindResource("PrimaryButton") };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        panel.Children.Add(new TextBlock { Text = "Authenticator code", FontSize = 22, Margin = new Thickness(0, 0, 0, 8) });
        panel.Children.Add(new TextBlock { Text = "Enter the code from your authenticator app.", Style = (Style)FindResource("Muted"), Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(code); panel.Children.Add(status);
        var actions = new WrapPanel(); actions.Children.Add(confirm); actions.Children.Add(cancel); panel.Children.Add(actions);
        Content = panel;
        confirm.Click += async (_, _) =>
        {
            var value = code.Text.Trim();
            if (value.Length == 0) { status.Text = "Enter the code from your authenticator app."; return; }
            confirm.IsEnabled = cancel.IsEnabled = false;
            // Setting DialogResult closes the window, which in WPF works only when it was opened
            // with ShowDialog. The finally block still runs afterwards, on the closed window.
            try { await verify(value); DialogResult = true; }
            catch (ServiceException refused) { status.Text = refused.Message; code.Clear(); }
            catch (HttpRequestException) { status.Text = "Network or provider unavailable. Please retry later."; }
            finally { confirm.IsEnabled = cancel.IsEnabled = true; }
        };
        // Focus goes to the code box once the window is shown, so the user can type immediately
        // and press Enter to verify.
        Loaded += (_, _) => code.Focus();
    }
}
