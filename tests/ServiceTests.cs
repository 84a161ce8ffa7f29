// Sign-in, account and service calls through HostedClient against the backend stand-in.
using System.Text.Json;
using Cyleren.Launcher;
using Xunit;
using static Security.Tests.TestKit;

namespace Security.Tests;

public class ServiceTests
{
    [Fact]
    public async Task Register_verify_and_resend_with_a_wrong_code_refused()
    {
        using var backend = new Backend();
        using var client = backend.Client();
        await client.Register("new@example.test", "correct horse battery", "New", "");
        var unverified = await Assert.ThrowsAsync<ServiceException>(() => client.SignIn("new@example.test", "correct horse battery"));
        // Signing in before the email is verified is refused, and the error flags that
        // verification is needed.
        Assert.True(unverified.EmailVerificationRequired);
        var wrong = await Assert.ThrowsAsync<ServiceException>(() => client.Verify("new@example.test", "000000x"));
        Assert.Equal("Token has expired or is invalid", wrong.Message);
        var first = backend.Code("new@example.test");
        await client.Resend("new@example.test");
        var second = backend.Code("new@example.test");
        // Resend may issue a new code. Only when it does is the old code expected to be refused.
        if (first != second) await Assert.ThrowsAsync<ServiceException>(() => client.Verify("new@example.test", first));
        await client.Verify("new@example.test", second);
        Assert.NotNull(client.Session);
    }

    [Fact]
    public async Task Sign_in_read_the_user_and_sign_out_ends_the_session()
    {
        using var backend = new Backend();
        (await backend.SignedIn("user@example.test")).Dispose();
        using var client = backend.Client();
        var refused = await Assert.ThrowsAsync<ServiceException>(() => client.SignIn("user@example.test", "wrong password!"));
        // A wrong password is refused without the verification flag.
        Assert.False(refused.EmailVerificationRequired);
        await client.SignIn("user@example.test", "correct horse battery");
        var user = await client.Send("auth/v1/user", new { }, true, HttpMethod.Get);
        Assert.Equal("user@example.test", user.GetProperty("email").GetString());
        // The test expects no further authenticator to be required for this account.
        Assert.Null(await client.RequiredAuthenticator());
        using var copy = backend.Client();
        // The copy shares the session, so it shows what happens to that session after the original
        // client signs out.
        copy.Session = client.Session;
        await client.SignOutLocal();
        Assert.Null(client.Session);
        // The ended session no longer refreshes; MainWindow turns this prefix into a sign-out.
        var ended = await Assert.ThrowsAsync<ServiceException>(() => copy.Send("auth/v1/user", new { }, true, HttpMethod.Get));
        Assert.StartsWith("Sign in again", ended.Message);
    }

    [Fact]
    public async Task Recover_verify_recovery_and_change_the_password()
    {
        using var backend = new Backend();
        (await backend.SignedIn("lost@example.test")).Dispose();
        using var client = backend.Client();
        await client.Recover("lost@example.test");
        await client.Verify("lost@example.test", backend.Code("lost@example.test", "recovery"), true);
        await client.ChangePassword("a brand new password");
        await client.SignOutLocal();
        // After the change, the old password is refused and the new one signs in.
        await Assert.ThrowsAsync<ServiceException>(() => client.SignIn("lost@example.test", "correct horse battery"));
        await client.SignIn("lost@example.test", "a brand new password");
    }

    [Fact]
    public async Task Account_and_reset_request_reach_the_service_while_the_licence_part_refuses()
    {
        using var backend = new Backend();
        using var client = backend.Client();
        await client.Register("key@example.test", "correct horse battery", "Key", "ABCD-EFGH");
        await client.Verify("key@example.test", backend.Code("key@example.test"));
        Assert.Equal("unavailable", await client.CompleteRegistration());
        // The first call returns "unavailable" and the second returns "none", so completing
        // registration a second time gives a different answer.
        Assert.Equal("none", await client.CompleteRegistration());
        await client.Api("request_reset", new { reason = "New PC" });
        var account = await client.Api("account", new { device = new string('a', 64) });
        Assert.Equal("active", account.GetProperty("status").GetString());
        Assert.Equal("pending", account.GetProperty("reset_requests")[0].GetProperty("status").GetString());
        // The account is active with a pending reset request and no entitlements, and redeeming
        // the key on the next line is refused.
        Assert.Empty(account.GetProperty("entitlements").EnumerateArray());
        await Assert.ThrowsAsync<ServiceException>(() => client.Api("redeem", new { key = "ABCD-EFGH" }));
    }

    [Fact]
    public async Task Session_recovery_returns_the_refusal_unchanged_after_protecting_its_record()
    {
        using var backend = new Backend();
        using var client = await backend.SignedIn("launch@example.test");
        var root = Folder();
        // The task is started before the platform check, so both branches observe the same call.
        var grant = SessionRecovery.Grant(client, "eft", new string('b', 64), Guid.NewGuid().ToString(), root);
        if (!OperatingSystem.IsWindows())
        {
            // DPAPI exists only on Windows: the flow stops before the record is written.
            await Assert.ThrowsAsync<PlatformNotSupportedException>(() => grant);
            Assert.Empty(Directory.GetFiles(root));
            return;
        }
        // On Windows the service's refusal comes back as given, and exactly one protected record
        // file is left in the folder.
        Assert.Equal("Revoked", (await grant).GetProperty("decision").GetString());
        Assert.Single(Directory.GetFiles(root, "launch-recovery-*.dpapi"));
    }

    [Fact]
    public async Task Launch_refuses_a_receipt_for_another_product_before_asking_the_service()
    {
        var root = Folder();
        // Write returns the file's manifest entry, which the signed manifest below uses directly.
        var file = Write(root, "App.exe", "app");
        var signed = Sign(new Manifest(1, "fish", "1.0", "App.exe", [file], null, "standard"));
        // Writes an install receipt for "fish" by hand in place of a real download.
        File.WriteAllText(Path.Combine(root, "installed.json"), JsonSerializer.Serialize(new { release_id = Guid.NewGuid().ToString(), version = "1.0", manifest = signed }));
        using var client = new HostedClient(new PublicSettings("http://127.0.0.1:9", "unused"));
        // The receipt names "fish" and the launch asks for "eft", and the expected message starts
        // with the product-mismatch text.
        var refused = await Assert.ThrowsAsync<ServiceException>(() => LaunchCoordinator.Start(client, "eft", root, Keys));
        Assert.StartsWith("Installed release belongs to a different application", refused.Message);
        File.AppendAllText(Path.Combine(root, "App.exe"), "changed");
        // After the executable is changed, its content no longer matches the manifest entry, and
        // the launch is refused as invalid data.
        await Assert.ThrowsAsync<InvalidDataException>(() => LaunchCoordinator.Start(client, "fish", root, Keys));
    }
}
