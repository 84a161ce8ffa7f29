// Shared test helpers: a signing key the tests make themselves, temporary folders, signed
// manifests, a download handler and the backend stand-in on a free port.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Cyleren.Launcher;
using Cyleren.Launcher.StandIn;

namespace Security.Tests;

static class TestKit
{
    /// <summary>
    /// Audience and key id are shared by signing, verification and the backend client.
    /// </summary>
    public const string Audience = "https://backend.test", KeyId = "test-key";
    /// <summary>
    /// One 3072-bit key is generated when the class is first used, and Keys exposes its public half
    /// as PEM, the form passed wherever trusted keys are expected.
    /// </summary>
    public static readonly RSA Signer = RSA.Create(3072);
    public static readonly IReadOnlyDictionary<string, string> Keys = new Dictionary<string, string> { [KeyId] = Signer.ExportSubjectPublicKeyInfoPem() };

    public static string Folder(string name = "work")
    {
        // Each call makes a fresh GUID directory, so tests never share files; nothing here deletes
        // them.
        var path = Path.Combine(Path.GetTempPath(), "security-tests", Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(path);
        return path;
    }
    public static ReleaseFile Write(string folder, string path, string text)
    {
        var full = Path.Combine(folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        // The size is the UTF-8 byte count, so "abc" gives 3, and the hash is taken over those
        // same bytes, matching what was written to disk.
        return new(path, Encoding.UTF8.GetByteCount(text), RequestProof.Hash(Encoding.UTF8.GetBytes(text)));
    }
    public static SignedManifest Sign(object payload, RSA? key = null)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        // The exact serialized bytes are signed with RSA-PSS over SHA-256 and carried
        // base64-encoded beside the signature; passing another key still claims KeyId, which
        // yields a bad signature.
        return new(KeyId, Convert.ToBase64String(bytes), Convert.ToBase64String((key ?? Signer).SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
    }
    public static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>A launcher release folder (with its bootstrap) and its envelope made by the publisher's own Create.</summary>
    public static async Task<(string Folder, SignedManifest Signed)> LauncherRelease(long sequence, long minimum = 1)
    {
        var folder = Folder("release");
        // The launcher's text includes the sequence, so releases differ, while the bootstrap stays
        // byte-identical; sequence 3 gets version "1.3".
        Write(folder, "ElviFen.Launcher.exe", "launcher " + sequence);
        Write(folder, "Bootstrap/ElviFen.Bootstrap.exe", "fixed bootstrap");
        return (folder, await LauncherUpdatePublishing.Create(folder, Audience, sequence, minimum, "1." + sequence, Signer, KeyId));
    }

    /// <summary>Serves each file's bytes at its download link; requests are counted.</summary>
    public sealed class Files(Dictionary<string, byte[]> byGrant) : HttpMessageHandler
    {
        /// <summary>
        /// Incremented with Interlocked because the handler may serve concurrent requests.
        /// </summary>
        public int Requests;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Interlocked.Increment(ref Requests);
            // Query begins with "?", so slicing past "?grant=" leaves the grant as Link builds it;
            // unknown grants get 403.
            var grant = request.RequestUri!.Query["?grant=".Length..];
            return Task.FromResult(byGrant.TryGetValue(grant, out var bytes)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
                : new HttpResponseMessage(HttpStatusCode.Forbidden));
        }
    }
    public static string Link(string grant) => "https://downloads.cylerenrendering.example/download?grant=" + grant;

    public static int FreePort()
    {
        // Binding port 0 lets the system choose a free loopback port, and disposing releases it
        // for the backend to bind.
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}

/// <summary>The backend stand-in started in-process, with its printed mail captured.</summary>
sealed class Backend : IDisposable
{
    public const string Admin = "admin@example.test";
    readonly StringWriter mail = new();
    public readonly BackendStandIn Server;
    public Backend() => Server = new BackendStandIn(TestKit.FreePort(), "test-key", Admin, mail);
    public HostedClient Client() => new(new PublicSettings(Server.Url, "test-key"));
    public string Code(string email, string purpose = "signup")
    {
        // The lock guards the shared writer; the last matching line wins, so a resent code
        // replaces older ones, and Last throws if no code was printed.
        lock (mail) return Regex.Matches(mail.ToString(), $@"\[mail\] {purpose} code for {Regex.Escape(email)}: (\d+)").Last().Groups[1].Value;
    }
    /// <summary>Registers and verifies an account through the client, leaving it signed in.</summary>
    public async Task<HostedClient> SignedIn(string email, string password = "correct horse battery")
    {
        var client = Client();
        // Register prints a signup code, which Verify then consumes to finish the account.
        await client.Register(email, password, "Tester", "");
        await client.Verify(email, Code(email));
        return client;
    }
    public void Dispose() => Server.Dispose();
}
