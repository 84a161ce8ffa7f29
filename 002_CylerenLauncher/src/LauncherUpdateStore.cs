/*
 * Keeps signed launcher releases in versioned folders under one root and records the active one in
 * selection.json. Every signed manifest passes VerifyEnvelope before use, including the envelopes
 * stored in the selection, so recorded state is re-authenticated on each Read. Install verifies
 * the staged folder, moves it to a unique versions directory, picks a rollback candidate and only
 * then atomically rewrites the selection. Select returns the current entry point or falls back to
 * the previous one. The high-water sequence and the minimum sequence only move forward, and that
 * is what refuses rollback.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Cyleren.Launcher;

// Trusted launcher manifest authentication, payload validation and atomic activation.
public sealed class LauncherUpdateStore
{
    /// <summary>
    /// Absolute root; every path the store touches goes through At, so it resolves beneath this
    /// folder.
    /// </summary>
    private readonly string root;
    private readonly string audience;
    /// <summary>
    /// Maps a key id to a PEM public key; a manifest signed under an id missing here is rejected.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> keys;
    public LauncherUpdateStore(string fixedRoot, string pinnedAudience, IReadOnlyDictionary<string, string> trustedKeys)
    {
        RequestProof.ValidateAudience(pinnedAudience);
        audience = pinnedAudience;
        keys = trustedKeys;
        root = Path.GetFullPath(fixedRoot);
        ReleaseSecurity.RejectLinks(root);
        Directory.CreateDirectory(root);
    }
    private string At(string path) => ReleaseSecurity.Resolve(root, path);
    /// <summary>
    /// Exclusive handle (FileShare.None) on update.lock; while one is open, another Lock call fails
    /// with an IOException, so holding it serialises updates. The caller owns and must dispose the
    /// stream.
    /// </summary>
    public FileStream Lock() => new(At("update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    public LauncherUpdateRelease Verify(SignedManifest signed) => VerifyEnvelope(signed, audience, keys);
    public static LauncherUpdateRelease VerifyEnvelope(SignedManifest signed, string audience,
        IReadOnlyDictionary<string, string> keys)
    {
        // The size cap applies to the Base64 text before decoding, and an unknown key id fails
        // with the same message, so nothing is decoded or parsed for unknown material.
        if (signed.Payload.Length > 12 * 1024 * 1024 || !keys.TryGetValue(signed.KeyId, out var pem))
            throw new InvalidDataException("Unknown launcher release.");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        var payload = Convert.FromBase64String(signed.Payload);
        // The signature covers the decoded payload bytes. Keys under 3072 bits fail even with a
        // valid RSA-PSS SHA-256 signature, and JSON is parsed only after this passes.
        if (rsa.KeySize < 3072 || !rsa.VerifyData(payload, Convert.FromBase64String(signed.Signature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new CryptographicException("Launcher signature rejected.");
        var release = JsonSerializer.Deserialize<LauncherUpdateRelease>(payload)
            ?? throw new InvalidDataException("Missing launcher release.");
        // The release must name this store's pinned audience and keep 1 <= MinimumSequence <=
        // Sequence; for example, Sequence 7 with MinimumSequence 8 is refused.
        if (release.Schema != 1 || release.Audience != audience || release.Sequence is < 1 or > 9007199254740991
            || release.MinimumSequence < 1 || release.MinimumSequence > release.Sequence
            || release.Manifest.Product != "launcher" || release.Manifest.Schema != 1
            || release.Manifest.EntryPoint != "ElviFen.Launcher.exe")
            throw new InvalidDataException("Launcher release policy rejected.");
        ReleaseSecurity.Validate(release.Manifest);
        return release;
    }
    private LauncherSelection? Read()
    {
        // A missing file means nothing has been installed yet; returning null lets Install treat
        // it as a first install.
        var path = At("selection.json");
        if (!File.Exists(path)) return null;
        if (new FileInfo(path).Length > 12 * 1024 * 1024)
            throw new InvalidDataException("Launcher selection is too large.");
        var selection = JsonSerializer.Deserialize<LauncherSelection>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Invalid launcher selection.");
        if (selection.Current is null || selection.Current.Envelope is null || selection.HighWater is < 1 or > 9007199254740991
            || selection.MinimumSequence < 1
            || selection.MinimumSequence > selection.HighWater)
            throw new InvalidDataException("Invalid launcher selection policy.");
        // The stored envelope is re-verified on every read, so an edited selection file cannot
        // shift its own sequence: HighWater must equal the signed Sequence, and the stored minimum
        // must be at or above the signed one.
        var release = Verify(selection.Current.Envelope);
        if (release.Sequence != selection.HighWater || selection.MinimumSequence < release.MinimumSequence)
            throw new InvalidDataException("Launcher selection contradicts signed policy.");
        return selection;
    }
    private async Task<string> Validate(StoredLauncherVersion stored, long minimum, CancellationToken ct)
    {
        // The directory must have the form versions/<sequence>-<32 lowercase hex>, which is the
        // shape Install builds from a GUID in N format, so it has no extra separators or dots.
        if (!Regex.IsMatch(stored.Directory, @"^versions/[1-9][0-9]{0,15}-[a-f0-9]{32}$")) throw new InvalidDataException("Unsafe launcher selection.");
        var release = Verify(stored.Envelope);
        // The folder prefix must match the signed sequence, so an envelope cannot be paired with
        // another release's folder, and releases below the current minimum are refused.
        if (release.Sequence < minimum || !stored.Directory.StartsWith($"versions/{release.Sequence}-", StringComparison.Ordinal))
            throw new InvalidDataException("Unsupported launcher selection.");
        await ReleaseSecurity.VerifyFolder(At(stored.Directory), release.Manifest, ct);
        // Returns the full entry point path only after the folder contents match the manifest.
        return At($"{stored.Directory}/{release.Manifest.EntryPoint}");
    }
    public async Task Install(SignedManifest signed, CancellationToken ct = default, Func<CancellationToken, Task>? beforeCommit = null)
    {
        var release = Verify(signed);
        var prior = Read();
        // Example: with prior HighWater 7 and MinimumSequence 3, sequence 6 is refused here, 7 is
        // refused by the next check, and 8 proceeds.
        if (prior is not null && (release.Sequence < prior.HighWater || release.Sequence < prior.MinimumSequence))
            throw new InvalidDataException("Launcher rollback refused.");
        if (prior is not null && release.Sequence == prior.HighWater)
            throw new InvalidDataException("Launcher sequence already selected; use repair with fresh immutable metadata.");
        await ReleaseSecurity.VerifyFolder(At("staging"), release.Manifest, ct);
        // A fresh GUID suffix gives every install its own folder, so retrying a sequence never
        // writes into a folder that a selection may still name.
        var version = $"versions/{release.Sequence}-{Guid.NewGuid():N}";
        Directory.CreateDirectory(At("versions"));
        ReleaseSecurity.RejectLinks(At("versions"));
        Directory.Move(At("staging"), At(version));
        var current = new StoredLauncherVersion(version, signed);
        // The minimum never decreases: prior 5 with release 3 keeps 5, and prior 3 with release 5
        // gives 5.
        var minimum = Math.Max(prior?.MinimumSequence ?? 1, release.MinimumSequence);
        try
        {
            // Preserve a restorable rollback candidate even when the retained candidate itself is
            // damaged. Current or previous remains the rollback target; neither is deleted here.
            await Validate(current, minimum, ct);
        StoredLauncherVersion? rollback = null;
        if (prior is not null)
        {
            // The rollback target is the prior current if it still validates against the new
            // minimum, otherwise the prior previous, otherwise none. Only the listed failure types
            // fall through, so cancellation still aborts the install.
            try { await Validate(prior.Current, minimum, ct); rollback = prior.Current; }
            catch (Exception error) when (error is IOException or InvalidDataException
                or CryptographicException or JsonException or FormatException)
            {
                if (prior.Previous is not null)
                {
                    try { await Validate(prior.Previous, minimum, ct); rollback = prior.Previous; }
                    catch (Exception nested) when (nested is IOException or InvalidDataException
                        or CryptographicException or JsonException or FormatException) { }
                }
            }
        }
        // Cancellation is checked on both sides of the beforeCommit hook, so nothing is committed
        // once cancellation is requested.
        ct.ThrowIfCancellationRequested();
        if (beforeCommit is not null) await beforeCommit(ct);
        ct.ThrowIfCancellationRequested();
        // Writing selection.json is the commit point; until it succeeds, the previous selection
        // stays in force.
        Installer.AtomicWrite(At("selection.json"), JsonSerializer.Serialize(new LauncherSelection(current, rollback, release.Sequence, minimum)));
        }
        catch
        {
            // Preserve an activation failure's downloaded material; an unserialized version remains rejected.
            if (!Directory.Exists(At("staging")) && Directory.Exists(At(version)))
            {
                try { Directory.Move(At(version), At("staging")); } catch (IOException) { }
            }
            throw;
        }
    }
    public async Task<string> Select(CancellationToken ct = default)
    {
        // Select requires a prior Install; an absent selection is an error here rather than null.
        var selection = Read() ?? throw new InvalidDataException("No launcher installed.");
        try { return await Validate(selection.Current, selection.MinimumSequence, ct); }
        catch (Exception error) when (error is IOException or InvalidDataException or CryptographicException or JsonException or FormatException)
        {
            // With no previous version, the original failure is rethrown; a failure while
            // validating the previous version propagates as is.
            if (selection.Previous is null) throw;
            return await Validate(selection.Previous, selection.MinimumSequence, ct);
        }
    }
}
