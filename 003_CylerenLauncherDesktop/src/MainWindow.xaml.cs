/*
 * Drives the launcher's single window: a sign-in gate with register, email-verify, recovery and
 * new-password steps, and, once an account loads, the application cards and the account page. Each
 * button handler wraps its work in Run, which blocks overlapping actions, turns exceptions into
 * status text, saves the remembered session afterwards and may then start an automatic
 * launcher-update check. ReadAccount is where every successful sign-in path ends: it fetches
 * account data, fills the access labels, refreshes each product card through RefreshCard and only
 * then switches the window to its signed-in state. Downloads, launches and launcher updates are
 * handed to dialogs and coordinators that share the one HostedClient.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Cyleren.Launcher.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Persisted shape of launcher-preferences.json; a missing property deserialises to the default
    /// true.
    /// </summary>
    private sealed record LaunchPreferences(bool CloseAfterLaunch = true);
    /// <summary>
    /// Replaced by Connect; null until the Loaded handler has read settings, so handlers reach it
    /// through Service, which turns null into a user-facing ServiceException.
    /// </summary>
    HostedClient? client;
    /// <summary>
    /// Set for the whole of a Run call; a second Run that starts while it is set returns at once
    /// without doing anything.
    /// </summary>
    bool busy;
    bool authenticated;
    /// <summary>
    /// True between a verified recovery code and a successful password change; SaveSession does
    /// nothing while it is set, so the session obtained from a recovery code is not written to
    /// disk.
    /// </summary>
    bool recoveryPasswordPending;
    bool launchPreferencesLoaded;
    /// <summary>
    /// Set in Run's finally when SaveSession throws; it stops both the automatic update check and
    /// the close-after-launch, so the launcher stays open to show the warning.
    /// </summary>
    bool sessionSaveFailed;
    readonly bool automaticUpdatesAllowed;
    /// <summary>
    /// Set only when ApplyAuthenticationState moves from signed out to signed in; Run consumes it
    /// once, after its own work has finished.
    /// </summary>
    bool automaticUpdateDue;
    /// <summary>
    /// While true, any failure that reaches Run's finally is recorded as restore_failed and
    /// prefixed with a saved-sign-in message.
    /// </summary>
    bool restoringSavedSession;
    readonly string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElviFen", "Launcher");
    string SessionPath => Path.Combine(local, "session.dpapi");
    const string ReleaseChannel = "stable";
    /// <summary>
    /// Release notes per product id, filled by RefreshCard only for a verified manifest with
    /// non-blank notes and read by ShowReleaseNotes.
    /// </summary>
    readonly Dictionary<string, (string Version, string Notes)> releaseNotes = new();
    public MainWindow() : this(false) { }
    public MainWindow(bool offlinePreview)
    {
        // An offline preview never schedules automatic updates and, in the Loaded handler, stops
        // before any settings or network work.
        automaticUpdatesAllowed = !offlinePreview;
        InitializeComponent();
        Directory.CreateDirectory(local);
        ApplyAuthenticationState(false);
        // Every product action starts disabled; RefreshCard enables each one only after it has
        // checked the receipt, the entitlement and the signer keys.
        foreach (var b in new[] { EftDownload, EftUpdate, EftRepair, EftLaunch, FishDownload, FishUpdate, FishRepair, FishLaunch, RobRunDownload, RobRunUpdate, RobRunRepair, RobRunLaunch }) b.IsEnabled = false;
        EftUpdate.Visibility = FishUpdate.Visibility = EftRepair.Visibility = FishRepair.Visibility = EftLaunch.Visibility = FishLaunch.Visibility = RobRunUpdate.Visibility = RobRunRepair.Visibility = RobRunLaunch.Visibility = Visibility.Collapsed;
        // The startup work goes through Run so that its errors become status text and a failed
        // restore is reported by Run's finally.
        Loaded += async (_, _) => await Run(async () =>
        {
            if (offlinePreview) { Status.Text = "Offline layout preview"; return; }
            LoadLaunchPreferences();
            var settingsPath = Path.Combine(local, "public-settings.json");
            // On first start the bundled settings are copied out of the assembly; from then on the
            // local copy is what gets read, here and in the update code.
            if (!File.Exists(settingsPath))
            {
                using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("PublicEnvironment.json") ?? throw new InvalidDataException("Missing bundled connection settings.");
                var bundled = await JsonSerializer.DeserializeAsync<PublicSettings>(stream) ?? throw new InvalidDataException("Missing connection settings.");
                await File.WriteAllTextAsync(settingsPath, JsonSerializer.Serialize(bundled));
            }
            var settings = JsonSerializer.Deserialize<PublicSettings>(await File.ReadAllTextAsync(settingsPath));
            Connect(settings!);
            // A saved session is restored by validating it with the server, repeating the
            // authenticator check and reloading the account; an exception at any step leaves the
            // window signed out and Run reports restore_failed.
            if (File.Exists(SessionPath))
            {
                restoringSavedSession = true;
                RecordSessionRestore("restoring");
                Remember.IsChecked = true;
                // The same WindowsSecurity.Protect helper is called here with true on the bytes
                // read back, and with false in SaveSession when they are written.
                client!.Session = JsonSerializer.Deserialize<AuthSession>(WindowsSecurity.Protect(await File.ReadAllBytesAsync(SessionPath), true));
                // A GET to the user endpoint with the restored session checks that the server
                // still accepts it before any account data is asked for.
                await client!.Send("auth/v1/user", new { }, true, HttpMethod.Get);
                await VerifyEnrolledAuthenticator();
                Remember.IsChecked = true;
                // Rewrites the session file with whatever session the client now holds, after the
                // checks above.
                await SaveSession();
                await ReadAccount();
                Show(Applications);
                restoringSavedSession = false;
                RecordSessionRestore("restored");
            }
            else RecordSessionRestore("not_saved");
        });
    }
    HostedClient Service => client ?? throw new ServiceException("Connection is not ready. Close and reopen the launcher, then try again.");
    void Connect(PublicSettings settings)
    {
        var next = new HostedClient(settings);
        // The new client is built first, so a failing constructor leaves the previous client in
        // place; the old one is disposed only once its replacement exists.
        client?.Dispose(); client = next;
        Connection.Text = "Ready to connect";
        Status.Text = "Sign in to continue.";
    }
    /// <summary>
    /// Common wrapper for every user action. It disables the sign-in panel and shows progress, maps
    /// each exception type to a fixed status message and always tries to save the session
    /// afterwards. Any automatic update check waits until busy is cleared, because
    /// OpenLauncherUpdates itself calls Run.
    /// </summary>
    async Task Run(Func<Task> action)
    {
        if (busy) { return; } busy = true; sessionSaveFailed = false; SignInPanel.IsEnabled = false; Progress.Visibility = Visibility.Visible;
        try { await action(); }
        catch (ServiceException exception)
        {
            // A server message that begins with "Sign in again" means the session is no longer
            // usable, so the window returns to the gate and the client's session is dropped.
            if (exception.Message.StartsWith("Sign in again", StringComparison.Ordinal)) { ApplyAuthenticationState(false); if (client is not null) { client.Session = null; } }
            Status.Text = exception.Message;
        }
        catch (JsonException) { Status.Text = "The JSON data is invalid. Check the arguments and retry."; }
        catch (HttpRequestException) { Status.Text = "Network or provider unavailable. Please retry later."; }
        catch (TaskCanceledException) { Status.Text = "The request timed out. Retry safely."; }
        catch { Status.Text = "The operation could not complete safely. Check configuration and retry. No sensitive details were logged."; }
        finally
        {
            // Runs after both success and failure, so a session refreshed during the action is
            // saved even when a later step throws.
            try { if (client is not null) { await SaveSession(); } }
            catch { sessionSaveFailed = true; Status.Text += " Your session could not be remembered. Sign in again after reopening."; }
            if (restoringSavedSession)
            {
                RecordSessionRestore("restore_failed");
                Status.Text = "Your saved sign-in could not be restored. " + Status.Text;
                restoringSavedSession = false;
            }
            busy = false; SignInPanel.IsEnabled = true; Progress.Visibility = Visibility.Hidden;
        }
        // Checked after busy is cleared so the nested Run inside OpenLauncherUpdates is not turned
        // away; a failed session save skips this check until the next sign-in transition.
        if (automaticUpdateDue && authenticated && automaticUpdatesAllowed)
        {
            automaticUpdateDue = false;
            if (!sessionSaveFailed) await OpenLauncherUpdates(automatic: true);
        }
    }
    /// <summary>
    /// Writes the last restore state with a UTC timestamp; only the four listed states are
    /// accepted, and a failed write is ignored so status tracking never stops sign-in.
    /// </summary>
    void RecordSessionRestore(string state)
    {
        if (state is not ("restoring" or "restored" or "not_saved" or "restore_failed")) throw new ArgumentException("Unknown session status");
        try { Installer.AtomicWrite(Path.Combine(local, "session-restore-status.json"), JsonSerializer.Serialize(new { status = state, checked_utc = DateTimeOffset.UtcNow })); }
        catch { }
    }
    /// <summary>
    /// Switches between the sign-in gate and the main shell. An automatic update is scheduled only
    /// on a real transition to signed in (for example false to true after the first ReadAccount); a
    /// repeated true does not reschedule it, and signing out cancels a pending one.
    /// </summary>
    void ApplyAuthenticationState(bool signedIn) {
        bool changed = authenticated != signedIn;
        authenticated = signedIn;
        if (!signedIn) automaticUpdateDue = false;
        else if (changed && automaticUpdatesAllowed) automaticUpdateDue = true;
        MainShell.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        AuthGate.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        // Signing out clears every secret field and returns the gate to its plain sign-in step.
        if (!signedIn)
        {
            Password.Clear(); Code.Clear(); AccessKey.Clear(); RegistrationPanel.Visibility = Visibility.Collapsed;
            SetAuthStep("signin"); SignInButton.Visibility = Visibility.Visible; CreateAccountToggle.Content = "Create account"; AuthHeading.Text = "Sign in"; Status.Text = "Sign in to continue.";
        }
        // Sizes are reapplied on every sign-out, even without a change, so the gate always returns
        // to 460 by 500 minimum and 520 by 660 size.
        if (changed || !signedIn)
        {
            // Keep the sign-in gate intentionally small, but widen the window enough
            // for the application navigation and card actions when the user has access.
            MinWidth = signedIn ? 760 : 460;
            MinHeight = signedIn ? 580 : 500;
            Width = signedIn ? 1120 : 520;
            Height = signedIn ? 820 : 660;
        }
    }
    /// <summary>
    /// Does nothing while signed out, so navigation cannot reveal the main panels from the gate.
    /// </summary>
    void Show(StackPanel panel) { if (!authenticated) return; foreach (var p in new[] { Applications, Account }) p.Visibility = ReferenceEquals(p, panel) ? Visibility.Visible : Visibility.Collapsed; }
    void ShowApplications(object? s, RoutedEventArgs e) => Show(Applications);
    void ShowAccount(object? s, RoutedEventArgs e) => Show(Account);
    /// <summary>
    /// Either writes the client's session to the session file or, when Remember is unchecked,
    /// deletes any existing file. The encrypted bytes go to a .tmp file first and are then moved
    /// over the target, so a failed write does not leave a half-written session file. With no
    /// session it returns without touching the file.
    /// </summary>
    async Task SaveSession()
    {
        if (recoveryPasswordPending || client?.Session is null) return;
        if (Remember.IsChecked == true && Service.Session is not null) {
            var encrypted = WindowsSecurity.Protect(JsonSerializer.SerializeToUtf8Bytes(Service.Session), false);
            var temp = SessionPath + ".tmp";
            await File.WriteAllBytesAsync(temp, encrypted);
            File.Move(temp, SessionPath, true);
        } else if (File.Exists(SessionPath)) File.Delete(SessionPath);
    }
    /// <summary>
    /// Lays out the gate for one of the steps signin, register, verify, recover or password.
    /// verify, recover and password count as pending steps: they lock the email field and show the
    /// recovery panel. For example, recover hides the password field, shows the code field with
    /// Verify code and Resend code, and hides Create account. Any other string behaves like a step
    /// with every flag false, which also hides the Sign in button.
    /// </summary>
    void SetAuthStep(string step)
    {
        bool register = step == "register", verify = step == "verify", recover = step == "recover", password = step == "password";
        bool pendingStep = verify | recover | password;
        // Each step change clears the code, password and access-key fields, so no secret carries
        // over from one step to the next.
        Code.Clear(); Password.Clear(); RegistrationKey.Clear();
        AuthHeading.Text = register ? "Create account" : verify ? "Verify your email" : recover ? "Recover your account" : password ? "Choose a new password" : "Sign in";
        RegistrationPanel.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
        RegistrationPanel.IsExpanded = register;
        SignInButton.Visibility = step == "signin" ? Visibility.Visible : Visibility.Collapsed;
        SignInButton.IsDefault = step == "signin";
        CreateAccountToggle.Visibility = pendingStep ? Visibility.Collapsed : Visibility.Visible;
        CreateAccountToggle.Content = register ? "Back to sign in" : "Create account";
        ForgotPasswordButton.Visibility = step == "signin" ? Visibility.Visible : Visibility.Collapsed;
        RecoveryPanel.Visibility = pendingStep ? Visibility.Visible : Visibility.Collapsed;
        Email.IsReadOnly = pendingStep;
        PasswordLabel.Text = password ? "New password" : "Password";
        PasswordLabel.Visibility = Password.Visibility = pendingStep && !password ? Visibility.Collapsed : Visibility.Visible;
        Remember.Visibility = verify | recover ? Visibility.Collapsed : Visibility.Visible;
        CodeLabel.Visibility = Code.Visibility = verify | recover ? Visibility.Visible : Visibility.Collapsed;
        VerifyEmailButton.Visibility = ResendEmailButton.Visibility = verify ? Visibility.Visible : Visibility.Collapsed;
        VerifyRecoveryButton.Visibility = ResendRecoveryButton.Visibility = recover ? Visibility.Visible : Visibility.Collapsed;
        SavePasswordButton.Visibility = password ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Abandons a pending verify, recover or password step by dropping the client's session,
    /// clearing the recovery flag and deleting any saved session file.
    /// </summary>
    void BackToSignIn(object sender, RoutedEventArgs e)
    {
        if (client is not null) client.Session = null;
        recoveryPasswordPending = false;
        if (File.Exists(SessionPath)) File.Delete(SessionPath);
        SetAuthStep("signin");
        Status.Text = "Sign in to continue.";
    }
    void ToggleRegistration(object sender, RoutedEventArgs e)
    {
        // The toggle is decided by the panel's current visibility, so the same button opens
        // registration and returns to sign-in.
        var open = RegistrationPanel.Visibility != Visibility.Visible;
        SetAuthStep(open ? "register" : "signin");
        Status.Text = open ? "Use your email and a password of at least 12 characters." : "Sign in to continue.";
    }
    async void SignIn(object s, RoutedEventArgs e) => await Run(async () =>
    {
        // The password box is cleared in finally whatever the outcome; an account that still needs
        // email verification moves to the verify step instead of failing.
        try { await Service.SignIn(Email.Text.Trim(), Password.Password); }
        catch (ServiceException exception) when (exception.EmailVerificationRequired)
        { SetAuthStep("verify"); Status.Text = exception.Message; return; }
        finally { Password.Clear(); }
        // Sign-in completes only after any enrolled authenticator has been verified; the session
        // is saved and the account read after that check.
        await VerifyEnrolledAuthenticator();
        await SaveSession(); await ReadAccount(); Show(Applications);
    });
    /// <summary>
    /// Asks the server which authenticator factor, if any, is required; with none it returns at
    /// once. If the prompt is not confirmed, the session and recovery state are cleared and the
    /// window is signed out before throwing, so Run only has to show the message.
    /// </summary>
    async Task VerifyEnrolledAuthenticator()
    {
        var factor = await Service.RequiredAuthenticator(); if (factor is null) return;
        var prompt = new MfaPrompt(this, code => Service.VerifyAuthenticator(factor, code));
        if (prompt.ShowDialog() != true)
        {
            Service.Session = null; recoveryPasswordPending = false; ApplyAuthenticationState(false);
            throw new ServiceException("Authenticator verification was cancelled. Sign in again to continue.");
        }
    }
    /// <summary>
    /// The verify step is entered only if Register succeeds; both secret fields are cleared in
    /// finally on success and on failure.
    /// </summary>
    async void Register(object s, RoutedEventArgs e) => await Run(async () => { try { await Service.Register(Email.Text.Trim(), Password.Password, DisplayName.Text.Trim(), RegistrationKey.Password); SetAuthStep("verify"); } finally { Password.Clear(); RegistrationKey.Clear(); } Status.Text = "Check your email for the verification code. Your access key has not been consumed."; });
    async void Verify(object s, RoutedEventArgs e) => await Run(async () => { await Service.Verify(Email.Text.Trim(), Code.Text.Trim()); Code.Clear(); await VerifyEnrolledAuthenticator(); await SaveSession(); await ReadAccount(); Show(Applications); });
    async void Resend(object s, RoutedEventArgs e) => await Run(async () => { await Service.Resend(Email.Text.Trim()); Status.Text = "If eligible, a new verification email will arrive. Check spam and allow delivery time before retrying."; });
    async void Recover(object s, RoutedEventArgs e) => await Run(async () => { await Service.Recover(Email.Text.Trim()); SetAuthStep("recover"); Status.Text = "If the account exists, a recovery code has been sent. Enter it here."; });
    /// <summary>
    /// recoveryPasswordPending is set before the authenticator check, so no session from this code
    /// is saved even if that check fails.
    /// </summary>
    async void VerifyRecovery(object s, RoutedEventArgs e) => await Run(async () => { await Service.Verify(Email.Text.Trim(), Code.Text.Trim(), true); recoveryPasswordPending = true; await VerifyEnrolledAuthenticator(); SetAuthStep("password"); Status.Text = "Recovery verified. Enter a new password of at least 12 characters."; });
    /// <summary>
    /// The pending flag is cleared only after ChangePassword succeeds, which lets the following
    /// SaveSession persist the session again.
    /// </summary>
    async void ChangePassword(object s, RoutedEventArgs e) => await Run(async () => { try { await Service.ChangePassword(Password.Password); recoveryPasswordPending = false; } finally { Password.Clear(); } await SaveSession(); await ReadAccount(); Show(Applications); Status.Text = "Password updated."; });
    async void SignOut(object s, RoutedEventArgs e) => await Run(async () => {
        // Local cleanup runs in finally, so the session file is removed and the window signs out
        // even when the server call throws.
        try { await Service.SignOutLocal(); }
        finally
        {
            if (File.Exists(SessionPath)) File.Delete(SessionPath);
            // Called while still signed in, because Show does nothing once
            // ApplyAuthenticationState(false) has run, so the Account page is the one shown at the
            // next sign-in.
            Show(Account);
            foreach (var b in new[] { EftDownload, EftUpdate, EftRepair, EftLaunch, FishDownload, FishUpdate, FishRepair, FishLaunch, RobRunDownload, RobRunUpdate, RobRunRepair, RobRunLaunch }) b.IsEnabled = false;
            ApplyAuthenticationState(false);
            SignOutButton.Visibility = Visibility.Collapsed;
            AccountStatus.Text = "Signed out";
            EftAccess.Text = FishAccess.Text = RobRunAccess.Text = "Sign in to view access and expiry";
        }
    });
    /// <summary>
    /// ReadAccount runs after a successful redeem so the access labels and cards pick up the new
    /// entitlement.
    /// </summary>
    async void Redeem(object s, RoutedEventArgs e) => await Run(async () => { await Service.Api("redeem", new { key = AccessKey.Password.Trim() }); AccessKey.Clear(); await ReadAccount(); Status.Text = "Access redeemed. Expiry is determined by server time."; });
    async void RefreshAccount(object s, RoutedEventArgs e) => await Run(ReadAccount);
    /// <summary>
    /// Completes any pending registration, fetches account data for this device ID and builds the
    /// account summary. Status values outside the known sets show as unavailable. It then refreshes
    /// every card, marks the window signed in and checks for a launcher update.
    /// </summary>
    async Task ReadAccount()
    {
        var registration = await Service.CompleteRegistration();
        var account = await Service.Api("account", new { device = WindowsSecurity.DeviceId() });
        var lines = new StringBuilder();
        var accountStatus = account.GetProperty("status").GetString();
        lines.AppendLine("Account: " + (accountStatus == "active" ? "Active" : accountStatus == "suspended" ? "Suspended" : accountStatus == "revoked" ? "Revoked" : accountStatus == "cancelled" ? "Cancelled" : "Status unavailable"));
        var device = account.GetProperty("device").GetString();
        lines.AppendLine("Registered PC: " + (device == "unregistered" ? "Not registered yet. Your first authorised application launch registers this PC." : device == "different_pc" ? "A different PC is registered. You can request a device reset below." : device == "this_pc" ? "This PC" : "Check device status before launching."));
        // Reset requests are sorted newest first by created_at and only the latest five are
        // listed.
        var resets = account.GetProperty("reset_requests").EnumerateArray().OrderByDescending(x => x.GetProperty("created_at").GetDateTimeOffset()).ToArray();
        if (resets.Length == 0) lines.AppendLine("Device reset: No requests.");
        foreach (var request in resets.Take(5))
        {
            var status = request.GetProperty("status").GetString() switch { "pending" => "Awaiting review", "approved" => "Approved", "rejected" => "Rejected", _ => "Status unavailable" };
            lines.AppendLine($"Device reset: {status} (requested {request.GetProperty("created_at").GetDateTimeOffset():yyyy-MM-dd HH:mm} UTC)");
        }
        lines.Append($"Last refreshed: {account.GetProperty("server_utc").GetDateTimeOffset():yyyy-MM-dd HH:mm:ss} UTC");
        SignOutButton.Visibility = Visibility.Visible;
        AccountStatus.Text = lines.ToString();
        var labels = new[] { ("eft", EftAccess), ("fish", FishAccess), ("robrun", RobRunAccess) };
        foreach (var (id, control) in labels)
        {
            var item = account.GetProperty("entitlements").EnumerateArray().FirstOrDefault(p => p.GetProperty("product").GetString() == id);
            // A missing entitlement reads as No access; otherwise permanent wins over expires_at,
            // which is shown converted to local time.
            control.Text = item.ValueKind is JsonValueKind.Undefined ? "No access" : item.GetProperty("permanent").GetBoolean() ? "Lifetime access" : $"Access until {item.GetProperty("expires_at").GetDateTimeOffset().ToLocalTime():dd MMM yyyy, HH:mm} (local time)";
        }
        await RefreshCard("eft", account);
        await RefreshCard("fish", account);
        await RefreshCard("robrun", account);
        // The signed-in switch comes after every card refresh, so a throw above leaves the gate
        // showing.
        ApplyAuthenticationState(true);
        Connection.Text = "Connected • account loaded";
        Status.Text = "Account status refreshed.";
        await RefreshLauncherUpdateNotice();
        // Checked last so that this warning replaces the earlier refreshed and update-available
        // status text.
        if (registration is "unavailable" or "expired") Status.Text = "Your account is verified, but its registration key could not be redeemed. Open Account to redeem a valid key, or contact the owner.";
    }
    /// <summary>
    /// Rebuilds one product card from its install receipt and the release metadata on the server.
    /// Every action is disabled first and re-enabled only on the paths below, and a receipt that
    /// fails signature verification or names another product leaves the installed version null.
    /// </summary>
    async Task RefreshCard(string product, JsonElement account)
    {
        var version = product switch { "eft" => EftVersion, "fish" => FishVersion, "robrun" => RobRunVersion, _ => throw new InvalidDataException("Unknown application product.") };
        var notesButton = product switch { "eft" => EftReleaseNotes, "fish" => FishReleaseNotes, "robrun" => RobRunReleaseNotes, _ => throw new InvalidDataException("Unknown application product.") };
        notesButton.Visibility = Visibility.Collapsed;
        // Old notes are removed first so a failed or note-less release does not leave an earlier
        // What's new button live.
        releaseNotes.Remove(product);
        var download = product switch { "eft" => EftDownload, "fish" => FishDownload, "robrun" => RobRunDownload, _ => throw new InvalidDataException("Unknown application product.") };
        var update = product switch { "eft" => EftUpdate, "fish" => FishUpdate, "robrun" => RobRunUpdate, _ => throw new InvalidDataException("Unknown application product.") };
        var repair = product switch { "eft" => EftRepair, "fish" => FishRepair, "robrun" => RobRunRepair, _ => throw new InvalidDataException("Unknown application product.") };
        var launch = product switch { "eft" => EftLaunch, "fish" => FishLaunch, "robrun" => RobRunLaunch, _ => throw new InvalidDataException("Unknown application product.") };
        foreach (var b in new[] { download, update, repair, launch }) b.IsEnabled = false;
        var root = Path.Combine(local, "Applications", ApplicationProducts.Get(product).Folder);
        var receiptPath = Path.Combine(root, "installed.json");
        string? installed = null, state = "not installed";
        if (File.Exists(receiptPath))
        {
            try { var receipt = JsonSerializer.Deserialize<JsonElement>(await File.ReadAllTextAsync(receiptPath)); var receiptManifest = ReleaseSecurity.Verify(JsonSerializer.Deserialize<SignedManifest>(receipt.GetProperty("manifest"))!, TrustedSigners.Keys); if (receiptManifest.Product == product) installed = receiptManifest.Version; }
            catch { state = "receipt cannot be authenticated. Repair is required"; }
        }
        launch.Visibility = installed is null ? Visibility.Collapsed : Visibility.Visible; repair.Visibility = File.Exists(receiptPath) ? Visibility.Visible : Visibility.Collapsed;
        update.Visibility = Visibility.Collapsed;
        var entitlement = account.GetProperty("entitlements").EnumerateArray().FirstOrDefault(x => x.GetProperty("product").GetString() == product);
        // Access requires an active account and a permanent entitlement, or one that expires after
        // server_utc. For example, expiry at 10:00 against server time 09:59 grants access, while
        // 10:00 against 10:00 does not.
        var hasEntitlement = account.GetProperty("status").GetString() == "active" && entitlement.ValueKind is not JsonValueKind.Undefined && (entitlement.GetProperty("permanent").GetBoolean() || entitlement.GetProperty("expires_at").GetDateTimeOffset() > account.GetProperty("server_utc").GetDateTimeOffset());
        if (!hasEntitlement) { version.Text = "Installed: " + (installed ?? state) + " • Access required"; return; }
        try
        {
            // Only metadata is requested here; the manifest signature is checked against the
            // trusted keys and must name the same product and version the server reported.
            var release = await Service.Api("release", new { product, channel = ReleaseChannel, metadata_only = true });
            var available = release.GetProperty("version").GetString()!; var manifest = ReleaseSecurity.Verify(JsonSerializer.Deserialize<SignedManifest>(release.GetProperty("manifest"))!, TrustedSigners.Keys);
            if (manifest.Product != product || manifest.Version != available) throw new InvalidDataException("Release metadata mismatch.");
            if (!string.IsNullOrWhiteSpace(manifest.ReleaseNotes)) { releaseNotes[product] = (manifest.Version, manifest.ReleaseNotes); notesButton.Visibility = Visibility.Visible; }
            version.Text = "Installed: " + (installed ?? state) + " • Available: " + available;
            // Download shows only when nothing is installed, and Update only when the installed
            // and available versions differ; for example 1.2.0 installed with 1.3.0 available
            // shows Update.
            download.Visibility = installed is null ? Visibility.Visible : Visibility.Collapsed; update.Visibility = installed is not null && installed != available ? Visibility.Visible : Visibility.Collapsed;
            // With no trusted signer keys every action stays disabled; Repair also needs the
            // receipt file to exist.
            download.IsEnabled = update.IsEnabled = TrustedSigners.Keys.Count > 0; repair.IsEnabled = File.Exists(receiptPath) && TrustedSigners.Keys.Count > 0; launch.IsEnabled = installed is not null && TrustedSigners.Keys.Count > 0;
        }
        catch (ServiceException) { version.Text = "Installed: " + (installed ?? state) + " • Available version could not be loaded"; launch.IsEnabled = installed is not null && TrustedSigners.Keys.Count > 0; }
        catch (Exception exception) when (exception is InvalidDataException or System.Security.Cryptography.CryptographicException or JsonException) { version.Text = "Installed: " + (installed ?? state) + " • Available version could not be verified"; launch.IsEnabled = installed is not null && TrustedSigners.Keys.Count > 0; }
    }
    async void ResetDevice(object s, RoutedEventArgs e) => await Run(async () => { await Service.Api("request_reset", new { reason = ResetReason.Text.Trim() }); await ReadAccount(); Status.Text = "Device reset request submitted for administrator review."; });
    /// <summary>
    /// Returns true only when the server offers a launcher update that passes full authorisation
    /// and whose sequence is higher than the staged one, and updates the navigation label to match.
    /// Every failure is swallowed and returns false.
    /// </summary>
    async Task<bool> RefreshLauncherUpdateNotice()
    {
        LauncherUpdatesNav.Content = "Launcher updates";
        try
        {
            // Sequence 0 stands for no staged update, so any authorised offer with a higher
            // sequence counts as new.
            long sequence = 0; var selectionPath = Path.Combine(LauncherBootstrap.StagingRoot, "selection.json");
            var settings = JsonSerializer.Deserialize<PublicSettings>(await File.ReadAllTextAsync(Path.Combine(local, "public-settings.json")))!;
            if (File.Exists(selectionPath))
            {
                // A staged selection above 12 MiB (12,582,912 bytes) is rejected before it is
                // read.
                if (new FileInfo(selectionPath).Length > 12L * 1024 * 1024) throw new InvalidDataException();
                var staged = JsonSerializer.Deserialize<LauncherSelection>(await File.ReadAllTextAsync(selectionPath))!;
                sequence = LauncherUpdateStore.VerifyEnvelope(staged.Current.Envelope, settings.SupabaseUrl, TrustedSigners.Keys).Sequence;
            }
            var result = await LauncherUpdateDelivery.Discover(Service, ReleaseChannel, sequence, false);
            if (result.GetProperty("available").GetBoolean())
            {
                // Discovery alone is only a notification. Authorise the full signed
                // selection before changing the persistent navigation state.
                var authorised = JsonSerializer.Deserialize<SignedManifest>(result.GetProperty("manifest"))!;
                LauncherUpdateApply.Authorise(result, authorised, settings.SupabaseUrl, TrustedSigners.Keys);
                // For example, a staged sequence of 7 with a discovered 8 reports an update, while
                // a discovered 7 does not.
                if (result.GetProperty("sequence").GetInt64() > sequence)
                {
                    LauncherUpdatesNav.Content = "Update launcher";
                    Status.Text += " A launcher update is available.";
                    return true;
                }
            }
        }
        catch { }
        return false;
    }
    async void ShowLauncherUpdates(object s, RoutedEventArgs e) => await OpenLauncherUpdates(false);
    /// <summary>
    /// Opens the update dialog inside Run and, if the dialog approved a helper, starts it with
    /// --apply-staged in the helper's own folder and closes this window. An automatic call shows
    /// the dialog only when RefreshLauncherUpdateNotice confirms an update.
    /// </summary>
    async Task OpenLauncherUpdates(bool automatic = false)
    {
        string? helper = null;
        await Run(async () =>
        {
            var settings = JsonSerializer.Deserialize<PublicSettings>(await File.ReadAllTextAsync(Path.Combine(local, "public-settings.json")))!;
            if (automatic && !await RefreshLauncherUpdateNotice()) return;
            var dialog = new LauncherUpdateDialog(this, Service, settings.SupabaseUrl, SaveSession, false);
            dialog.ShowDialog();
            helper = dialog.ApprovedHelperPath;
        });
        // The helper starts outside Run, so busy has already been cleared and the progress bar
        // hidden before the window closes.
        if (helper is null) return;
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(helper, "--apply-staged") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(helper)! }) ?? throw new IOException();
            Close();
        }
        catch { Status.Text = "The update helper could not start. Your launcher remains open. Retry, or contact the owner."; }
    }
    /// <summary>
    /// Shared handler for the Download, Update and Repair buttons; which button was clicked decides
    /// the action. Repair first verifies the installed receipt and pins the release ID it names, so
    /// the server must return that same release.
    /// </summary>
    async void Download(object s, RoutedEventArgs e) => await Run(async () =>
    {
        if (TrustedSigners.Keys.Count == 0) throw new ServiceException("Release trust keys must be configured in the deployment build before downloads are enabled.");
        var button = (Button)s; var product = (string)button.Tag!; var action = button == EftRepair || button == FishRepair || button == RobRunRepair ? "Repair" : button == EftUpdate || button == FishUpdate || button == RobRunUpdate ? "Update" : "Download";
        var root = Path.Combine(local, "Applications", ApplicationProducts.Get(product).Folder);
        string? repairId = null;
        if (action == "Repair" && File.Exists(Path.Combine(root, "installed.json")))
        {
            var installed = JsonSerializer.Deserialize<JsonElement>(await File.ReadAllTextAsync(Path.Combine(root, "installed.json")));
            var manifest = ReleaseSecurity.Verify(JsonSerializer.Deserialize<SignedManifest>(installed.GetProperty("manifest"))!, TrustedSigners.Keys);
            if (manifest.Product != product) throw new ServiceException("Installed release belongs to a different application. Contact the owner before repairing.");
            // Parsing as a GUID and formatting it again gives a standard form for the later
            // comparison; a value that is not a GUID throws and Run reports it as a generic
            // failure.
            repairId = Guid.Parse(installed.GetProperty("release_id").GetString()!).ToString();
        }
        // Passed to the delivery code so that status, device registration and entitlement are
        // checked again, with the transfer's cancellation token, right before the release is
        // requested.
        async Task<JsonElement> Account(CancellationToken ct)
        {
            var account = await Service.Send("functions/v1/launcher", new { operation = "account", args = new { device = WindowsSecurity.DeviceId() } }, true, null, ct);
            if (account.GetProperty("status").GetString() != "active") throw new ServiceException(account.GetProperty("status").GetString() == "suspended" ? "Your account is suspended. Contact the owner." : "Your account access has been revoked or cancelled. Contact the owner.");
            if (account.GetProperty("device").GetString() == "different_pc") throw new ServiceException("Another PC is registered to your account. Open Account to request a device reset.");
            var entitlement = account.GetProperty("entitlements").EnumerateArray().FirstOrDefault(x => x.GetProperty("product").GetString() == product);
            // This uses the same expiry rule as RefreshCard: non-permanent access ends once
            // expires_at is at or before server_utc.
            if (entitlement.ValueKind is JsonValueKind.Undefined || (!entitlement.GetProperty("permanent").GetBoolean() && entitlement.GetProperty("expires_at").GetDateTimeOffset() <= account.GetProperty("server_utc").GetDateTimeOffset())) throw new ServiceException("Your application access has expired or is missing. Open Account to redeem or renew your key.");
            var release = await Service.Send("functions/v1/launcher", new { operation = "release", args = new { product, channel = ReleaseChannel, device = WindowsSecurity.DeviceId(), release_id = repairId } }, true, null, ct);
            if (repairId is not null && release.GetProperty("release_id").GetString() != repairId) throw new ServiceException("Repair of this installed version is not available. Choose Update to install the available release, or contact the owner.");
            return release;
        }
        // The delivery work runs on a thread-pool task with the dialog's reporter and cancellation
        // token.
        var dialog = new TransferDialog(this, ApplicationProducts.Get(product).Name, action, (reporter, token) => Task.Run(() => Delivery.DownloadAuthorised(Account, product, root, TrustedSigners.Keys, reporter, token), token), false);
        dialog.ShowDialog();
        // The message is computed before ReadAccount because ReadAccount overwrites Status.Text.
        var message = dialog.Succeeded ? "Installation verified. Ready to launch." : "Installation closed. Choose Download, Update or Repair to retry.";
        await ReadAccount();
        Status.Text = message;
    });
    /// <summary>
    /// Builds a modal What's new window from stored notes, and returns without showing anything
    /// when none are stored for the button's product.
    /// </summary>
    void ShowReleaseNotes(object sender, RoutedEventArgs e)
    {
        var product = (string)((Button)sender).Tag!;
        if (!releaseNotes.TryGetValue(product, out var notes)) return;
        var dialog = new Window { Owner = this, Title = "What's new", Width = 560, Height = 440, MinWidth = 400, MinHeight = 280, WindowStartupLocation = WindowStartupLocation.CenterOwner, Style = (Style)FindResource(typeof(Window)) };
        var panel = new DockPanel { Margin = new Thickness(24) };
        var title = new TextBlock { Text = ApplicationProducts.Get(product).Name + " " + notes.Version, FontSize = 22, Margin = new Thickness(0, 0, 0, 16) };
        DockPanel.SetDock(title, Dock.Top); panel.Children.Add(title);
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => dialog.Close();
        DockPanel.SetDock(close, Dock.Bottom); panel.Children.Add(close);
        panel.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new TextBlock { Text = notes.Notes, TextWrapping = TextWrapping.Wrap } });
        dialog.Content = panel;
        dialog.ShowDialog();
    }
    /// <summary>
    /// A missing file, unreadable JSON or a null record all leave close-after-launch on; the loaded
    /// flag is set in finally either way.
    /// </summary>
    void LoadLaunchPreferences()
    {
        try
        {
            var path = Path.Combine(local, "launcher-preferences.json");
            CloseAfterLaunch.IsChecked = File.Exists(path) ? JsonSerializer.Deserialize<LaunchPreferences>(File.ReadAllText(path))?.CloseAfterLaunch != false : true;
        }
        catch { CloseAfterLaunch.IsChecked = true; }
        finally { launchPreferencesLoaded = true; }
    }
    void LaunchPreferenceChanged(object sender, RoutedEventArgs e)
    {
        // Ignores the Checked event raised while preferences are being loaded, so loading does not
        // write the file back.
        if (!launchPreferencesLoaded) return;
        try { Installer.AtomicWrite(Path.Combine(local, "launcher-preferences.json"), JsonSerializer.Serialize(new LaunchPreferences(CloseAfterLaunch.IsChecked == true))); }
        catch { Status.Text = "This launcher preference could not be saved. Your application settings are unchanged."; }
    }
    void FinishLaunch(bool confirmed)
    {
        // Closes only for a confirmed launch with the preference on and no session-save failure in
        // the Run that performed the launch.
        if (confirmed && CloseAfterLaunch.IsChecked == true && !sessionSaveFailed) Close();
    }
    async void Launch(object s, RoutedEventArgs e)
    {
        // Checked before Run as well, so a click during another action neither reaches Run nor
        // closes the window.
        if (busy) return;
        var confirmed = false;
        await Run(async () =>
        {
            var product = (string)((Button)s).Tag!;
            if (TrustedSigners.Keys.Count == 0) throw new ServiceException("Customer launches require a deployment build with trusted release keys and validated application integration.");
            Status.Text = product == "fish" ? "Starting Fish. If Windows asks for administrator approval, choose Yes to continue." : "Verifying access and starting the application…";
            await LaunchCoordinator.Start(Service, product, Path.Combine(local, "Applications", ApplicationProducts.Get(product).Folder), TrustedSigners.Keys);
            // Set only after LaunchCoordinator.Start returns without throwing, so a failed launch
            // keeps the launcher open.
            confirmed = true;
            Status.Text = "Application started and confirmed its independent online licence check.";
        });
        FinishLaunch(confirmed);
    }
}
