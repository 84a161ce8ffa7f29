/*
 * Installs a verified staged release into one product folder. Lock is the folder's maintenance
 * lock. InstallWithCommit writes a journal naming the files it replaces and the receipt they
 * belong to, moves the replaced files aside, moves the staged ones in, runs the caller's commit
 * (which writes the new receipt) and only then drops the journal and the files set aside. Recover
 * puts an interrupted install back as it was. SeedInstaller places first-run files that are not
 * there yet and never overwrites user data.
 */
using System.Text.Json;

namespace Cyleren.Launcher;

public sealed class Installer
{
    private sealed record Journal(string[] Files, string[] Replaced, string? Receipt);
    private readonly string root;
    public Installer(string root)
    {
        this.root = Path.GetFullPath(root);
        ReleaseSecurity.RejectLinks(this.root);
        Directory.CreateDirectory(this.root);
    }
    private string At(string path) => ReleaseSecurity.Resolve(root, path);

    /// <summary>
    /// Exclusive handle on maintenance.lock; while it is held elsewhere, opening it fails with a
    /// sharing violation.
    /// </summary>
    public FileStream Lock() => new(At("maintenance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    public string? ReadReceipt(string name)
    {
        var path = At(name);
        if (!File.Exists(path)) return null;
        if (new FileInfo(path).Length > 12 * 1024 * 1024) throw new InvalidDataException("Receipt is too large.");
        return File.ReadAllText(path);
    }

    public static void AtomicWrite(string path, string text)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temporary, text); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public async Task InstallWithCommit(string staging, Manifest manifest, Func<Task> commit, CancellationToken ct = default)
    {
        await ReleaseSecurity.VerifyFolder(staging, manifest, ct);
        ct.ThrowIfCancellationRequested();
        AtomicWrite(At("install-journal.json"), JsonSerializer.Serialize(
            new Journal(manifest.Files.Select(f => f.Path).ToArray(),
                manifest.Files.Select(f => f.Path).Where(p => File.Exists(At(p))).ToArray(), ReadReceipt("installed.json"))));
        try
        {
            foreach (var file in manifest.Files)
            {
                var target = At(file.Path);
                ReleaseSecurity.RejectLinks(target);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (File.Exists(target))
                {
                    var aside = At("rollback/" + file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(aside)!);
                    File.Move(target, aside, true);
                }
                File.Move(ReleaseSecurity.Resolve(staging, file.Path), target);
            }
            await ReleaseSecurity.VerifyFolder(root, manifest, ct);
            await commit();
        }
        catch { Recover(); throw; }
        File.Delete(At("install-journal.json"));
        if (Directory.Exists(At("rollback"))) Directory.Delete(At("rollback"), true);
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
    }

    /// <summary>
    /// With no journal there is nothing to undo. Otherwise every file set aside goes back, files
    /// that did not exist before are removed, and the receipt named in the journal is restored.
    /// </summary>
    public void Recover()
    {
        var journalPath = At("install-journal.json");
        if (!File.Exists(journalPath)) return;
        var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(journalPath)) ?? throw new InvalidDataException("Invalid install journal.");
        foreach (var path in journal.Files)
        {
            var target = At(path);
            var aside = At("rollback/" + path);
            ReleaseSecurity.RejectLinks(target);
            if (File.Exists(aside)) File.Move(aside, target, true);
            else if (!journal.Replaced.Contains(path) && File.Exists(target)) File.Delete(target);
        }
        var receipt = At("installed.json");
        if (journal.Receipt is null) { if (File.Exists(receipt)) File.Delete(receipt); }
        else AtomicWrite(receipt, journal.Receipt);
        File.Delete(journalPath);
        if (Directory.Exists(At("rollback"))) Directory.Delete(At("rollback"), true);
    }
}

public static class SeedInstaller
{
    public static bool Exists(string root, ReleaseFile file) => File.Exists(ReleaseSecurity.Resolve(root, file.Path));

    /// <summary>
    /// The signed seed list must pass the product's seed rules, and every seed that is not yet
    /// under root must be staged with its signed size and hash.
    /// </summary>
    public static async Task VerifyRequired(string root, string staging, Manifest manifest, CancellationToken ct = default)
    {
        var seeds = manifest.SeedFiles ?? [];
        SeedSecurity.ValidateFiles(manifest.Product, seeds);
        foreach (var file in seeds.Where(f => !Exists(root, f)))
            await SeedSecurity.VerifyFile(ReleaseSecurity.Resolve(staging, file.Path), file, ct);
    }

    public static async Task Apply(string root, string staging, Manifest manifest, CancellationToken ct = default)
    {
        await VerifyRequired(root, staging, manifest, ct);
        foreach (var file in (manifest.SeedFiles ?? []).Where(f => !Exists(root, f)))
        {
            var target = ReleaseSecurity.Resolve(root, file.Path);
            ReleaseSecurity.RejectLinks(target);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(ReleaseSecurity.Resolve(staging, file.Path), target, false);
        }
    }
}
