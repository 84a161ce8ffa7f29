/*
 * Starts one installed application. It re-authenticates the install receipt's signed manifest,
 * holds every signed file open through ManagedImageGuard, asks the service for a launch (through
 * SessionRecovery) and refuses unless the answer is Allowed. It then starts the entry point on a
 * private pipe route, waits for the child to connect and writes the AppHandoff to it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace Cyleren.Launcher;

/// <summary>
/// Reads installed.json, re-verifies the signed manifest stored inside it against the given keys
/// and checks that it names the requested product before any service call is made. The guard taken
/// before the service is asked stays in scope until Start returns, so the signed files stay held
/// through the grant, the child's start and the handoff. The grant's fields and the device id feed
/// the handoff. The handoff is written only after the child connects to the randomly named pipe. On
/// return, child, pipe and guard are disposed in that order.
/// </summary>
public static class LaunchCoordinator
{
    public static async Task Start(HostedClient service, string product, string appRoot,
        IReadOnlyDictionary<string, string> keys, CancellationToken ct = default)
    {
        // Constructing an Installer creates appRoot if it is missing. A missing receipt becomes
        // the ServiceException below, and a receipt over 12 MiB throws InvalidDataException from
        // ReadReceipt.
        var receipt = JsonSerializer.Deserialize<JsonElement>(new Installer(appRoot).ReadReceipt("installed.json")
            ?? throw new ServiceException("This application is not installed. Choose Download first."));
        var signed = receipt.GetProperty("manifest").Deserialize<SignedManifest>()!;
        // Verify throws on an unknown key or a bad signature, so an edited receipt cannot change
        // the manifest used for the guard and the start below.
        var manifest = ReleaseSecurity.Verify(signed, keys);
        if (manifest.Product != product)
            throw new ServiceException("Installed release belongs to a different application. Contact the owner before repairing.");
        var release = receipt.GetProperty("release_id").GetString()!;
        using var guard = await ManagedImageGuard.Acquire(appRoot, manifest, ct);
        var device = WindowsSecurity.DeviceId();
        var grant = await SessionRecovery.Grant(service, product, device, release, appRoot);
        var decision = grant.GetProperty("decision").GetString();
        // The service's message is shown only when it is a JSON string; otherwise the refusal
        // names the decision, which may be null when the field is JSON null.
        if (decision != "Allowed")
            throw new ServiceException(grant.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String
                ? message.GetString()! : $"The service did not allow this launch ({decision}). Contact the owner with this status.");
        // The handoff carries a hash of the exact decoded payload bytes, tying it to the manifest
        // that was verified above.
        var handoff = new AppHandoff(2, product, RequestProof.Hash(Convert.FromBase64String(signed.Payload)),
            grant.GetProperty("secret").GetString()!, device, grant.GetProperty("account_id").GetString()!,
            grant.GetProperty("session_id").GetString()!, release, grant.GetProperty("launch_epoch").GetInt64(),
            grant.GetProperty("generation").GetInt64());
        // 24 random bytes give 48 lowercase hex digits after the prefix.
        var route = "ElviFen-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        using var pipe = LaunchProcess.CreatePipe(route, manifest.LaunchMode == "windows-admin");
        var start = LaunchProcess.Build(manifest, appRoot, route, Environment.ProcessId);
        Process child;
        // A null result from Process.Start is reported with code 0, and a Win32Exception with its
        // native code. Both surface as ServiceException.
        try { child = Process.Start(start) ?? throw new ServiceException(LaunchProcess.WindowsError(0)); }
        catch (Win32Exception error) { throw new ServiceException(LaunchProcess.WindowsError(error.NativeErrorCode)); }
        using (child)
        {
            // The two-minute limit applies only to waiting for the child to connect. The write and
            // flush below use the caller's token alone.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            await LaunchStartup.WaitForClient(pipe, child, timeout.Token);
            await JsonSerializer.SerializeAsync(pipe, handoff, cancellationToken: ct);
            await pipe.FlushAsync(ct);
        }
    }
}
