// Product delivery and launcher updates through the code's own client seams.
using System.Text;
using System.Text.Json;
using Cyleren.Launcher;
using Xunit;
using static Security.Tests.TestKit;

namespace Security.Tests;

public class DeliveryTests
{
    /// <summary>
    /// Returns the release JSON the delivery code reads plus the bytes the Files handler serves.
    /// Each path becomes a link key by turning '/' into '_' and '.' into '-', so "lib/Core.dll" is
    /// served as "lib_Core-dll". The same mapping is used for the links, so every link finds its
    /// content. A non-null badLink replaces every url at once.
    /// </summary>
    static (JsonElement Release, Dictionary<string, byte[]> Served) Release(Manifest manifest, Dictionary<string, string> content, string? badLink = null)
    {
        var served = content.ToDictionary(c => c.Key.Replace('/', '_').Replace('.', '-'), c => Encoding.UTF8.GetBytes(c.Value));
        object Links(ReleaseFile[]? files) => (files ?? []).Select(f => new { path = f.Path, url = badLink ?? Link(f.Path.Replace('/', '_').Replace('.', '-')) }).ToArray();
        // The manifest is signed with the kit's key, and each call draws a fresh release_id.
        return (Json(new { release_id = Guid.NewGuid().ToString(), version = manifest.Version, manifest = Sign(manifest), files = Links(manifest.Files), seed_files = Links(manifest.SeedFiles) }), served);
    }
    static ReleaseFile Entry(string path, string text) => new(path, Encoding.UTF8.GetByteCount(text), RequestProof.Hash(Encoding.UTF8.GetBytes(text)));

