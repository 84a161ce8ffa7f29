/*
 * Downloads a signed release into staging folders, checks every file against the verified
 * manifest, installs it under the maintenance lock and writes a receipt, and sends signed service
 * calls. DownloadAuthorised takes the lock and runs recovery before it asks for a release.
 * DownloadUsing then checks the manifest, clears unlisted staged files and fetches each file
 * through Fetch, which reuses any staged file that still verifies. It commits through the
 * installer last. Progress for each file goes through a local throttled callback that adds the
 * bytes of files already finished.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace Cyleren.Launcher;

public static class Delivery {
  /// <summary>
  /// Accepts only an https link on the default port with no user info or fragment, one of two fixed
  /// hosts, the path /download and a query made of exactly one grant parameter of 1 to 4096
  /// URL-safe characters. Anything else throws InvalidDataException.
  /// </summary>
  public static void ValidateLink(Uri link) {
    if (link.Scheme != "https" || !link.IsDefaultPort ||
        link.UserInfo.Length > 0 || link.Fragment.Length > 0 ||
        !(link.Host is "downloads.cylerenrendering.example" or "downloads-staging.cylerenrendering.example") ||
        link.AbsolutePath != "/download" ||
        !Regex.IsMatch(link.Query, "^\\?grant=[A-Za-z0-9_.-]{1,4096}$"))
      throw new InvalidDataException("Untrusted download endpoint.");
  }
  /// <summary>
  /// integrated is false when the property is absent, but a present value that is not a boolean
  /// makes GetBoolean throw.
  /// </summary>
  public static string Receipt(JsonElement release) => JsonSerializer.Serialize(new {
    release_id = release.GetProperty("release_id").GetString(),
    version = release.GetProperty("version").GetString(),
    manifest = release.GetProperty("manifest"),
    integrated = release.TryGetProperty("integrated", out var integrated) && integrated.GetBoolean()
  });
  /// <summary>
  /// Deletes each staged file whose path, taken relative to root with slashes normalised and
  /// compared case-insensitively, is not in the signed list. Listed files stay so that Fetch can
  /// reuse them after checking them.
  /// </summary>
  internal static void PrepareStaging(string root, ReleaseFile[] files) {
    Directory.CreateDirectory(root);
    ReleaseSecurity.RejectLinks(root);
    var expected = files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
    foreach (var path in ReleaseSecurity.Walk(root))
      if (File.Exists(path) && !expected.Contains(Path.GetRelativePath(root, path).Replace('\\', '/')))
        File.Delete(path);
  }
  internal static async Task Fetch(HttpClient http, ReleaseFile file, string target, string url,
                                   CancellationToken ct, Action<long>? bytes = null, TimeSpan? idleTimeout = null) {
    // A target that already verifies is reused without a request, and progress jumps to its full
    // signed size. If the check fails, a fresh download follows and replaces it.
    if (File.Exists(target)) {
      try {
        await SeedSecurity.VerifyFile(target, file, ct);
        bytes?.Invoke(file.Size);
        return;
      } catch (InvalidDataException) {
      }
    }
    var uri = new Uri(url);
    ValidateLink(uri);
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    // Bytes go to a sibling .download file and move to the target name only after they verify, so
    // an interrupted transfer leaves nothing at the target path.
    var part = target + ".download";
    ReleaseSecurity.RejectLinks(part);
    using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
    // 429, 403 and 503 each get their own message, and any other non-success status gets a generic
    // one. Staged files stay on disk so that a retry can resume.
    if (response.StatusCode == HttpStatusCode.TooManyRequests)
      throw new ServiceException("Download limit reached. Wait before retrying or contact the owner. Your staged files are preserved.");
    if (response.StatusCode == HttpStatusCode.Forbidden)
      throw new ServiceException("Download authorisation expired or was rejected. Choose Download or Repair again to renew it.");
    if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
      throw new ServiceException("Downloads are temporarily unavailable or paused by the owner. Your staged files are preserved.");
    if (!response.IsSuccessStatusCode)
      throw new ServiceException("Download failed. Retry Download or Repair to resume verified files.");
    await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true)) {
      await using var input = await response.Content.ReadAsStreamAsync(ct);
      var buffer = new byte[64 * 1024];
      long size = 0;
      using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
      for (;;) {
          // The idle deadline is set again before each read and cleared in finally. Only a single
          // read that stalls longer than the idle timeout (60 seconds by default) cancels, so a
          // slow but steady transfer keeps going.
          idle.CancelAfter(idleTimeout ?? TimeSpan.FromSeconds(60));
          int n;
          try { n = await input.ReadAsync(buffer, idle.Token); }
          catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
              throw new ServiceException("The download stopped responding. Retry to continue using verified files.");
          } finally { idle.CancelAfter(Timeout.InfiniteTimeSpan); }
        if (n == 0) break;
        size += n;
        // Stops on the read that takes the total past the signed size, before those bytes are
        // written. For example, a 1000-byte file aborts when the total reaches 1024.
        if (size > file.Size) throw new InvalidDataException("Download exceeds signed size.");
        await output.WriteAsync(buffer.AsMemory(0, n), ct);
        bytes?.Invoke(size);
      }
      // A short body fails here too. The part file stays on disk and FileMode.Create truncates it
      // on the next attempt.
      if (size != file.Size) throw new InvalidDataException("Download interrupted. Retry to repair.");
    }
    await SeedSecurity.VerifyFile(part, file, ct);
    File.Move(part, target, true);
  }
  public static async Task Download(JsonElement release, string product, string root,
                              IReadOnlyDictionary<string, string> keys,
                              IProgress<string>? progress = null, CancellationToken ct = default,
                              IProgress<DeliveryProgress>? details = null) {
    // Redirects are turned off so that each request goes only to the link that ValidateLink
    // accepted.
    using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) };
    await DownloadUsing(http, release, product, root, keys, progress, ct, details, false);
  }
  /// <summary>
  /// Holds the maintenance lock across authorisation and download, and passes maintenanceHeld so
  /// that DownloadUsing does not lock again.
  /// </summary>
  public static async Task DownloadAuthorised(Func<CancellationToken, Task<JsonElement>> authorise,
                                              string product, string root, IReadOnlyDictionary<string, string> keys,
                                              IProgress<DeliveryProgress>? details = null, CancellationToken ct = default) {
    var installer = new Installer(root);
    var held = await WaitForMaintenance(installer, details, ct);
    try {
    installer.Recover();
    details?.Report(new DeliveryProgress(DeliveryStage.Authorising, 0, 0));
    var release = await authorise(ct);
    using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) };
    await DownloadUsing(http, release, product, root, keys, null, ct, details, true);
    } finally { held.Dispose(); }
  }
  // Waiting is separated from release resolution: a queued operation must not
  // spend, refresh, mint, or otherwise consume its once-only grant.
  static async Task<FileStream> WaitForMaintenance(
      Installer installer, IProgress<DeliveryProgress>? details, CancellationToken ct) {
    // Only IO errors whose low 16 bits are 32 or 33 count as a held lock. Those are retried every
    // 500 ms until the lock is free or ct cancels, and any other IO error propagates.
    for (;;) {
      ct.ThrowIfCancellationRequested();
      try { return installer.Lock(); }
      catch (IOException exception) when ((exception.HResult & 0xffff) is 32 or 33) {
        details?.Report(new DeliveryProgress(DeliveryStage.WaitingForApplication, 0, 0));
        await Task.Delay(500, ct);
      }
    }
  }
  internal static async Task DownloadUsing(HttpClient http, JsonElement release, string product,
                                           string root, IReadOnlyDictionary<string, string> keys,
                                           IProgress<string>? progress = null, CancellationToken ct = default,
                                           IProgress<DeliveryProgress>? details = null, bool maintenanceHeld = false,
                                           TimeSpan? idleTimeout = null) {
    // Test/controlled callers may inject deterministic stalled-stream
    // responses. The public path always receives null and keeps the fixed
    // product timeout.
    if (idleTimeout is { } timeout && (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromSeconds(60)))
      throw new InvalidDataException("Invalid download idle timeout.");
    // The manifest must verify against keys and must name the requested product and the release's
    // version before the lock is taken or disk is touched.
    var manifest = JsonSerializer.Deserialize<SignedManifest>(release.GetProperty("manifest")) ?? throw new InvalidDataException("Manifest missing.");
    var verified = ReleaseSecurity.Verify(manifest, keys);
    if (verified.Product != product || verified.Version != release.GetProperty("version").GetString())
      throw new InvalidDataException("Release identity mismatch.");
    var installer = new Installer(root);
    // A caller that already holds the maintenance lock passes maintenanceHeld.
    var maintenance = maintenanceHeld ? null : await WaitForMaintenance(installer, details, ct);
    try {
    installer.Recover();
    // Build new candidates before deleting/rolling back current collections.
    var staging = ReleaseSecurity.Resolve(root, "staging");
    PrepareStaging(staging, verified.Files);
    var seeds = verified.SeedFiles ?? [];
    var seedStaging = ReleaseSecurity.Resolve(root, "seed-staging");
    if (seeds.Length > 0) PrepareStaging(seedStaging, seeds);
    // Links are looked up by signed path, ignoring case. A signed file with no link throws
    // KeyNotFoundException in the loop below, and duplicate paths throw here.
    var links = release.GetProperty("files").EnumerateArray()
      .ToDictionary(f => f.GetProperty("path").GetString()!, f => f.GetProperty("url").GetString()!, StringComparer.OrdinalIgnoreCase);
    // total counts every signed file but only the seeds not yet present. For example, files of 300
    // and 700 bytes plus one missing 50-byte seed give 1050.
    long completed = 0, total = verified.Files.Sum(f => f.Size) +
      seeds.Where(f => !SeedInstaller.Exists(root, f)).Sum(f => f.Size);
    long lastReport = Stopwatch.GetTimestamp();
    // Sends at most one report per 100 ms unless forced. Forced reports at the start and after
    // each file keep the finished totals exact.
    void Report(long current, bool force = false) {
      if (!force && Stopwatch.GetElapsedTime(lastReport).TotalMilliseconds < 100)
        return;
      lastReport = Stopwatch.GetTimestamp();
      details?.Report(new DeliveryProgress(DeliveryStage.Downloading, completed + current, total));
    }
    Report(0, true);
    var n = 0;
    foreach (var file in verified.Files) {
      ct.ThrowIfCancellationRequested();
      progress?.Report($"Downloading {++n}/{verified.Files.Length}: {file.Path}");
      await Fetch(http, file, ReleaseSecurity.Resolve(staging, file.Path), links[file.Path], ct, v => Report(v),
                  idleTimeout);
      completed += file.Size;
      Report(0, true);
    }
    if (seeds.Length > 0) {
      var seedLinks = release.GetProperty("seed_files").EnumerateArray()
        .ToDictionary(f => f.GetProperty("path").GetString()!, f => f.GetProperty("url").GetString()!, StringComparer.OrdinalIgnoreCase);
      foreach (var file in seeds) {
        ct.ThrowIfCancellationRequested();
        // Seeds already under root are skipped, which matches how total was computed, so existing
        // first-run data is not fetched again.
        if (!SeedInstaller.Exists(root, file)) {
          progress?.Report("Preparing missing first-run defaults…");
          await Fetch(http, file, ReleaseSecurity.Resolve(seedStaging, file.Path), seedLinks[file.Path], ct, v => Report(v),
                      idleTimeout);
          completed += file.Size;
          Report(0, true);
        }
      }
      await SeedInstaller.VerifyRequired(root, seedStaging, verified, ct);
    }
    progress?.Report("Validating and installing. The application must be closed.");
    details?.Report(new DeliveryProgress(DeliveryStage.Installing, completed, total));
    var receipt = ReleaseSecurity.Resolve(root, "installed.json");
    // The previous receipt is read before installing so that the commit callback can save it as
    // the rollback receipt before it writes the new one.
    var previousReceipt = installer.ReadReceipt("installed.json");
    await installer.InstallWithCommit(staging, verified, async () => {
      if (seeds.Length > 0) await SeedInstaller.Apply(root, seedStaging, verified, ct);
      if (previousReceipt != null) Installer.AtomicWrite(ReleaseSecurity.Resolve(root, "rollback-receipt.json"), previousReceipt);
      Installer.AtomicWrite(receipt, Receipt(release));
    }, ct);
    progress?.Report("Installation verified. Existing user Data preserved.");
    details?.Report(new DeliveryProgress(DeliveryStage.Complete, total, total));
    } finally { maintenance?.Dispose(); }
  }
}
public enum DeliveryStage { Authorising, WaitingForApplication, Downloading, Installing, Complete }

public sealed record DeliveryProgress(DeliveryStage Stage, long CompletedBytes, long TotalBytes) {
    /// <summary>
    /// Clamped to 0–100 and 0 when TotalBytes is zero. For example, 512 of 2048 bytes gives 25.
    /// </summary>
    public double Percent => TotalBytes > 0
        ? Math.Clamp(100.0 * CompletedBytes / TotalBytes, 0, 100)
        : 0;
}
/// <summary>
/// Sends each allowed operation as a proof challenge followed by a signed execute call. The signing
/// key is named from a hash of the pinned audience, so each audience gets its own key.
/// </summary>
public sealed class DeviceProofTransport : IDisposable {
  private readonly HostedClient service; private readonly string audience;
  private readonly WindowsDeviceSigner signer;
  private readonly SemaphoreSlim wire = new(1, 1);
  public DeviceProofTransport(HostedClient authenticatedService, string pinnedAudience) {
    RequestProof.ValidateAudience(pinnedAudience);
    audience = pinnedAudience; service = authenticatedService;
    signer = new WindowsDeviceSigner("ElviFen.Proof." + RequestProof.Hash(Encoding.UTF8.GetBytes(audience)).Substring(0, 32));
  }
  public DevicePublicKey PublicKey => signer.PublicKey;
  public string KeyId => signer.KeyId;
  public async Task<JsonElement> Api(string operation, object args, CancellationToken ct = default) {
    if (operation is not ("account" or "redeem" or "request_reset" or "release" or "launch" or "admin"))
      throw new InvalidDataException("Unsupported signed operation.");
    // One proof response may be retained only until its authenticated body is
    // consumed. Serialising the two-step exchange closes the overwrite race.
    await wire.WaitAsync(ct);
    try {
    // The payload string is built once: its hashed bytes go into the challenge, the same bytes are
    // signed, and the same string is sent on execute, so the hash and the signature cover exactly
    // what is sent.
    var payload = JsonSerializer.Serialize(new { operation, args }, HostedClient.RequestJson);
    var body = Encoding.UTF8.GetBytes(payload);
    var challengeEnvelope = await service.Send("functions/v1/launcher", new {
      operation = "proof_challenge",
      args = new { key_id = signer.KeyId, operation, body_hash = RequestProof.Hash(body) }
    }, true, ct: ct);
    var token = service.Session?.AccessToken ?? throw new ServiceException("Sign in first.");
    var jwt = token.Split('.');
    if (jwt.Length != 3) throw new ServiceException("Invalid account session.");
    // Turns the token's middle segment from base64url into base64 and pads it to a multiple of
    // four (a 22-character segment becomes 24). Its sub claim becomes the principal in the scope.
    var claimBytes = Convert.FromBase64String(jwt[1].Replace('-', '+').Replace('_', '/').PadRight((jwt[1].Length + 3) / 4 * 4, '='));
    var principal = JsonSerializer.Deserialize<JsonElement>(claimBytes).GetProperty("sub").GetString()!;
    // The scope binds audience, principal, a hash of the access token, the key id and the
    // operation, so a signature fits only this session and operation.
    var scope = new ProofScope(audience, principal, RequestProof.Hash(Encoding.UTF8.GetBytes(token)), signer.KeyId, operation);
    var challenge = new ProofChallenge(
      challengeEnvelope.GetProperty("id").GetString()!,
      challengeEnvelope.GetProperty("nonce").GetString()!);
    var signature = signer.Sign(scope, challenge, body);
    return await service.Send("functions/v1/launcher", new {
      operation = "proof_execute",
      args = new { id = challenge.Id, signature, payload }
    }, true, ct: ct);
    } finally { wire.Release(); }
  }
  public void Dispose() { signer.Dispose(); wire.Dispose(); }
}
