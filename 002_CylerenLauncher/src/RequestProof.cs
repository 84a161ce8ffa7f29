/*
 * Builds P-256 ECDSA request proofs from a key, scope, challenge and body. A key's public
 * coordinates become unpadded base64url, then a lowercase-hex SHA-256 fingerprint that Sign
 * compares with the scope's KeyId before signing. The transcript checks every field and joins them
 * with the body hash as newline-separated UTF-8. Nothing is stored between calls.
 */
namespace Cyleren.Launcher;
using System.Security.Cryptography;
using System.Text;
public sealed record ProofScope(string Audience, string Account, string Session, string KeyId, string Operation);
public sealed record ProofChallenge(string Id, string Nonce);
public sealed record DevicePublicKey(string kty, string crv, string x, string y);
/// <summary>
/// Scope-bound request proof. The private key never leaves its provider.
/// </summary>
public static class RequestProof {
    /// <remarks>
    /// Exports the P-256 public key coordinates as base64url.
    /// </remarks>
    public static DevicePublicKey PublicKey(ECDsa key) {
        ECParameters p = key.ExportParameters(false);
        // ExportParameters(false) reads only the public point, so non-exportable keys work;
        // 32-byte coordinates become the 43 characters ValidateKey demands.
        if (key.KeySize != 256 || p.Q.X?.Length != 32 || p.Q.Y?.Length != 32) throw new CryptographicException("P-256 device key required.");
        return new("EC", "P-256", B64(p.Q.X), B64(p.Q.Y));
    }
    /// <remarks>SHA-256 fingerprint of the canonical public key.</remarks>
    public static string Fingerprint(DevicePublicKey key) {
        ValidateKey(key);
        // Fixed member order without whitespace makes the bytes repeatable; the 64-hex-character
        // result matches the KeyId format Transcript requires.
        return Hash(Encoding.UTF8.GetBytes($"{{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"{key.x}\",\"y\":\"{key.y}\"}}"));
    }
    /// <remarks>
    /// Builds the newline-delimited proof transcript for a request body and one-time server challenge.
    /// </remarks>
    public static byte[] Transcript(ProofScope scope, ProofChallenge challenge, ReadOnlySpan<byte> body) {
        ValidateAudience(scope.Audience);
        // An uppercase GUID is rejected, not normalized.
        if (!Guid.TryParseExact(scope.Account, "D", out _) || scope.Account != scope.Account.ToLowerInvariant()) throw new InvalidDataException("Invalid proof account.");
        Hex(scope.Session, 64); Hex(scope.KeyId, 64); Hex(challenge.Id, 64); Hex(challenge.Nonce, 64);
        if (scope.Operation.Length is < 1 or > 48 || scope.Operation.Any(c => !char.IsAsciiLetterLower(c) && c != '_')) throw new InvalidDataException("Invalid proof operation.");
        if (body.Length > 12582912) throw new InvalidDataException("Proof body too large.");
        // Eleven lines result, from the version tag to the body's hex SHA-256; an empty body still
        // adds the hash of zero bytes.
        return Encoding.UTF8.GetBytes(string.Join('\n', "RR-PROOF-1", scope.Audience, "POST", "/functions/v1/launcher", scope.Account, scope.Session, scope.KeyId, scope.Operation, challenge.Id, challenge.Nonce, Hash(body)));
    }
    /// <remarks>
    /// Signs the transcript after checking that the key matches the scope's key id.
    /// </remarks>
    public static string Sign(ECDsa key, ProofScope scope, ProofChallenge challenge, ReadOnlySpan<byte> body) {
        // The key mismatch is checked before Transcript validates the fields.
        if (Fingerprint(PublicKey(key)) != scope.KeyId) throw new CryptographicException("Proof key mismatch.");
        // P1363 concatenates the 32-byte r and s, giving 128 lowercase hex characters.
        return Convert.ToHexString(key.SignData(Transcript(scope, challenge, body), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)).ToLowerInvariant();
    }
    /// <remarks>
    /// Requires a canonical HTTPS origin on the default port.
    /// </remarks>
    public static void ValidateAudience(string audience) {
        if (!Uri.TryCreate(audience, UriKind.Absolute, out Uri? uri) || uri.Scheme != "https" || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || !uri.IsDefaultPort || uri.AbsolutePath != "/" || audience != uri.GetLeftPart(UriPartial.Authority))
            throw new InvalidDataException("Canonical HTTPS proof audience required.");
    }
    static void ValidateKey(DevicePublicKey key) {
        if (key.kty != "EC" || key.crv != "P-256") throw new InvalidDataException("Invalid device key.");
        foreach (string v in new[] { key.x, key.y })
            if (v.Length != 43 || v.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_') || B64(Convert.FromBase64String(v.Replace('-', '+').Replace('_', '/') + "=")) != v)
                throw new InvalidDataException("Invalid device key coordinate.");
        using ECDsa e = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new() { X = Convert.FromBase64String(key.x.Replace('-', '+').Replace('_', '/') + "="), Y = Convert.FromBase64String(key.y.Replace('-', '+').Replace('_', '/') + "=") } });
    }
    /// <summary>
    /// Only lowercase hex of exactly size characters passes.
    /// </summary>
    static void Hex(string value, int size) { if (value.Length != size || value.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))) throw new InvalidDataException("Invalid proof field."); }
    /// <remarks>
    /// Lowercase hex SHA-256 digest of the body.
    /// </remarks>
    public static string Hash(ReadOnlySpan<byte> body) { return Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant(); }
    static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