    [Fact]
    public async Task Download_verifies_installs_with_a_receipt_and_keeps_existing_seeds()
    {
        var root = Folder();
        // A seed file is already present with user content, and the test expects it to survive the
        // install untouched.
        Write(root, "Configs/Main.json", "my settings");
        var manifest = new Manifest(1, "eft", "2.0", "App.exe", [Entry("App.exe", "app"), Entry("lib/Core.dll", "core")], "Notes", "standard",
            [Entry("Configs/Main.json", "defaults"), Entry("Maps/Base.json", "map")]);
        var (release, served) = Release(manifest, new() { ["App.exe"] = "app", ["lib/Core.dll"] = "core", ["Configs/Main.json"] = "defaults", ["Maps/Base.json"] = "map" });
        var handler = new Files(served);
        await Delivery.DownloadUsing(new HttpClient(handler), release, "eft", root, Keys);
        Assert.Equal("core", File.ReadAllText(Path.Combine(root, "lib/Core.dll")));
        Assert.Equal("map", File.ReadAllText(Path.Combine(root, "Maps/Base.json")));
        // The seed offers "defaults" for this path, but the existing "my settings" must be kept.
        Assert.Equal("my settings", File.ReadAllText(Path.Combine(root, "Configs/Main.json")));
        // Four entries are listed, but the seed already on disk is not fetched, so App.exe,
        // lib/Core.dll and Maps/Base.json make three requests.
        Assert.Equal(3, handler.Requests);
        var receipt = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(Path.Combine(root, "installed.json")));
        // The receipt keeps the signed manifest, and it must still verify under the same keys to
        // version 2.0.
        Assert.Equal("2.0", ReleaseSecurity.Verify(receipt.GetProperty("manifest").Deserialize<SignedManifest>()!, Keys).Version);
    }

    [Fact]
    public async Task Download_refuses_a_changed_file_a_foreign_link_a_bad_seed_and_an_unknown_signer()
    {
        var root = Folder();
        var manifest = new Manifest(1, "fish", "1.0", "App.exe", [Entry("App.exe", "app")], null, "standard");
        // The served "app!" is one byte longer than the hashed "app", so verification must fail.
        var (changed, served) = Release(manifest, new() { ["App.exe"] = "app!" });
        await Assert.ThrowsAsync<InvalidDataException>(() => Delivery.DownloadUsing(new HttpClient(new Files(served)), changed, "fish", root, Keys));
        var (foreign, _) = Release(manifest, new(), "https://elsewhere.example/download?grant=x");
        var handler = new Files([]);
        // Every link points at another host. The refusal comes before any request, as the zero
        // count on the next line shows.
        await Assert.ThrowsAsync<InvalidDataException>(() => Delivery.DownloadUsing(new HttpClient(handler), foreign, "fish", root, Keys));
        Assert.Equal(0, handler.Requests);
        // The test expects this seed entry to be refused even though its content is served and
        // matches.
        var (seeded, seeds) = Release(manifest with { SeedFiles = [Entry("App.exe.config", "x")] }, new() { ["App.exe"] = "app", ["App.exe.config"] = "x" });
        await Assert.ThrowsAsync<InvalidDataException>(() => Delivery.DownloadUsing(new HttpClient(new Files(seeds)), seeded, "fish", root, Keys));
        // These checks run after all three refusals and show that none of them left a receipt or
        // an installed file behind.
        Assert.False(File.Exists(Path.Combine(root, "installed.json")));
        Assert.False(File.Exists(Path.Combine(root, "App.exe")));
        using var other = System.Security.Cryptography.RSA.Create(2048);
        // This manifest is signed with a fresh RSA key that is absent from Keys, and it lists no
        // files, so only the signature check can fail.
        var foreignKey = Json(new { release_id = "r", version = "1.0", manifest = Sign(manifest, other), files = Array.Empty<object>() });
        // ThrowsAnyAsync also accepts types derived from CryptographicException.
        await Assert.ThrowsAnyAsync<System.Security.Cryptography.CryptographicException>(() => Delivery.DownloadUsing(new HttpClient(new Files([])), foreignKey, "fish", root, Keys));
    }

    /// <summary>
    /// Builds an update offer that carries the release sequence, the minimum sequence and links
    /// made with the same path mapping that Served uses.
    /// </summary>
    static JsonElement Offer(SignedManifest signed, long sequence, long minimum, ReleaseFile[] files) =>
        Json(new { available = true, sequence, minimum_sequence = minimum, manifest = signed, files = files.Select(f => new { path = f.Path, url = Link(f.Path.Replace('/', '_').Replace('.', '-')) }).ToArray() });
    /// <summary>
    /// Reads a built release folder into link-keyed bytes. Backslashes are turned into '/' first,
    /// so relative paths on Windows flatten to the same keys as manifest paths.
    /// </summary>
    static Dictionary<string, byte[]> Served(string folder) =>
        ReleaseSecurity.Walk(folder).Where(File.Exists).ToDictionary(f => Path.GetRelativePath(folder, f).Replace('\\', '/').Replace('/', '_').Replace('.', '-'), File.ReadAllBytes);

    [Fact]
    public async Task Launcher_update_stages_authorises_and_installs_a_newer_release_only()
    {
        // The store path is a subfolder of a fresh folder. A second Provision into it is expected
        // to throw IOException.
        var root = Path.Combine(Folder(), "store");
        var (first, signedFirst) = await LauncherRelease(1);
        await LauncherUpdateInstallation.Provision(first, signedFirst, root, Audience, Keys);
        await Assert.ThrowsAsync<IOException>(() => LauncherUpdateInstallation.Provision(first, signedFirst, root, Audience, Keys));

        var (second, signedSecond) = await LauncherRelease(2);
        // The offer's file list comes from the verified envelope, so its links match what
        // Served(second) provides.
        var manifest = LauncherUpdateStore.VerifyEnvelope(signedSecond, Audience, Keys).Manifest;
        var offer = Offer(signedSecond, 2, 1, manifest.Files);
        await LauncherUpdateDelivery.StageUsing(new HttpClient(new Files(Served(second))), offer, root, Audience, Keys);
        // Staging records the signed envelope as pending, and that is what Authorise and Install
        // read next.
        Assert.Equal(signedSecond, LauncherUpdateApply.Pending(root));
        Assert.Equal(2, LauncherUpdateApply.Authorise(offer, LauncherUpdateApply.Pending(root), Audience, Keys).Sequence);
        // An offer for sequence 1 does not match the pending sequence 2 envelope and must be
        // refused. Task.Run turns the synchronous throw into a faulted task for ThrowsAsync.
        await Assert.ThrowsAsync<InvalidDataException>(() => Task.Run(() => LauncherUpdateApply.Authorise(Offer(signedFirst, 1, 1, []), signedSecond, Audience, Keys)));
        Assert.Equal("fixed bootstrap", File.ReadAllText(await LauncherUpdateApply.VerifyHelper(root, Audience, Keys)));
        await new LauncherBootstrap(root, Audience, Keys).Install(signedSecond);
        var selection = JsonSerializer.Deserialize<LauncherSelection>(File.ReadAllText(Path.Combine(root, "selection.json")))!;
        // After installing sequence 2, the high-water mark is 2 and the previous selection is the
        // sequence 1 envelope.
        Assert.Equal((2L, 1L), (selection.HighWater, LauncherUpdateStore.VerifyEnvelope(selection.Previous!.Envelope, Audience, Keys).Sequence));

        var older = Offer(signedFirst, 1, 1, LauncherUpdateStore.VerifyEnvelope(signedFirst, Audience, Keys).Manifest.Files);
        // Staging the older release still succeeds. The refusal is expected only at install time.
        await LauncherUpdateDelivery.StageUsing(new HttpClient(new Files(Served(first))), older, root, Audience, Keys);
        await Assert.ThrowsAsync<InvalidDataException>(() => new LauncherBootstrap(root, Audience, Keys).Install(LauncherUpdateApply.Pending(root)));
        // The refused install must leave the high-water mark at 2.
        Assert.Equal(2, JsonSerializer.Deserialize<LauncherSelection>(File.ReadAllText(Path.Combine(root, "selection.json")))!.HighWater);
    }

    [Fact]
    public async Task Launcher_update_discovery_reaches_the_service_and_stage_refuses_when_none_is_offered()
    {
        using var backend = new Backend();
        using var client = await backend.SignedIn("updates@example.test");
        // The test expects the offer found here to carry nothing to stage, so Stage fails with a
        // service error.
        var offer = await LauncherUpdateDelivery.Discover(client, "stable", 0, true);
        await Assert.ThrowsAsync<ServiceException>(() => LauncherUpdateDelivery.Stage(offer, Folder(), Audience, Keys));
    }
}

