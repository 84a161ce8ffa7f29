/*
 * Records for a signed release: the manifest of files with its launch mode and optional first-run
 * seed files, one file entry (forward-slash path, size, lowercase SHA-256 hex), and the envelope
 * that carries a base64 payload with its RSA-PSS SHA-256 signature under a named key.
 */
namespace Cyleren.Launcher;

public sealed record ReleaseFile(string Path, long Size, string Sha256);
public sealed record Manifest(int Schema, string Product, string Version, string EntryPoint, ReleaseFile[] Files,
    string? ReleaseNotes, string LaunchMode, ReleaseFile[]? SeedFiles = null);
public sealed record SignedManifest(string KeyId, string Payload, string Signature);
