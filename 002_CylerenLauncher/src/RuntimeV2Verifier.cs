/*
 * Verifies a signed runtime permission and returns its claims only if every check passes, throwing
 * otherwise. Verify checks the envelope and picks a pinned public key by key id. It verifies an
 * ECDSA SHA-256 signature over the raw payload, then requires a JSON object with each name in
 * Fields exactly once. The claims must then equal the expected scope and fit the time windows.
 * Validation turns accepted claims into an allow decision.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text.Json;
namespace Cyleren.Launcher; public sealed record RuntimeV2Scope(string Audience,string Account,string Session,string Product,string Release,string ManifestDigest,string DeviceKey,string Nonce,long Epoch,long Generation);
public sealed record RuntimeV2Claims(int Schema,string Audience,string Account,string Session,string Product,string Release,string ManifestDigest,string DeviceKey,string Nonce,long Epoch,long Generation,long IssuedAt,long ValidUntil,long? EntitlementExpiry,long CapabilityExpiresAt,int CheckSeconds,int GraceSeconds,int WarningSeconds);
public static class RuntimeV2Verifier { static readonly HashSet<string> Fields=new(){"Schema","Audience","Account","Session","Product","Release","ManifestDigest","DeviceKey","Nonce","Epoch","Generation","IssuedAt","ValidUntil","EntitlementExpiry","CapabilityExpiresAt","CheckSeconds","GraceSeconds","WarningSeconds"};
 /// <summary>
 /// elapsed is the time since the permission was obtained and must be 0 to 30 seconds; 88 Base64
 /// characters decode to the 64-byte signature checked below.
 /// </summary>
 public static RuntimeV2Claims Verify(SignedRuntimePermission signed,IReadOnlyDictionary<string,string> pins,RuntimeV2Scope expected,TimeSpan elapsed){if(elapsed<TimeSpan.Zero||elapsed>TimeSpan.FromSeconds(30)||signed is null||signed.KeyId is null||signed.Payload is null||signed.Signature is null||signed.Payload.Length>8192||signed.Signature.Length!=88||!pins.TryGetValue(signed.KeyId,out var pin))throw new InvalidDataException("Runtime permission rejected.");
 // The signature is verified before the payload is parsed, so unsigned JSON never reaches the
 // parser.
 var pay=Convert.FromBase64String(signed.Payload);var sig=Convert.FromBase64String(signed.Signature);using var key=ECDsa.Create();key.ImportFromPem(pin.AsSpan());if(key.KeySize!=256||key.ExportParameters(false).Curve.Oid.Value!="1.2.840.10045.3.1.7"||sig.Length!=64||!key.VerifyData(pay,sig,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new CryptographicException("Runtime signature rejected.");
 using var doc=JsonDocument.Parse(pay);var seen=new HashSet<string>(System.StringComparer.Ordinal);if(doc.RootElement.ValueKind!=JsonValueKind.Object)throw new InvalidDataException("Invalid runtime claims.");
 // seen compares ordinally, so claim names must match case exactly.
 foreach(var j in doc.RootElement.EnumerateObject()){if(!Fields.Contains(j.Name)||!seen.Add(j.Name))throw new InvalidDataException("Duplicate or unknown runtime claim.");}
 // With the loop above, equal counts mean every field is present exactly once.
 if(seen.Count!=Fields.Count)throw new InvalidDataException("Incomplete runtime claims.");
 var c=JsonSerializer.Deserialize<RuntimeV2Claims>(doc.RootElement)??throw new InvalidDataException("Missing runtime claims.");
 RequestProof.ValidateAudience(c.Audience);
 // Example: IssuedAt 1000, ValidUntil 1120 and GraceSeconds 300 give a 120-second window, so
 // elapsed must be under 120 seconds.
 if(c.Schema!=2||!Uuid(c.Account)||!Uuid(c.Session)||!Uuid(c.Release)||!Hex(c.ManifestDigest)||!Hex(c.DeviceKey)||!Hex(c.Nonce)||c.Epoch is<0 or>9007199254740991||c.Generation is<0 or>9007199254740991||c.Product is not ("eft"or"fish")||c.Audience!=expected.Audience||c.Account!=expected.Account||c.Session!=expected.Session||c.Product!=expected.Product||c.Release!=expected.Release||c.ManifestDigest!=expected.ManifestDigest||c.DeviceKey!=expected.DeviceKey||c.Nonce!=expected.Nonce||c.Epoch!=expected.Epoch||c.Generation!=expected.Generation||c.CheckSeconds is<30 or>300||c.GraceSeconds is<1 or>900||c.CheckSeconds>c.GraceSeconds||c.WarningSeconds is<30 or>3600||c.IssuedAt is<0 or>253402299899||c.ValidUntil<=c.IssuedAt||c.ValidUntil-c.IssuedAt>c.GraceSeconds||c.CapabilityExpiresAt<=c.IssuedAt||c.CapabilityExpiresAt-c.IssuedAt>86400||c.CapabilityExpiresAt>253402300799||c.ValidUntil>c.CapabilityExpiresAt||c.EntitlementExpiry is{}ent&&(ent<c.ValidUntil||ent>253402300799)||elapsed>=TimeSpan.FromSeconds(c.ValidUntil-c.IssuedAt))throw new InvalidDataException("Runtime scope or validity rejected.");
 return c;
 }
 /// <summary>
 /// Uppercase hex fails.
 /// </summary>
 public static bool Hex(string? v)=>v is{Length:64}&&v.All(c=>c is>='0'and<='9'||c is>='a'and<='f');
 /// <summary>
 /// Only the lowercase hyphenated 36-character form passes.
 /// </summary>
 public static bool Uuid(string? v)=>v is not null&&System.Guid.TryParseExact(v,"D",out _)&&v==v.ToLowerInvariant();
 /// <summary>
 /// The current time is IssuedAt plus elapsed, not the local clock; a 120-second window with 25.4
 /// seconds elapsed leaves 94 seconds.
 /// </summary>
 public static Validation Validation(RuntimeV2Claims c,TimeSpan elapsed)=>new(AccessDecision.Allowed,System.DateTimeOffset.FromUnixTimeSeconds(c.IssuedAt)+elapsed,(c.EntitlementExpiry is{}e)?System.DateTimeOffset.FromUnixTimeSeconds(e):null,c.CheckSeconds,(int)System.Math.Floor(c.ValidUntil-c.IssuedAt-elapsed.TotalSeconds));
}