public class PublishingTests
{
    [Fact]
    public async Task Create_signs_a_folder_and_refuses_private_or_debug_files()
    {
        // Builds a release with sequence 5 and minimum sequence 2. The next line checks both
        // values and a file count of two.
        var (folder, signed) = await LauncherRelease(5, 2);
        var release = LauncherUpdateStore.VerifyEnvelope(signed, Audience, Keys);
        Assert.Equal((5L, 2L, 2), (release.Sequence, release.MinimumSequence, release.Manifest.Files.Length));
        // A .pdb symbol file in the folder must make Create refuse.
        Write(folder, "ElviFen.Launcher.pdb", "symbols");
        await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdatePublishing.Create(folder, Audience, 6, 2, "1.6", Signer, KeyId));
        // The first offending file is removed before the second case, so each refusal is tested on
        // its own.
        File.Delete(Path.Combine(folder, "ElviFen.Launcher.pdb"));
        Write(folder, "Logs/today.txt", "log");
        await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdatePublishing.Create(folder, Audience, 6, 2, "1.6", Signer, KeyId));
    }

    [Fact]
    public async Task Upload_and_validate_send_the_admin_operations_and_refuse_a_foreign_storage_origin()
    {
        using var backend = new Backend();
        var (folder, signed) = await LauncherRelease(1);
        var id = Guid.NewGuid().ToString();
        using (var user = await backend.SignedIn("user@example.test"))
            await Assert.ThrowsAsync<ServiceException>(() => LauncherUpdatePublishing.Upload(user, signed, folder, id, Audience, Keys));
        using var admin = await backend.SignedIn(Backend.Admin);
        // The admin passes the service check, but the upload is refused with this exact message.
        var origin = await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdatePublishing.Upload(admin, signed, folder, id, Audience, Keys));
        Assert.Equal("Invalid upload origin.", origin.Message);
        using var stop = new CancellationTokenSource();
        var reports = new List<string>();
        // The first progress report cancels the token, so Validate ends with a cancellation after
        // reporting once. Progress<T> may call back on another thread, so the list is guarded by a
        // lock.
        var progress = new Progress<string>(report => { lock (reports) reports.Add(report); stop.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => LauncherUpdatePublishing.Validate(admin, signed, id, stop.Token, progress));
        lock (reports) Assert.Equal("Verified 0/2 stored objects.", reports[0]);
    }
}
