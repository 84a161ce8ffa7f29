/*
 * Finds a published launcher update and stages it. StageUsing verifies the signed envelope, checks
 * the server's sequence numbers and download list against it, downloads every file into staging,
 * rechecks the folder, and only then writes the pending record; Stage supplies its own HTTP
 * client.
 */
using System.IO; using System.Net; using System.Net.Http; using System.Net.Http.Json; using System.Security.Cryptography; using System.Text.Json;
namespace Cyleren.Launcher;
public static class LauncherUpdateDelivery {
    public static Task<JsonElement> Discover(HostedClient service, string channel, long installed, bool download=false) => service.Api("launcher_update", new { channel, installed_sequence=installed, download });
    public static async Task Stage(JsonElement response, string root, string audience, IReadOnlyDictionary<string,string> keys, CancellationToken ct=default, IProgress<DeliveryProgress>? progress=null) {
        // Redirects are not followed, so downloads stay on the links that passed validation.
        using var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}) { Timeout=TimeSpan.FromMinutes(10)};
        await StageUsing(http,response,root,audience,keys,ct,progress);
    }
    internal static async Task StageUsing(HttpClient http, JsonElement response, string root, string audience, IReadOnlyDictionary<string,string> keys, CancellationToken ct=default, IProgress<DeliveryProgress>? progress=null) {
        var store=new LauncherUpdateStore(root,audience,keys); using var stageLock=LauncherBootstrap.StagingLock(root);
        if(!response.GetProperty("available").GetBoolean()) throw new ServiceException("No supported launcher update is currently published.");
        var signed=JsonSerializer.Deserialize<SignedManifest>(response.GetProperty("manifest")) ?? throw new InvalidDataException("Missing signed update."); var release=store.Verify(signed);
        // The response numbers must echo the signed ones: a signed sequence 12 with minimum 9
        // passes only with a response minimum of 9 and sequence of 12, and a minimum of 0 fails.
        var minimum=response.GetProperty("minimum_sequence").GetInt64(); if(minimum<1||minimum>release.Sequence||release.MinimumSequence!=minimum||response.GetProperty("sequence").GetInt64()!=release.Sequence) throw new InvalidDataException("Launcher server policy mismatch.");
        var links=response.GetProperty("files").EnumerateArray().ToDictionary(x=>x.GetProperty("path").GetString()!,x=>x.GetProperty("url").GetString()!,StringComparer.OrdinalIgnoreCase);
        // ToDictionary throws on paths repeated in any letter case; equal counts plus every signed
        // path being present means each signed file has a link and no extra links remain.
        if(links.Count!=release.Manifest.Files.Length||release.Manifest.Files.Any(f=>!links.ContainsKey(f.Path))) throw new InvalidDataException("Launcher download inventory mismatch.");
        foreach(var link in links.Values) Delivery.ValidateLink(new Uri(link));
        // The pending record is removed before staging changes and rewritten only after
        // verification, so an interrupted run leaves none.
        var pending=ReleaseSecurity.Resolve(root,"pending.json"); if(File.Exists(pending)) File.Delete(pending);
        var staging=ReleaseSecurity.Resolve(root,"staging"); Delivery.PrepareStaging(staging,release.Manifest.Files);
        // Progress adds the callback value to the sizes of finished files: with sizes 100 and 50,
        // a callback value of 20 during the second file reports 120 of 150.
        long completed=0,total=release.Manifest.Files.Sum(f=>f.Size); foreach(var file in release.Manifest.Files){ct.ThrowIfCancellationRequested(); await Delivery.Fetch(http,file,ReleaseSecurity.Resolve(staging,file.Path),links[file.Path],ct,b=>progress?.Report(new DeliveryProgress(DeliveryStage.Downloading,completed+b,total))); completed+=file.Size;}
        await ReleaseSecurity.VerifyFolder(staging,release.Manifest,ct); ct.ThrowIfCancellationRequested(); Installer.AtomicWrite(pending,JsonSerializer.Serialize(signed)); progress?.Report(new DeliveryProgress(DeliveryStage.Complete,total,total));
    }
}
