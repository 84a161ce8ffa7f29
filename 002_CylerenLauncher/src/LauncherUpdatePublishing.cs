/*
 * Builds, uploads and server-checks a launcher release. Create hashes an allowed folder into a
 * sorted manifest, signs it and checks the result with the signer's public key. Upload reverifies
 * that envelope and folder, then sends each file to a link from the service; Validate polls the
 * service until it reports completion. Every service call goes through Admin.
 */
using System.IO; using System.Net; using System.Net.Http; using System.Security.Cryptography; using System.Text; using System.Text.Json;
namespace Cyleren.Launcher;
public static class LauncherUpdatePublishing {
    /// <summary>
    /// These path segments are refused anywhere in a published path, compared ignoring case.
    /// </summary>
    private static readonly string[] PrivateParts={"Data","Logs","Backups","Development",".git","session.json","public-settings.json","launcher.settings.json"};
    private static readonly string[] PrivateExtensions={".dpapi",".pk8",".key",".pem",".pfx",".pdb"};
    public static async Task<SignedManifest> Create(string folder,string audience,long sequence,long minimum,string version,RSA signer,string keyId,CancellationToken ct=default){
        RequestProof.ValidateAudience(audience); folder=Path.GetFullPath(folder); ReleaseSecurity.RejectLinks(folder); var files=new List<ReleaseFile>();
        // Files whose name starts with the exempt prefix skip every privacy check; the rest fail
        // on a segment starting with .env, a listed segment or a listed extension. Each file is
        // capped at 256 MiB and recorded with its forward-slash path, size and lowercase SHA-256
        // hex.
        foreach(var file in ReleaseSecurity.Walk(folder).Where(File.Exists)){ var relative=Path.GetRelativePath(folder,file).Replace('\\','/'); if(!Path.GetFileName(file).StartsWith("ElviFen.Administration",StringComparison.OrdinalIgnoreCase) && (relative.Split('/').Any(p=>p.StartsWith(".env",StringComparison.OrdinalIgnoreCase)||PrivateParts.Contains(p,StringComparer.OrdinalIgnoreCase))||PrivateExtensions.Contains(Path.GetExtension(file),StringComparer.OrdinalIgnoreCase))) throw new InvalidDataException("Private/debug publisher file refused."); await using var stream=File.OpenRead(file); if(stream.Length>268435456) throw new InvalidDataException("Launcher object is too large."); files.Add(new ReleaseFile(relative,stream.Length,Convert.ToHexString(await SHA256.HashDataAsync(stream,ct)).ToLowerInvariant()));}
        // Caps the release at 2000 files and 2 GiB in total.
        if(files.Count>2000||files.Sum(f=>f.Size)>2147483648) throw new InvalidDataException("Launcher inventory is too large.");
        // Ordinal sorting makes the manifest independent of walk order.
        var manifest=new Manifest(1,"launcher",version,"ElviFen.Launcher.exe",files.OrderBy(f=>f.Path,StringComparer.Ordinal).ToArray(),null,"standard");
        // The UTF-8 JSON payload is signed with RSA-PSS over SHA-256; verifying the finished
        // envelope at once makes a wrong key or audience fail here.
        var release=new LauncherUpdateRelease(1,audience,sequence,minimum,manifest); var payload=JsonSerializer.SerializeToUtf8Bytes(release); var envelope=new SignedManifest(keyId,Convert.ToBase64String(payload),Convert.ToBase64String(signer.SignData(payload,HashAlgorithmName.SHA256,RSASignaturePadding.Pss))); LauncherUpdateStore.VerifyEnvelope(envelope,audience,new Dictionary<string,string>{[keyId]=signer.ExportSubjectPublicKeyInfoPem()}); return envelope;
    }
    public static async Task Upload(HostedClient service, SignedManifest signed, string folder, string id, string audience, IReadOnlyDictionary<string,string> keys, CancellationToken ct=default, IProgress<string>? progress=null) {
        var release=LauncherUpdateStore.VerifyEnvelope(signed,audience,keys); await ReleaseSecurity.VerifyFolder(folder,release.Manifest,ct);
        var response=await Admin(service,"upload",new{release_id=id,manifest=signed}); using var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}) { Timeout=TimeSpan.FromMinutes(10)};
        // Each returned path must be in the manifest, and each link must use https on the default
        // port with no user info and the expected storage host suffix. If-None-Match: * lets the
        // PUT succeed only where no object exists yet.
        foreach(var element in response.GetProperty("files").EnumerateArray()){ string path=element.GetProperty("path").GetString()!; if(release.Manifest.Files.All(f=>f.Path!=path)) throw new InvalidDataException("Unexpected upload path."); var destination=new Uri(element.GetProperty("url").GetString()!); if(destination.Scheme!="https"||!destination.IsDefaultPort||destination.UserInfo.Length!=0||!destination.Host.EndsWith(".r2.cloudflarestorage.com",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid upload origin."); progress?.Report("Uploading "+path); await using var input=File.OpenRead(ReleaseSecurity.Resolve(folder,path)); using var request=new HttpRequestMessage(HttpMethod.Put,destination){Content=new StreamContent(input)}; request.Headers.TryAddWithoutValidation("If-None-Match","*"); using var result=await http.SendAsync(request,ct); if(!result.IsSuccessStatusCode) throw new ServiceException("Launcher upload did not complete. Retry the immutable staged release.");}
    }
    /// <summary>
    /// Polls at most 2000 times, 2.5 seconds apart (about 83 minutes), returning as soon as the
    /// service reports completion.
    /// </summary>
    public static async Task<JsonElement> Validate(HostedClient service,SignedManifest signed,string id,CancellationToken ct=default,IProgress<string>? progress=null){for(int step=0;step<2000;step++){var value=await Admin(service,"validate",new{release_id=id,manifest=signed});progress?.Report($"Verified {value.GetProperty("verified_objects").GetInt32()}/{value.GetProperty("total_objects").GetInt32()} stored objects."); if(value.GetProperty("complete").GetBoolean()) return value;await Task.Delay(TimeSpan.FromSeconds(2.5),ct);} throw new ServiceException("Launcher validation is incomplete. Retry to resume the saved checks.");}
    public static Task<JsonElement> Admin(HostedClient service,string action,object parameters)=>service.Api("admin",new{action="launcher_update_"+action,parameters});
}
