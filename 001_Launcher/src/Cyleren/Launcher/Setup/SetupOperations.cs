/*
 * Installs and uninstalls a signed launcher release inside one fixed product folder. The
 * constructor fixes four folders under it, and each operation rechecks them for links. Preflight
 * verifies the manifest and staged payload and classifies any existing store, and Install reruns
 * it under a setup-wide lock before archiving or provisioning. Uninstall deletes only paths that
 * verified manifests list. The install journal in the support folder links the two: Install writes
 * it before provisioning, Uninstall falls back to it when no selection file exists, and Uninstall
 * removes it last.
 */
using System.Text.Json;

namespace Cyleren.Launcher.Setup;

internal sealed class SetupOperations
{
    /// <summary>
    /// All four are absolute paths fixed at construction; Store, Support and Profile are direct
    /// children of Common.
    /// </summary>
    internal readonly string Common,Store,Support,Profile;
    private readonly string audience;
    private readonly IReadOnlyDictionary<string,string> keys;

    internal SetupOperations(string common,string audience,
        IReadOnlyDictionary<string,string> keys)
    {
        // Normalized before the name check, so "C:\X\ElviFen\Sub\.." resolves to "C:\X\ElviFen"
        // and passes, while a path ending in ElviFen2 throws.
        Common=Path.GetFullPath(common);
        if(Path.GetFileName(Common)!="ElviFen") throw new
            InvalidDataException("Fixed product parent required.");
        Store=Path.Combine(Common,"LauncherBootstrap-Staging");
        Support=Path.Combine(Common,"LauncherSetup-Staging");
        Profile=Path.Combine(Common,"Launcher");
        this.audience=audience;
        this.keys=keys;
        // Checks the roots that exist now; later calls repeat this because setup creates Common
        // and Support after construction.
        Safe();
    }

    private void Safe()
    {
        foreach(var p in new[]{Common,Store,Support,Profile})
            ReleaseSecurity.RejectLinks(p);
    }

    /// <summary>
    /// Used for manifest, journal and selection reads: files over 12,582,912 bytes (12 MiB) are
    /// refused before reading, and JSON that deserializes to null throws.
    /// </summary>
    private static T Read<T>(string path)
    {
        if(new FileInfo(path).Length>12582912) throw new InvalidDataException("Bounded receipt required.");
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? throw new
            InvalidDataException("Invalid receipt.");
    }

    private LauncherUpdateRelease Verify(SignedManifest signed)
    {
        var release=LauncherUpdateStore.VerifyEnvelope(signed,audience,keys);
        // Compares every slash-separated segment case-insensitively, so "App/logs/x.txt" is
        // refused because "logs" matches "Logs", while "App/Logfile.txt" passes.
        if(release.Manifest.Files.Any(f=>f.Path.Split('/').Any(p=>
            new[]{"Data","Profiles","Backups","Logs",".git"}.Contains(p,StringComparer.OrdinalIgnoreCase))))
            throw new InvalidDataException("User data cannot be setup-managed.");
        // Exact, case-sensitive match; Uninstall relies on the Bootstrap/ prefix to find the
        // bootstrap files.
        if(!release.Manifest.Files.Any(f=>f.Path=="Bootstrap/ElviFen.Bootstrap.exe"))
            throw new InvalidDataException("Signed bootstrap required.");
        return release;
    }

    /// <summary>
    /// Lives in Support rather than Store, so it survives the store being archived or renamed.
    /// </summary>
    private string Journal=>ReleaseSecurity.Resolve(Support,"install-request.json");

    // Verifies the whole staged tree and any existing store without changing
    // anything; returns which kind of existing store was found.
    internal async Task<string> Preflight(string payload,SignedManifest signed)
    {
        Safe();
        _=Verify(signed);
        // The staged folder is checked against the verified manifest before the existing store is
        // inspected at all.
        await ReleaseSecurity.VerifyFolder(payload,Verify(signed).Manifest,CancellationToken.None);
        // Outcomes in order: no store gives "new"; a selection file gives "existing" once
        // selection and helper verify; only lock files give "unused"; otherwise the journal must
        // hold this manifest for "interrupted", or the call throws.
        if(!Directory.Exists(Store)) return"new";
        if(File.Exists(ReleaseSecurity.Resolve(Store,"selection.json")))
        {
            await new LauncherUpdateStore(Store,audience,keys).Select(CancellationToken.None);
            await LauncherUpdateApply.VerifyHelper(Store,audience,keys,CancellationToken.None);
            return"existing";
        }
        var entries=Directory.GetFileSystemEntries(Store);
        // At most three entries, each a plain file with a lock file name; a store holding only
        // update.lock and runtime.lock counts as unused, while any subfolder disqualifies it.
        if(entries.Length<=3 && entries.All(p=>File.Exists(p) && new[]{
            "runtime.lock","update.lock","staging.lock"}.Contains(Path.GetFileName(p),StringComparer.Ordinal)))
        { foreach(var p in entries) ReleaseSecurity.RejectLinks(p); return"unused"; }
        // A leftover store is claimed only when the journal holds this same signed manifest;
        // anything else is left in place.
        if(!File.Exists(Journal) || Read<SignedManifest>(Journal)!=signed)
            throw new IOException("Unrecognised existing folder left unchanged.");
        Verify(Read<SignedManifest>(Journal));
        return"interrupted";
    }

