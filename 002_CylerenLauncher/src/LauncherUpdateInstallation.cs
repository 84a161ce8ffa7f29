/*
 * Sets up a first installation from a clean folder. After the envelope verifies and the folder
 * matches it, every signed file is copied into the new root's staging folder, and bootstrap files
 * are also copied into a separate bootstrap folder. LauncherBootstrap then installs the envelope,
 * and the helper is verified.
 */
using System.IO; using System.Text.Json;
namespace Cyleren.Launcher;
public static class LauncherUpdateInstallation {
    public static async Task Provision(string cleanFolder,SignedManifest signed,string root,string audience,IReadOnlyDictionary<string,string> keys,CancellationToken ct=default){
        root=Path.GetFullPath(root); cleanFolder=Path.GetFullPath(cleanFolder); foreach(var value in new[]{root,cleanFolder}) ReleaseSecurity.RejectLinks(value);
        // An existing root, even a partial one, is refused, so nothing is overwritten.
        if(Directory.Exists(root)) throw new IOException("An installation or partial setup already exists. It was not overwritten.");
        var release=LauncherUpdateStore.VerifyEnvelope(signed,audience,keys); await ReleaseSecurity.VerifyFolder(cleanFolder,release.Manifest,ct);
        if(release.Manifest.Files.All(f=>f.Path!="Bootstrap/ElviFen.Bootstrap.exe")) throw new InvalidDataException("Signed fixed bootstrap is missing.");
        Directory.CreateDirectory(root);
        // Substring(10) strips the "Bootstrap/" prefix; copies never overwrite.
        foreach(var file in release.Manifest.Files){ct.ThrowIfCancellationRequested(); var target=ReleaseSecurity.Resolve(root,"staging/"+file.Path); Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(ReleaseSecurity.Resolve(cleanFolder,file.Path),target,false); if(file.Path.StartsWith("Bootstrap/",StringComparison.Ordinal)){var durable=ReleaseSecurity.Resolve(root,"bootstrap/"+file.Path.Substring(10));Directory.CreateDirectory(Path.GetDirectoryName(durable)!);File.Copy(target,durable,false);}}
        await new LauncherBootstrap(root,audience,keys).Install(signed,ct); await LauncherUpdateApply.VerifyHelper(root,audience,keys,ct);
    }
}
