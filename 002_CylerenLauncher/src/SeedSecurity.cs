/*
 * Vets a product's starter data before install. Each relative path must avoid executable or key
 * file types and credential-like names, and must sit on a per-product allowlist. Inventory walks a
 * folder, scans text files for credential fields and hashes each file into a sorted list.
 * ValidateFiles checks that list for count, sizes, hash format, duplicates and file/directory
 * clashes. VerifyFolder checks an expected list, re-inventories the folder and rehashes each
 * expected file.
 */
namespace Cyleren.Launcher;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

public static class SeedSecurity
{
 /// <summary>
 /// Extensions compare case-insensitively, so .EXE is refused too; certificate and key files are
 /// excluded alongside programs and scripts.
 /// </summary>
 static readonly HashSet<string> Executable=new(StringComparer.OrdinalIgnoreCase){".exe",".dll",".sys",".com",".bat",".cmd",".ps1",".vbs",".js",".msi",".lnk",".url",".pem",".pfx",".key"};

 public static void ValidatePath(string product,string path)
 {
  ReleaseSecurity.Resolve(Path.GetTempPath(),path);
  if(Executable.Contains(Path.GetExtension(path)))throw new InvalidDataException("Executable/private seed type rejected.");
  // Only the file name is scanned, and only the exact root key path is exempt, so Maps/token.png
  // is rejected.
  if(path!="dogtagdb_api_key.txt"&&Regex.IsMatch(Path.GetFileName(path),@"(?i)api[_-]?key|credential|secret|password|token"))throw new InvalidDataException("Unapproved credential-like seed filename.");
  // Prefixes compare ordinally and case-sensitively, so maps/x.png fails for eft. Fish allows only
  // the default profile and .json files under MinimapPresets/.
  var allowed=product=="eft"&&(new[]{"Maps/","Assets/","GameData/","Visibility/"}.Any(p=>path.StartsWith(p,StringComparison.Ordinal))||path=="dogtagdb_api_key.txt"||path=="Configs/Main.json"||path=="Configs/lastSelectedConfig.json")||product=="fish"&&(path=="Profiles/Default.json"||path.StartsWith("MinimapPresets/",StringComparison.Ordinal)&&path.EndsWith(".json",StringComparison.Ordinal));
  if(!allowed)throw new InvalidDataException("Seed path is not on the reviewed product allowlist.");
 }
 public static void ValidateFiles(string product,ReleaseFile[] files)
 {
  if(files.Length<1||files.Length>20000)throw new InvalidDataException("Invalid seed inventory.");
  // Duplicates are found case-insensitively, so Assets/a.png and Assets/A.png collide.
  var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(var f in files)
  {
   ValidatePath(product,f.Path);
   if(f.Path=="dogtagdb_api_key.txt"&&f.Size is<1 or>4096)throw new InvalidDataException("Approved key seed size invalid.");
   if(f.Path.StartsWith("Configs/",StringComparison.Ordinal)&&f.Size>8*1024*1024)throw new InvalidDataException("Profile seed too large.");
   if(!seen.Add(f.Path)||f.Size<0||f.Size>512L*1024*1024||f.Sha256.Length!=64||!f.Sha256.All(Uri.IsHexDigit))throw new InvalidDataException("Invalid seed entry.");
  }
  foreach(var p in seen)
  {
   // Every ancestor of each path is looked up, so MinimapPresets/a.json alongside
   // MinimapPresets/a.json/b.json is rejected.
   var parent=p;
   while(true){var slash=parent.LastIndexOf('/');if(slash<0)break;parent=parent[..slash];if(seen.Contains(parent))throw new InvalidDataException("Seed file/directory collision.");}
  }
  if(seen.Contains("Configs/lastSelectedConfig.json")&&!seen.Contains("Configs/Main.json"))throw new InvalidDataException("Starter selector requires its starter profile.");
 }
 public static async Task<ReleaseFile[]> Inventory(string product,string folder,CancellationToken ct=default)
 {
  ReleaseSecurity.RejectLinks(folder);
  var files=new List<ReleaseFile>();
  foreach(var path in ReleaseSecurity.Walk(folder))
  {
   ReleaseSecurity.RejectLinks(path);
   if(Directory.Exists(path))continue;
   var rel=Path.GetRelativePath(folder,path).Replace('\\','/');ValidatePath(product,rel);
   var fi=new FileInfo(path);if(fi.Length>512L*1024*1024)throw new InvalidDataException("Seed too large.");
   if(rel=="dogtagdb_api_key.txt")
   {
    if(fi.Length is<1 or>4096)throw new InvalidDataException("Invalid approved key seed.");
    // The key must decode as strict UTF-8 to non-blank text with no zero byte. The buffer is
    // zeroed whether or not the check passes.
    var keyBytes=await File.ReadAllBytesAsync(path,ct);
    try{if(string.IsNullOrWhiteSpace(new UTF8Encoding(false,true).GetString(keyBytes))||keyBytes.Contains((byte)0))throw new InvalidDataException("Invalid approved key seed.");}
    finally{CryptographicOperations.ZeroMemory(keyBytes);}
   }
   // The exception above releases the seed key without forming a persistent
   // string; ordinary non-key text remains subject to the credential scan.
   else if(new[]{".json",".txt",".ini",".config",".xml",".yaml"}.Contains(Path.GetExtension(rel).ToLowerInvariant()))
   {
    if(fi.Length>8*1024*1024)throw new InvalidDataException("Text seed too large to review safely.");
    var text=await File.ReadAllTextAsync(path,ct);
    // A credential-like name followed by an optional quote and then : or = trips the scan, for
    // example "password": or api_key=.
    if(Regex.IsMatch(text,@"(?i)(service_role|secret_access_key|api[_-]?key|password|refresh_token|access_token|webhook)\s*[""']?\s*[:=]"))throw new InvalidDataException("Unapproved credential field in starter seed.");
    if(rel.EndsWith(".json",StringComparison.OrdinalIgnoreCase))
    {
     using var doc=JsonDocument.Parse(text);
     // ValidateFiles separately requires Configs/Main.json whenever this selector is present.
     if(rel=="Configs/lastSelectedConfig.json"&&(doc.RootElement.ValueKind!=JsonValueKind.Object||!doc.RootElement.TryGetProperty("ConfigFilename",out var cf)||cf.GetString()!="Main.json"))throw new InvalidDataException("Starter selector must select Main.json.");
    }
   }
   await using var stream=File.OpenRead(path);files.Add(new(rel,stream.Length,Convert.ToHexString(await SHA256.HashDataAsync(stream,ct)).ToLowerInvariant()));
  }
  // Sorting ordinally gives a stable order before the same checks used for supplied inventories
  // run.
  var result=files.OrderBy(f=>f.Path,StringComparer.Ordinal).ToArray();ValidateFiles(product,result);
  return result;
 }
 internal static async Task VerifyFile(string path,ReleaseFile f,CancellationToken ct)
 {
  await using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true);
  // The hex comparison ignores case, so recorded hashes in either case match.
  if(input.Length!=f.Size||!Convert.ToHexString(await SHA256.HashDataAsync(input,ct)).Equals(f.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Seed integrity verification failed.");
 }
 public static async Task VerifyFolder(string product,string folder,ReleaseFile[] files,CancellationToken ct=default)
 {
  ValidateFiles(product,files);
  var actual=await Inventory(product,folder,ct);
  if(actual.Length!=files.Length)throw new InvalidDataException("Seed inventory differs.");
  foreach(var f in files)await VerifyFile(ReleaseSecurity.Resolve(folder,f.Path),f,ct);
 }
}
