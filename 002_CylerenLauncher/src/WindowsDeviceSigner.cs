/*
 * Wraps a named per-user CNG P-256 key for request signing. The constructor opens the key or
 * creates it non-exportable and signing-only, then rejects keys with another algorithm, an export
 * policy or machine scope. PublicKey, KeyId and Sign all go through RequestProof with the same
 * signer.
 */
using System.Security.Cryptography;

namespace Cyleren.Launcher;

/// <summary>
/// Windows CNG device key. The private key never leaves the provider.
/// </summary>
public sealed class WindowsDeviceSigner : IDisposable {
    readonly ECDsaCng signer;
    /// <summary>
    /// Reads the non-exportable public key from the provider.
    /// </summary>
    public DevicePublicKey PublicKey => RequestProof.PublicKey(signer);
    /// <summary>
    /// Fingerprint of the non-exportable public key.
    /// </summary>
    public string KeyId => RequestProof.Fingerprint(PublicKey);
    /// <summary>
    /// Opens or creates the named non-exportable device key and validates its provider-identified user-owned context.
    /// </summary>
    public WindowsDeviceSigner(string name) {
        // Names need the fixed prefix, at most 120 characters, and only ASCII letters, digits, '-'
        // and '.'.
        if (!name.StartsWith("ElviFen.Proof.", StringComparison.Ordinal) || name.Length > 120 || name.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.')) throw new ArgumentException("Invalid device key name.", nameof(name));
        CngKey key;
        try { key = CngKey.Open(name, CngProvider.MicrosoftSoftwareKeyStorageProvider); }
        catch (CryptographicException ex) when (ex.HResult == unchecked((int)0x80090016)) {
            // Only an Open failure with this HResult leads to creation; if Create fails but the
            // key now exists, as when it appears between the two calls, it is reopened.
            try { key = CngKey.Create(CngAlgorithm.ECDsaP256, name, new() { Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider, ExportPolicy = CngExportPolicies.None, KeyUsage = CngKeyUsages.Signing }); }
            catch (CryptographicException) when (CngKey.Exists(name,CngProvider.MicrosoftSoftwareKeyStorageProvider)) { key = CngKey.Open(name, CngProvider.MicrosoftSoftwareKeyStorageProvider); }
        }
        // Keys opened rather than created face the same policy check.
        using (key) { if (key.Algorithm != CngAlgorithm.ECDsaP256 || key.ExportPolicy != CngExportPolicies.None || key.IsMachineKey) throw new CryptographicException("Device key policy rejected."); signer = new ECDsaCng(key); }
    }
    /// <summary>
    /// Signs the request transcript inside the OS key provider.
    /// </summary>
    public string Sign(ProofScope scope, ProofChallenge challenge, ReadOnlySpan<byte> body) { return RequestProof.Sign(signer, scope, challenge, body); }
    public void Dispose() { signer.Dispose(); }
}
