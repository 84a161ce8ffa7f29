/*
 * Holds a read handle on every manifest file and checks each file's size and SHA-256 against the
 * manifest, then re-checks the folder as a whole. The returned guard keeps all handles open until
 * it is disposed.
 */
using System.Security.Cryptography;

namespace Cyleren.Launcher;

// Verifies each signed managed image while holding a read-only stream, preventing swap or truncation
// from reaching code Windows has not mapped yet.
internal sealed class ManagedImageGuard : IDisposable
{
    private readonly List<FileStream> files = [];
    private ManagedImageGuard() { }
    internal static async Task<ManagedImageGuard> Acquire(string appRoot, Manifest manifest, CancellationToken ct)
    {
        var guard = new ManagedImageGuard();
        try
        {
            foreach (var entry in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                // FileShare.Read lets others read the file but not write or delete it while this
                // handle is open.
                var stream = new FileStream(ReleaseSecurity.Resolve(appRoot, entry.Path),
                    FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true);
                // The stream is recorded before it is checked, so the catch below closes it if the
                // length or hash does not match.
                guard.files.Add(stream);
                if (stream.Length != entry.Size || !Convert.ToHexString(await SHA256.HashDataAsync(stream, ct))
                    .Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Signed launch files changed.");
            }
            // Manifest membership remains closed alongside the held file handles.
            await ReleaseSecurity.VerifyFolder(appRoot, manifest, ct);
            return guard;
        }
        catch { guard.Dispose(); throw; }
    }
    public void Dispose() { foreach (var file in files) file.Dispose(); files.Clear(); }
}
