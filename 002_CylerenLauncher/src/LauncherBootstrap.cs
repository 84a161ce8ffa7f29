/*
 * The launcher's own store under local application data. LauncherBootstrap installs a signed
 * release from the staging folder under the update and staging locks, and opens the locks that
 * setup, the update helper and a running launcher hold. LauncherUpdateApply checks a staged update
 * against a fresh service answer, reads the staged envelope, and verifies the durable update
 * helper against the selected release before it may be started.
 */
using System.Text.Json;

namespace Cyleren.Launcher;

public sealed class LauncherBootstrap(string root, string audience, IReadOnlyDictionary<string, string> keys)
{
    /// <summary>
    /// The store that setup names LauncherBootstrap-Staging under the ElviFen folder.
    /// </summary>
    public static string StagingRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ElviFen", "LauncherBootstrap-Staging");

    private static FileStream Exclusive(string root, string name)
    {
        Directory.CreateDirectory(root);
        ReleaseSecurity.RejectLinks(root);
        return new(ReleaseSecurity.Resolve(root, name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    public static FileStream StagingLock(string root) => Exclusive(root, "staging.lock");
    /// <summary>
    /// Held by a running launcher for its whole life; setup and the update helper cannot take it
    /// while a launcher runs.
    /// </summary>
    public static FileStream RuntimeLock(string root) => Exclusive(root, "runtime.lock");

    public async Task Install(SignedManifest signed, CancellationToken ct = default)
    {
        var store = new LauncherUpdateStore(root, audience, keys);
        using var update = store.Lock();
        using var staging = StagingLock(root);
        await store.Install(signed, ct);
    }
}

public static class LauncherUpdateApply
{
    /// <summary>
    /// Accepts the signed release only when the service still offers exactly this envelope with the
    /// same sequence and minimum sequence.
    /// </summary>
    public static LauncherUpdateRelease Authorise(JsonElement response, SignedManifest signed, string audience,
        IReadOnlyDictionary<string, string> keys)
    {
        var release = LauncherUpdateStore.VerifyEnvelope(signed, audience, keys);
        if (!response.GetProperty("available").GetBoolean())
            throw new ServiceException("No supported launcher update is currently published.");
        if (JsonSerializer.Deserialize<SignedManifest>(response.GetProperty("manifest")) != signed ||
            response.GetProperty("sequence").GetInt64() != release.Sequence ||
            response.GetProperty("minimum_sequence").GetInt64() != release.MinimumSequence)
            throw new InvalidDataException("Launcher update is no longer authorised.");
        return release;
    }

    public static SignedManifest Pending(string root)
    {
        var path = ReleaseSecurity.Resolve(root, "pending.json");
        ReleaseSecurity.RejectLinks(path);
        if (new FileInfo(path).Length > 12 * 1024 * 1024) throw new InvalidDataException("Pending update is too large.");
        return JsonSerializer.Deserialize<SignedManifest>(File.ReadAllText(path)) ?? throw new InvalidDataException("Invalid pending update.");
    }

    /// <summary>
    /// Checks the selected release, then every Bootstrap/ file of it against the durable copy in
    /// the store's bootstrap folder, and returns the verified helper path.
    /// </summary>
    public static async Task<string> VerifyHelper(string root, string audience, IReadOnlyDictionary<string, string> keys, CancellationToken ct = default)
    {
        await new LauncherUpdateStore(root, audience, keys).Select(ct);
        var selectionPath = ReleaseSecurity.Resolve(root, "selection.json");
        if (new FileInfo(selectionPath).Length > 12 * 1024 * 1024) throw new InvalidDataException("Launcher selection is too large.");
        var selection = JsonSerializer.Deserialize<LauncherSelection>(File.ReadAllText(selectionPath)) ?? throw new InvalidDataException("Invalid launcher selection.");
        var manifest = LauncherUpdateStore.VerifyEnvelope(selection.Current.Envelope, audience, keys).Manifest;
        var helper = manifest.Files.Where(f => f.Path.StartsWith("Bootstrap/", StringComparison.Ordinal)).Select(f => f with { Path = f.Path[10..] }).ToArray();
        if (helper.All(f => f.Path != "ElviFen.Bootstrap.exe")) throw new InvalidDataException("Signed bootstrap required.");
        var folder = ReleaseSecurity.Resolve(root, "bootstrap");
        await ReleaseSecurity.VerifyFolder(folder, manifest with { Files = helper, EntryPoint = "ElviFen.Bootstrap.exe" }, ct);
        return ReleaseSecurity.Resolve(folder, "ElviFen.Bootstrap.exe");
    }
}
