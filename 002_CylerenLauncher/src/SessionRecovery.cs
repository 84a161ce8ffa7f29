/*
 * Keeps one recovery secret per backend authority, verified account and product in a local file,
 * and uses it to ask the backend for session recovery and then a new launch. Prepare confirms the
 * signed-in account, names the file by a SHA-256 of authority, account and product, reads and
 * checks an existing record or creates one, and then calls session_recovery. Grant returns that
 * status unchanged when it is not Allowed, and otherwise launches with the secret, the returned
 * request id and a fresh launch nonce.
 */
namespace Cyleren.Launcher;

/// <summary>
/// Account-bound local persistence for the session recovery secret. The
/// server-provided request id binds a later launch to its recovery proof.
/// </summary>
public static class SessionRecovery
{
    /// <summary>
    /// ToString is overridden so that a logged record does not print the secret.
    /// </summary>
    private sealed record Credential(string Authority, string Account, string Product, string Secret)
    {
        public override string ToString() => "Session recovery credential [redacted]";
    }

    /// <summary>
    /// Carries the secret, the request id from an Allowed recovery status (null otherwise) and the
    /// raw status.
    /// </summary>
    internal sealed record Prepared(string Secret, string? ExpectedRequest,
        System.Text.Json.JsonElement Status)
    {
        public override string ToString() => "Prepared recovery scope [redacted]";
    }

    internal static async Task<Prepared> Prepare(HostedClient service, string product,
        string device, string root)
    {
        // The account id comes from the backend's user endpoint and must parse as a GUID before it
        // is used in a file name.
        var auth = await service.Send("auth/v1/user", new { }, true, HttpMethod.Get);
        var identity = auth.GetProperty("id").GetString();
        if (!Guid.TryParse(identity, out _))
            throw new InvalidDataException("Verified account identity required.");
        // Because the file name is a hash of authority, account and product, a different product
        // or account maps to a different file.
        var scope = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"{service.Authority}/{identity}/{product}"))).ToLowerInvariant();
        var path = ReleaseSecurity.Resolve(root, $"launch-recovery-{scope}.dpapi");
        Credential key;
        if (File.Exists(path))
        {
            // Files over 16384 bytes are rejected before any read.
            if (new FileInfo(path).Length > 16_384)
                throw new InvalidDataException("Invalid local recovery record.");
            // The bytes returned by WindowsSecurity.Protect with the flag set to true are zeroed
            // after deserialisation, whether it succeeds or fails.
            var protectedData = WindowsSecurity.Protect(
                await File.ReadAllBytesAsync(path), true);
            try
            {
                key = System.Text.Json.JsonSerializer.Deserialize<Credential>(
                    protectedData) ?? throw new InvalidDataException("Invalid local recovery record.");
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(protectedData); }
            // A record whose stored authority, account or product differs stops the flow and
            // leaves the file as it is.
            if (key.Authority != service.Authority || key.Account != identity ||
                key.Product != product)
            {
                // A local record from another identity must not create a
                // distinct entitlement channel.
                throw new ServiceException("This local recovery record belongs to a different account or service. Contact the owner; existing records were preserved.", false);
            }
        }
        else
        {
            key = new(service.Authority, identity!, product, ScopedRuntimeSession.RandomHex());
            byte[] plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(key);
            try
            {
                byte[] protectedData = WindowsSecurity.Protect(plain, false);
                // The record is written to a uniquely named temporary file and then moved without
                // overwrite, so a file that already exists at the path is kept and the move
                // throws. The finally block removes the temporary file in either case.
                string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    await File.WriteAllBytesAsync(temporary, protectedData);
                    File.Move(temporary, path, overwrite: false);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
        }
        // Applies to both read and new records: the secret must be exactly 64 hex digits.
        if (key.Secret.Length != 64 || !key.Secret.All(Uri.IsHexDigit))
            throw new InvalidDataException("Invalid local recovery record.");
        var status = await service.Api("session_recovery", new
        {
            product,
            device,
            session_secret = key.Secret
        });
        var decision = status.GetProperty("decision").GetString();
        // A non-Allowed status returns without a request id, and an Allowed status without a
        // string request_id also yields null.
        if (decision != "Allowed") return new(key.Secret, null, status);
        var request = status.TryGetProperty("request_id", out var value) &&
            value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString()
            : null;
        return new(key.Secret, request, status);
    }

    public static async Task<System.Text.Json.JsonElement> Grant(HostedClient service,
        string product, string device, string releaseId, string root)
    {
        var prepared = await Prepare(service, product, device, root).ConfigureAwait(false);
        // A non-Allowed recovery status goes back to the caller without any launch request.
        return prepared.Status.GetProperty("decision").GetString() != "Allowed"
            ? prepared.Status
            : await service.Api("launch", new
            {
                product,
                device,
                release_id = releaseId,
                session_secret = prepared.Secret,
                recovery_request_id = prepared.ExpectedRequest,
                // A recovery attempt is a new launch, so it gets a fresh nonce.
                launch_nonce = Guid.NewGuid().ToString()
            });
    }
}