    /// <summary>
    /// Opening with FileShare.None makes a second setup or uninstall fail while the returned stream
    /// is held; disposing it releases the lock but leaves the file.
    /// </summary>
    private IDisposable SetupLock()
    {
        Safe(); Directory.CreateDirectory(Common);
        return new FileStream(ReleaseSecurity.Resolve(Common,"setup.lock"),FileMode.OpenOrCreate,
            FileAccess.ReadWrite,FileShare.None);
    }

    internal async Task<string> Install(string payload,SignedManifest signed,string uninstaller)
    {
        using var setup=SetupLock();
        // Rerun under the setup lock so that the classification and the action that follows see
        // the same store.
        var state=await Preflight(payload,signed);
        ReleaseSecurity.RejectLinks(uninstaller);
        if(!File.Exists(uninstaller)) throw new IOException("Uninstaller required.");
        Directory.CreateDirectory(Support);
        Safe();
        // Each store lock is opened exclusively and then released at once; opening fails if
        // another process holds it, so the store is moved only when none was held at that moment.
        if(state is"interrupted" or "unused")
        {
            using(new FileStream(ReleaseSecurity.Resolve(Store,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
            using(LauncherBootstrap.StagingLock(Store))
            using(new FileStream(ReleaseSecurity.Resolve(Store,"runtime.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
            {
            }
            // GUID "N" format is 32 hex digits, giving LauncherBootstrap-Staging-Interrupted-<32
            // hex>; the parent checks keep both store and archive directly inside Common.
            var archive=Path.GetFullPath(Store+"-Interrupted-"+Guid.NewGuid().ToString("N"));
            if(Path.GetDirectoryName(archive)!=Common || Path.GetDirectoryName(Store)!=Common)
                throw new InvalidDataException("Exact sibling archive required.");
            ReleaseSecurity.RejectLinks(archive); Directory.Move(Store,archive);
        }
        if(state!="existing")
        {
            // Written before provisioning, so a stopped install leaves a journal that a later
            // Preflight matches as interrupted and that Uninstall can use.
            Installer.AtomicWrite(Journal,JsonSerializer.Serialize(signed));
            await LauncherUpdateInstallation.Provision(payload,signed,Store,audience,keys,CancellationToken.None);
        }
        var destination=ReleaseSecurity.Resolve(Support,"Uninstall.exe");
        // Refuses the installed uninstaller as its own source.
        if(Path.GetFullPath(uninstaller)==destination) throw new IOException("Separate temporary uninstaller required.");
        var pending=ReleaseSecurity.Resolve(Support,"Uninstall.pending");
        // Copies to a side name, then renames over the target, so the destination is always either
        // the old file or the complete new one.
        File.Copy(uninstaller,pending,true); File.Move(pending,destination,true);
        return state;
    }

    /// <summary>
    /// Resolves a stored version to its verified release and its folder; the folder name must embed
    /// that release's sequence.
    /// </summary>
    private (LauncherUpdateRelease Release,string Path) Stored(StoredLauncherVersion version)
    {
        var release=Verify(version.Envelope);
        // For example, sequence 42 accepts "versions/42-" followed by 32 lowercase hex digits;
        // "versions/042-…", uppercase hex or another sequence is refused.
        if(!System.Text.RegularExpressions.Regex.IsMatch(version.Directory,
            @"^versions/[1-9][0-9]{0,15}-[a-f0-9]{32}$") || !version.Directory.StartsWith(
            "versions/"+release.Sequence+"-",StringComparison.Ordinal))
            throw new InvalidDataException("Unsafe stored directory.");
        return (release,ReleaseSecurity.Resolve(Store,version.Directory));
    }

    private static void DeleteFile(string path)
    { if(File.Exists(path)) File.Delete(path); }

    internal void Uninstall()
    {
        using var setup=SetupLock(); Safe(); if(!Directory.Exists(Store)) return;
        var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // All three store locks are held exclusively during deletion, so this fails if any process
        // holds one of them.
        using(new FileStream(ReleaseSecurity.Resolve(Store,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
        using(LauncherBootstrap.StagingLock(Store))
        using(new FileStream(ReleaseSecurity.Resolve(Store,"runtime.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
        {
        var selectionPath=ReleaseSecurity.Resolve(Store,"selection.json");
        LauncherUpdateRelease release;
        if(File.Exists(selectionPath))
        {
            var selection=Read<LauncherSelection>(selectionPath);
            var current=Stored(selection.Current);
            release=current.Release;
            // A current release with sequence 7 and minimum 5 needs HighWater 7 and a
            // MinimumSequence from 5 to 7; a value of 4 or 8 throws before anything is deleted.
            if(selection.HighWater!=release.Sequence || selection.MinimumSequence<release.MinimumSequence ||
                selection.MinimumSequence>selection.HighWater) throw new InvalidDataException("Selection policy mismatch.");
            Collect(current.Path,release.Manifest,paths);
            if(selection.Previous is not null)
            {
                var previous=Stored(selection.Previous);
                Collect(previous.Path,previous.Release.Manifest,paths);
            }
        }
        else
        {
            // With no selection file, the journal is the only manifest available, so a missing
            // journal stops uninstall before any deletion.
            if(!File.Exists(Journal)) throw new InvalidDataException("Authenticated setup journal required.");
            release=Verify(Read<SignedManifest>(Journal));
            var versions=ReleaseSecurity.Resolve(Store,"versions");
            if(Directory.Exists(versions)) foreach(var path in Directory.GetDirectories(versions))
            {
                var name=Path.GetFileName(path);
                // Only folders named for the journal's sequence match; for sequence 42, that is
                // "42-" plus 32 hex digits, and other folders stay.
                if(System.Text.RegularExpressions.Regex.IsMatch(name,
                    "^"+release.Sequence+"-[a-f0-9]{32}$"))
                { ReleaseSecurity.RejectLinks(path); Collect(path,release.Manifest,paths); }
            }
        }
        // Builds a manifest from the Bootstrap/ entries with the 10-character prefix cut, so
        // "Bootstrap/ElviFen.Bootstrap.exe" maps to bootstrap\ElviFen.Bootstrap.exe inside the
        // store.
        Collect(ReleaseSecurity.Resolve(Store,"bootstrap"),new(1,"launcher",release.Manifest.Version,
            "ElviFen.Bootstrap.exe",release.Manifest.Files.Where(f=>
            f.Path.StartsWith("Bootstrap/",StringComparison.Ordinal))
            .Select(f=>f with{Path=f.Path[10..]}).ToArray(),null,"standard"),paths);
        Collect(ReleaseSecurity.Resolve(Store,"staging"),release.Manifest,paths);
        // The pending file is the only place a staged-but-never-activated
        // version is named.
        var pendingPath=ReleaseSecurity.Resolve(Store,"pending.json");
        if(File.Exists(pendingPath)) Collect(ReleaseSecurity.Resolve(Store,"staging"),
            Verify(Read<SignedManifest>(pendingPath)).Manifest,paths);
        var sessionPath=ReleaseSecurity.Resolve(Profile,"session.dpapi");
        // Every target is link-checked before the first deletion, so a link found anywhere aborts
        // with nothing removed.
        foreach(var path in paths.Append(selectionPath).Append(pendingPath).Append(sessionPath))
            ReleaseSecurity.RejectLinks(path);
        foreach(var path in paths) DeleteFile(path);
        DeleteFile(selectionPath); DeleteFile(pendingPath); DeleteFile(sessionPath);
        }
        // Released only after the version files of this very instance are
        // gone: deleting a file from a running executable fails, and these
        // locks are what an instance is allowed to be asked to share.
        foreach(var name in new[]{"update.lock","staging.lock","runtime.lock"})
            DeleteFile(ReleaseSecurity.Resolve(Store,name));
        // Gathers each deleted file's parent, then walks each chain upward while it is still below
        // Store: Store\versions\42-x\bin\a.dll adds bin, 42-x and versions, and stops at Store
        // itself.
        var ancestors=paths.Select(Path.GetDirectoryName)
            .Where(x=>x is not null).Cast<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach(var path in ancestors.ToArray())
            for(var parent=Path.GetDirectoryName(path);parent is not null && parent.StartsWith(
                Store+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
                parent=Path.GetDirectoryName(parent)) ancestors.Add(parent);
        // Deletes the longest paths first, so children go before parents; a non-recursive delete
        // throws IOException on a non-empty folder, which is swallowed so that unlisted content
        // stays.
        foreach(var directory in ancestors.OrderByDescending(x=>x.Length))
        { ReleaseSecurity.RejectLinks(directory); if(Directory.Exists(directory))
            try { Directory.Delete(directory,false); } catch(IOException) { } }
        // If unlisted content remains, the store is renamed to a Retained sibling rather than
        // deleted, keeping that content.
        if(Directory.Exists(Store)) try { Directory.Delete(Store,false); }
        catch(IOException)
        {
            var retained=Path.GetFullPath(Store+"-Retained-"+Guid.NewGuid().ToString("N"));
            if(Path.GetDirectoryName(retained)!=Common || Path.GetDirectoryName(Store)!=Common)
                throw new InvalidDataException("Exact retained sibling required.");
            ReleaseSecurity.RejectLinks(Store); ReleaseSecurity.RejectLinks(retained);
            Directory.Move(Store,retained);
        }
        // Removed only after the store is gone or renamed.
        if(File.Exists(Journal)) File.Delete(Journal);
    }

    /// <summary>
    /// Adds each listed file and its .download companion, so partial downloads named that way are
    /// removed too.
    /// </summary>
    private static void Collect(string root,Manifest manifest,
        HashSet<string> paths)
    { foreach(var file in manifest.Files)
        { paths.Add(ReleaseSecurity.Resolve(root,file.Path)); paths.Add(ReleaseSecurity.Resolve(root,file.Path+".download")); } }
}
