/*
 * Path and manifest rules shared by setup, delivery and launcher updates. RejectLinks refuses a
 * path with a link in it, Resolve joins a manifest path under a root and refuses escapes, Walk
 * lists a tree without following links, Validate checks a manifest's shape, Verify checks a signed
 * product manifest under the named key, and VerifyFolder checks every listed file's size and
 * SHA-256.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Cyleren.Launcher;

public static class ReleaseSecurity
{
    /// <summary>
    /// Throws when the path or any existing folder above it is a symbolic link, junction or other
    /// reparse point; parts that do not exist yet are skipped.
    /// </summary>
    public static void RejectLinks(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            if (info.Exists && (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint)))
                throw new InvalidDataException("Linked paths are refused.");
        }
    }

    /// <summary>
    /// Joins a relative path of slash-separated names under root. Empty, rooted, drive-qualified and
    /// "." or ".." parts are refused, and the result must stay below root.
    /// </summary>
    public static string Resolve(string root, string relative)
    {
        root = Path.GetFullPath(root);
        var parts = relative.Split('/', '\\');
        if (relative.Length == 0 || Path.IsPathRooted(relative) || relative.Contains(':') || relative.Contains('\0') ||
            parts.Any(p => p is "" or "." or ".."))
            throw new InvalidDataException("Unsafe relative path.");
        var full = Path.GetFullPath(Path.Combine([root, .. parts]));
        if (!full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException("Path escapes its root.");
        return full;
    }

    /// <summary>
    /// Every file and folder below root, parents before children; a link anywhere is refused.
    /// </summary>
    public static List<string> Walk(string root)
    {
        RejectLinks(root);
        var found = new List<string>();
        var pending = new Stack<string>([Path.GetFullPath(root)]);
        while (pending.TryPop(out var folder))
            foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
            {
                var info = new FileInfo(entry);
                if (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new InvalidDataException("Linked paths are refused.");
                found.Add(entry);
                if (info.Attributes.HasFlag(FileAttributes.Directory)) pending.Push(entry);
            }
        return found;
    }

    public static void Validate(Manifest manifest)
    {
        if (manifest.Schema != 1 || !Regex.IsMatch(manifest.Product ?? "", "^[a-z][a-z0-9-]{0,31}$") ||
            string.IsNullOrWhiteSpace(manifest.Version) || manifest.Version.Length > 64 ||
            manifest.LaunchMode is not ("standard" or "windows-admin") ||
            manifest.Files is not { Length: > 0 and <= 20000 } || manifest.Files.All(f => f.Path != manifest.EntryPoint))
            throw new InvalidDataException("Invalid release manifest.");
        // Paths are unique ignoring case, since Windows folders ignore it.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            Resolve(Path.GetTempPath(), file.Path);
            if (file.Path.Contains('\\') || !seen.Add(file.Path) || file.Size < 0 ||
                !Regex.IsMatch(file.Sha256 ?? "", "^[0-9a-f]{64}$"))
                throw new InvalidDataException("Invalid release file entry.");
        }
    }

    /// <summary>
    /// Returns the manifest only when its signature verifies under the key named by KeyId; an unknown
    /// key is refused before anything is decoded.
    /// </summary>
    public static Manifest Verify(SignedManifest signed, IReadOnlyDictionary<string, string> keys)
    {
        if (signed.Payload.Length > 12 * 1024 * 1024 || !keys.TryGetValue(signed.KeyId, out var pem))
            throw new InvalidDataException("Unknown release signer.");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        var payload = Convert.FromBase64String(signed.Payload);
        if (!rsa.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("Release signature rejected.");
        var manifest = JsonSerializer.Deserialize<Manifest>(payload) ?? throw new InvalidDataException("Missing release manifest.");
        Validate(manifest);
        return manifest;
    }

    public static async Task VerifyFolder(string folder, Manifest manifest, CancellationToken ct = default)
    {
        RejectLinks(folder);
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var path = Resolve(folder, file.Path);
            RejectLinks(path);
            if (!File.Exists(path)) throw new InvalidDataException("Release file missing: " + file.Path);
            await SeedSecurity.VerifyFile(path, file, ct);
        }
    }
}
