/*
 * Accepts a server-signed usage permission only when its 256-bit ECDSA signature verifies under
 * the key named by KeyId and every decoded claim matches the expected scope. Verify decodes the
 * payload, checks the signature, parses the claims and enforces formats, bounds and the validity
 * window. ToValidation turns accepted claims into an allowed result using the same request elapsed
 * time.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace Cyleren.Launcher;
public sealed record SignedRuntimePermission(string KeyId,string Payload,string Signature);
public sealed record RuntimePermissionClaims(int Schema,string Audience,string Account,string Session,string Product,string Release,string DeviceKey,string Nonce,long Epoch,long IssuedAt,long ValidUntil,long? EntitlementExpiry,int CheckSeconds,int GraceSeconds);
public static class RuntimePermissionVerifier
{
 public static RuntimePermissionClaims Verify(SignedRuntimePermission signed,IReadOnlyDictionary<string,string> publicKeys,RuntimePermissionScope expected,TimeSpan requestElapsed)
 {
  // Size caps apply before any Base64 decoding or key import, so oversized input fails early. The
  // request's elapsed time must lie between zero and 30 seconds.
  if(requestElapsed<TimeSpan.Zero||requestElapsed>TimeSpan.FromSeconds(30)||signed.Payload.Length>8192||signed.Signature.Length>128)throw new InvalidDataException("Runtime permission rejected.");
  if(!publicKeys.TryGetValue(signed.KeyId,out var pem))throw new InvalidDataException("Runtime permission rejected.");
  var body=Convert.FromBase64String(signed.Payload);var sig=Convert.FromBase64String(signed.Signature);
  using var ecdsa=ECDsa.Create();ecdsa.ImportFromPem(pem);
  // A 256-bit key gives 32-byte r and s values, so the fixed-field signature must be exactly 64
  // bytes. Claims are parsed only after the signature over the raw payload bytes verifies.
  if(ecdsa.KeySize!=256||sig.Length!=64||!ecdsa.VerifyData(body,sig,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new CryptographicException("Runtime permission signature rejected.");
  var c=JsonSerializer.Deserialize<RuntimePermissionClaims>(body)??throw new InvalidDataException("Missing permission.");
  RequestProof.ValidateAudience(c.Audience);
  foreach(var id in new[]{c.Account,c.Session,c.Release})if(!Guid.TryParseExact(id,"D",out _)||id!=id.ToLowerInvariant())throw new InvalidDataException("Invalid permission identifier.");
  foreach(var h in new[]{c.DeviceKey,c.Nonce})if(h is null||h.Length!=64||!h.All(x=>x is>='0' and<='9' or>='a' and<='f'))throw new InvalidDataException("Invalid permission binding.");
  // Example: IssuedAt 1000, ValidUntil 1120 and GraceSeconds 300 give a 120-second window, which
  // passes. A request that took 5 seconds is then accepted, and one of 120 seconds or more is
  // rejected.
  if(c.Schema!=1||c.Audience!=expected.Audience||c.Account!=expected.Account||c.Session!=expected.Session||c.Product!=expected.Product||c.Release!=expected.Release||c.DeviceKey!=expected.DeviceKey||c.Nonce!=expected.Nonce||c.Epoch!=expected.Epoch||c.Epoch<0||c.Epoch>9007199254740991L||c.Product is not ("eft" or "fish")||c.CheckSeconds is<30 or>300||c.GraceSeconds is<1 or>900||c.CheckSeconds>c.GraceSeconds||c.IssuedAt<0||c.IssuedAt>253402299899L||c.ValidUntil<=c.IssuedAt||c.ValidUntil-c.IssuedAt>c.GraceSeconds||c.EntitlementExpiry.HasValue&&(c.EntitlementExpiry.Value<c.ValidUntil||c.EntitlementExpiry.Value>253402300799L)||requestElapsed>=TimeSpan.FromSeconds(c.ValidUntil-c.IssuedAt))throw new InvalidDataException("Runtime permission scope or validity rejected.");
  return c;
 }
 /// <summary>
 /// The remaining seconds are floored, so a 120-second window with 2.5 seconds elapsed reports 117.
 /// </summary>
 public static Validation ToValidation(RuntimePermissionClaims c,TimeSpan requestElapsed)=>new(AccessDecision.Allowed,DateTimeOffset.FromUnixTimeSeconds(c.IssuedAt)+requestElapsed,c.EntitlementExpiry is long x?DateTimeOffset.FromUnixTimeSeconds(x):null,c.CheckSeconds,(int)Math.Floor(c.ValidUntil-c.IssuedAt-requestElapsed.TotalSeconds));
}
