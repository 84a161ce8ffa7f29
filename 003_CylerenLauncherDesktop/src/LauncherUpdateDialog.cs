/*
 * A modal window that finds, stages and approves a signed launcher update, and hands the owner a
 * verified helper path when it finishes. Every button action runs through Work, which blocks
 * re-entry and closing, turns failures into status text and saves the sign-in afterwards. Check
 * reads the installed selection and a fresh service answer. Download stages files through a
 * TransferDialog and then checks again, and Apply re-authorises the staged manifest and verifies
 * the helper. The fields available, prepared and installed carry results between these steps, and
 * each Check resets them.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Cyleren.Launcher.Desktop;

internal sealed class LauncherUpdateDialog : Window
{
    private readonly HostedClient service;
    private readonly string audience;
    private readonly Func<Task> save;
    private readonly TextBlock status = new() { Text = "Checking for launcher updates…", TextWrapping = TextWrapping.Wrap, Margin=new Thickness(0,12,0,16) };
    private readonly TextBlock version = new() { TextWrapping = TextWrapping.Wrap, Margin=new Thickness(0,0,0,12) };
    private readonly Button check = new() { Content = "Check for updates" };
    private readonly Button close = new() { Content = "Close" };
    private readonly string root;
    /// <summary>
    /// working blocks re-entry and closing. prepared becomes true only when Check has matched
    /// pending.json to the offered manifest and verified the staging folder.
    /// </summary>
    private bool working, prepared;
    /// <summary>
    /// Sequence of the installed release, sent to the service as the baseline; it stays 0 when
    /// selection.json is absent.
    /// </summary>
    private long installed;
    /// <summary>
    /// Discovery response for a newer release. While it is null, the primary button runs Check
    /// rather than Automatic.
    /// </summary>
    private JsonElement? available;
    /// <summary>
    /// Set only at the end of Apply, after every verification and the session test pass; the owner
    /// reads it once DialogResult is true.
    /// </summary>
    internal string? ApprovedHelperPath { get; private set; }

    internal LauncherUpdateDialog(Window owner, HostedClient service, string audience, Func<Task> save, bool offlinePreview = false)
    {
        Owner = owner; this.service = service; this.audience = audience; this.save = save; root = LauncherBootstrap.StagingRoot;
        Title = "Launcher updates"; Width = 540; MinWidth = 420; MaxHeight = 650; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Style = (Style)FindResource(typeof(Window)); Icon = (System.Windows.Media.ImageSource)FindResource("AppIconImage");
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text="Launcher updates", FontSize=25 });
        panel.Children.Add(version);
        panel.Children.Add(status);
        panel.Children.Add(new TextBlock { Text="Your applications, profiles and settings are kept. Applying closes only this launcher; EFT and Fish can keep running.", Style=(Style)FindResource("Muted"), Margin=new Thickness(0,0,0,16) });
        var actions = new WrapPanel();
        foreach (var button in new[] { check, close }) actions.Children.Add(button);
        panel.Children.Add(actions);
        Content = panel;
        check.Style = (Style)FindResource("PrimaryButton");
        // In offline preview the button does nothing, so the preview never reaches the service.
        check.Click += async (_, _) => { if (!offlinePreview) await Work(available is null ? Check : Automatic); };
        close.Click += (_,_) => Close();
        // Any close attempt, including the title-bar button, is refused while an action is
        // running.
        Closing += (_,e) => { if (working) e.Cancel = true; };
        Loaded += async (_, _) =>
        {
            if (offlinePreview)
            {
                version.Text = "Installed: preview 1 • Available: preview 2";
                status.Text = "A launcher update is available. Choose Update now; it will verify, apply and restart automatically. (Offline preview only)";
                check.Content = "Update now";
                return;
            }
            await Work(Check);
        };
    }

    private async Task Work(Func<Task> action)
    {
        // A second click while an action is still awaited returns at once, so actions never
        // overlap.
        if (working) return;
        working = true; foreach (var button in new[]{check,close}) button.IsEnabled = false;
        try { await action(); } 
        catch (ServiceException unavailable) { status.Text = unavailable.Message; }
        catch (HttpRequestException) { status.Text = "The update service could not be reached. Retry later; your installed launcher is unchanged."; }
        catch (Exception) { status.Text = "The update could not be verified safely. Retry, or contact the owner. Your installed launcher is unchanged."; }
        finally
        {
            // The save runs after every action, whether it succeeded or failed, except once Apply
            // has approved a helper, because Apply already saved. A failed save clears prepared
            // and overwrites the action's status text.
            try { if (ApprovedHelperPath is null) await save(); }
            catch { status.Text = "Your sign-in could not be saved. Sign in again before applying an update."; prepared = false; }
            working = false; foreach (var button in new[]{check,close}) button.IsEnabled = true;
        }
    }

    private async Task Check()
    {
        check.Visibility = Visibility.Visible; check.Content = "Check for updates";
        prepared=false; available=null; installed=0;
        var selectionPath=Path.Combine(root,"selection.json");
        if (File.Exists(selectionPath))
        {
            // Files larger than 12 × 1024 × 1024 = 12,582,912 bytes are refused unread, and Work
            // shows its generic verification message.
            if(new FileInfo(selectionPath).Length>12*1024*1024) throw new InvalidDataException();
            var selection=JsonSerializer.Deserialize<LauncherSelection>(await File.ReadAllTextAsync(selectionPath));
            // The current envelope is verified against the audience and the trusted keys before
            // its sequence is used as the baseline.
            var store=new LauncherUpdateStore(root,audience,TrustedSigners.Keys); var current=store.Verify(selection!.Current.Envelope);
            await store.Select(); installed=current.Sequence; version.Text="Installed: "+current.Manifest.Version;
        }
        else version.Text="Standalone preview copy";
        status.Text="Checking for updates…";
        var response=await LauncherUpdateDelivery.Discover(service,LauncherUpdateSession.Channel,installed,false);
        if(!response.GetProperty("available").GetBoolean()) { status.Text="No launcher update is currently published."; return; }
        var signed=JsonSerializer.Deserialize<SignedManifest>(response.GetProperty("manifest"))!;
        // The offered manifest is verified as an envelope and authorised against the whole
        // response before its sequence is compared.
        var release=LauncherUpdateStore.VerifyEnvelope(signed,audience,TrustedSigners.Keys);
        LauncherUpdateApply.Authorise(response,signed,audience,TrustedSigners.Keys);
        // For example, with installed 4, an offered sequence of 4 reports up to date and leaves
        // available null, while 5 continues.
        if(release.Sequence<=installed) { status.Text="Your launcher is up to date."; return; }
        available=response; version.Text+=" • Available: "+release.Manifest.Version;
        status.Text="A launcher update is available. Choose Update now; it will verify, apply and restart automatically.";
        check.Content="Update now";
        // An earlier staged download counts only if pending.json equals this manifest and the
        // staging folder still verifies; otherwise prepared stays false and Automatic downloads
        // again.
        if(File.Exists(Path.Combine(root,"pending.json")) && LauncherUpdateApply.Pending(root)==signed)
        {
            await ReleaseSecurity.VerifyFolder(Path.Combine(root,"staging"),release.Manifest); prepared=true; status.Text="Download verified. Restarting the launcher to apply the update…";
        }
    }

    private async Task<bool> Download()
    {
        status.Text="Preparing secure download…";
        // A second discovery with download set to true; this response, not Check's, is what Stage
        // receives.
        var response=await LauncherUpdateDelivery.Discover(service,LauncherUpdateSession.Channel,installed,true);
        var dialog=new TransferDialog(this,"ElviFen launcher","Prepare update",(progress,token)=>Task.Run(()=>LauncherUpdateDelivery.Stage(response,root,audience,TrustedSigners.Keys,token,progress),token),true);
        // Check runs again however the transfer ended, so prepared reflects what is verified on
        // disk rather than the dialog's own report.
        dialog.ShowDialog(); await Check();
        if(!dialog.Succeeded) status.Text="Update preparation closed. Retry to reuse verified downloads.";
        // Both must hold: the transfer reported success, and the re-run Check verified the staged
        // files.
        return dialog.Succeeded && prepared;
    }

    /// <summary>
    /// Steps are awaited in order: false from check stops before prepare, and false from prepare
    /// skips apply. Exceptions propagate to Work.
    /// </summary>
    internal static async Task CompleteAutomatic(Func<Task<bool>> check,Func<Task<bool>> prepare,Func<Task> apply)
    {
        if(!await check()) return;
        if(await prepare()) await apply();
    }

    /// <summary>
    /// Starts with a fresh Check, which resets prepared, so only a staging folder that verifies
    /// again lets Download be skipped.
    /// </summary>
    private Task Automatic() => CompleteAutomatic(async () => { await Check(); return available is not null; }, async () => prepared || await Download(), Apply);

    private async Task Apply()
    {
        if(available is null) throw new InvalidDataException();
        var signed=LauncherUpdateApply.Pending(root);
        // The staged manifest is authorised against a new discovery answer, not the one Check saw
        // earlier.
        LauncherUpdateApply.Authorise(await LauncherUpdateDelivery.Discover(service,LauncherUpdateSession.Channel,installed,false),signed,audience,TrustedSigners.Keys);
        var helper=await LauncherUpdateApply.VerifyHelper(root,audience,TrustedSigners.Keys);
        // save runs before the session-file test, so the test sees the state after saving.
        await save();
        if(!RememberedSession()) throw new ServiceException("Enable Remember this session before applying. The update helper needs your protected sign-in to check support again after the launcher closes.",false);
        ApprovedHelperPath=helper;
        // working is cleared first because setting DialogResult closes the window, and the Closing
        // handler would cancel that close while working is true.
        working=false; DialogResult=true;
    }

    /// <summary>
    /// This is the same file LauncherUpdateSession reads, since its SessionProfile is also
    /// Launcher.
    /// </summary>
    private static bool RememberedSession() => File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ElviFen",LauncherUpdateSession.SessionProfile,"session.dpapi"));
}
