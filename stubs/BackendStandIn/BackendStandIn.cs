/*
 * STAND-IN for the launcher's backend (sign-in service and licence/launcher function). It is not
 * the real backend and holds no real accounts: a small HTTP server on 127.0.0.1 that keeps
 * accounts in memory, "emails" verification and recovery codes by printing them, and issues
 * session tokens whose middle segment carries sub, email and aal. Its licence part always
 * refuses: no account ever holds an entitlement, redeem, release, launch and device proofs are
 * refused, session recovery and runtime checks answer Revoked. It has no object storage, so
 * launcher upload links point back at itself (which the client refuses as a storage origin) and
 * validation counts no stored objects.
 * Start: dotnet run --project stubs/BackendStandIn -- [--port 54321] [--key local-stand-in] [--admin email]
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cyleren.Launcher.StandIn;

/// <summary>
/// Serve hands each accepted request to Answer on a pool task. Answer rejects a wrong apikey header
/// with 401 before routing, and turns parse and missing-field errors into 400. Route answers
/// sign-up, resend, recovery, verification and the password and refresh grants without a session,
/// as well as launcher calls that carry an action. Every other call needs a bearer token found in
/// the access map and then goes to the user calls, logout or Operation. A code is stored under its
/// purpose and lowercased email and is removed when verified, so each code works once.
/// </summary>
public sealed class BackendStandIn : IDisposable
{
    private sealed class Account(string id, string email, string password)
    {
        public string Id { get; } = id;
        public string Email { get; } = email;
        public string Password { get; set; } = password;
        public bool Confirmed { get; set; }
        public JsonArray Resets { get; } = [];
    }
    private readonly HttpListener listener = new();
    private readonly string key, admin;
    private readonly TextWriter mail;
    private readonly ConcurrentDictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> codes = new(), access = new(), refresh = new();
    public string Url { get; }

    public BackendStandIn(int port, string publishableKey, string adminEmail, TextWriter mailbox)
    {
        key = publishableKey; admin = adminEmail; mail = mailbox;
        Url = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(Serve);
    }

    public static async Task Main(string[] args)
    {
        string Option(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        using var server = new BackendStandIn(int.Parse(Option("--port", "54321")), Option("--key", "local-stand-in"), Option("--admin", ""), Console.Out);
        Console.WriteLine($"Backend stand-in listening on {server.Url}. Press Ctrl+C to stop.");
        await Task.Delay(Timeout.Infinite);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private async Task Answer(HttpListenerContext context)
    {
        int status; JsonNode? body;
        try
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var text = await reader.ReadToEndAsync();
            var request = text.Length == 0 ? new JsonObject() : JsonNode.Parse(text)!.AsObject();
            (status, body) = context.Request.Headers["apikey"] != key ? (401, Error("Invalid API key"))
                : Route(context.Request.HttpMethod, context.Request.Url!.AbsolutePath.Trim('/'), context.Request.QueryString["grant_type"], request, Bearer(context.Request));
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException or NullReferenceException)
        { (status, body) = (400, Error("Malformed request.")); }
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(body?.ToJsonString() ?? "");
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private Account? Bearer(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"];
        return header is not null && header.StartsWith("Bearer ", StringComparison.Ordinal) &&
            access.TryGetValue(header["Bearer ".Length..], out var email) ? accounts[email] : null;
    }

    private static JsonObject Error(string message, string? code = null) => new() { ["msg"] = message, ["error_code"] = code };
    private static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    private static string Segment(JsonNode value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value.ToJsonString())).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private void Send(string email, string purpose)
    {
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        codes[purpose + "/" + email.ToLowerInvariant()] = code;
        lock (mail) { mail.WriteLine($"[mail] {purpose} code for {email}: {code}"); mail.Flush(); }
    }

    private JsonObject Session(Account account)
    {
        var token = Segment(new JsonObject { ["alg"] = "none", ["typ"] = "JWT" }) + "." +
            Segment(new JsonObject { ["sub"] = account.Id, ["email"] = account.Email, ["aal"] = "aal1", ["session_id"] = Random(32) }) + "." + Random(16);
        var renew = Random(24);
        access[token] = account.Email; refresh[renew] = account.Email;
        return new() { ["access_token"] = token, ["refresh_token"] = renew, ["token_type"] = "bearer", ["user"] = User(account) };
    }

    private static JsonObject User(Account account) => new() { ["id"] = account.Id, ["email"] = account.Email, ["factors"] = new JsonArray() };

    private (int, JsonNode?) Route(string method, string path, string? grant, JsonObject request, Account? caller)
    {
        string Text(string name) => request[name]?.GetValue<string>() ?? throw new KeyNotFoundException(name);
        switch (method, path)
        {
            case ("POST", "auth/v1/signup"):
                var created = new Account(Guid.NewGuid().ToString(), Text("email"), Text("password"));
                if (!accounts.TryAdd(created.Email, created)) return (422, Error("User already registered", "user_already_exists"));
                Send(created.Email, "signup");
                return (200, User(created));
            case ("POST", "auth/v1/resend"):
                if (accounts.TryGetValue(Text("email"), out var pending) && !pending.Confirmed) Send(pending.Email, "signup");
                return (200, new JsonObject());
            case ("POST", "auth/v1/recover"):
                if (accounts.TryGetValue(Text("email"), out var lost)) Send(lost.Email, "recovery");
                return (200, new JsonObject());
            case ("POST", "auth/v1/verify"):
                var slot = Text("type") + "/" + Text("email").ToLowerInvariant();
                if (!codes.TryGetValue(slot, out var expected) || expected != Text("token") || !codes.TryRemove(slot, out _))
                    return (403, Error("Token has expired or is invalid", "otp_expired"));
                var verified = accounts[Text("email")]; verified.Confirmed = true;
                return (200, Session(verified));
            case ("POST", "auth/v1/token") when grant == "password":
                if (!accounts.TryGetValue(Text("email"), out var user) || user.Password != Text("password"))
                    return (400, Error("Invalid login credentials", "invalid_credentials"));
                return user.Confirmed ? (200, Session(user)) : (400, Error("Email not confirmed", "email_not_confirmed"));
            case ("POST", "auth/v1/token") when grant == "refresh_token":
                return refresh.TryRemove(Text("refresh_token"), out var owner) ? (200, Session(accounts[owner])) : (400, Error("Invalid Refresh Token", "refresh_token_not_found"));
        }
        // Runtime checks carry the application's secret, not a session: the licence part never grants.
        if ((method, path) == ("POST", "functions/v1/launcher") && request["action"] is not null)
            return (200, Text("action") == "runtime_end" ? new JsonObject() : new JsonObject { ["decision"] = "Revoked" });
        if (caller is null) return (401, Error("Sign in again: the session is missing or has ended.", "bad_jwt"));
        switch (method, path)
        {
            case ("GET", "auth/v1/user"): return (200, User(caller));
            case ("PUT", "auth/v1/user"): caller.Password = Text("password"); return (200, User(caller));
            case ("POST", "auth/v1/logout"):
                foreach (var tokens in new[] { access, refresh })
                    foreach (var token in tokens.Where(t => t.Value == caller.Email).Select(t => t.Key).ToArray()) tokens.TryRemove(token, out _);
                return (204, null);
            case ("POST", "functions/v1/launcher"):
                return Operation(Text("operation"), request["args"]?.AsObject() ?? new JsonObject(), caller);
        }
        return (404, Error("Not found."));
    }

    private (int, JsonNode?) Operation(string operation, JsonObject args, Account caller)
    {
        string Text(string name) => args[name]?.GetValue<string>() ?? throw new KeyNotFoundException(name);
        var now = DateTimeOffset.UtcNow;
        switch (operation)
        {
            case "account":
                return (200, new JsonObject
                {
                    ["status"] = "active", ["device"] = "unregistered", ["server_utc"] = now,
                    ["entitlements"] = new JsonArray(), ["reset_requests"] = caller.Resets.DeepClone()
                });
            case "request_reset":
                var reset = new JsonObject { ["status"] = "pending", ["reason"] = Text("reason"), ["created_at"] = now };
                lock (caller.Resets) caller.Resets.Add(reset);
                return (200, reset.DeepClone());
            case "redeem": return (403, Error("This access key cannot be redeemed.", "licence_refused"));
            case "release": return (403, Error("Your application access has expired or is missing. Open Account to redeem or renew your key.", "licence_refused"));
            case "launch": return (403, Error("Application access was refused. Contact the owner with this status.", "licence_refused"));
            case "session_recovery": return (200, new JsonObject { ["decision"] = "Revoked", ["message"] = "Application access was refused. Contact the owner with this status." });
            case "launcher_update": return (200, new JsonObject { ["available"] = false });
            case "proof_challenge": return (200, new JsonObject { ["id"] = Random(32), ["nonce"] = Random(32) });
            case "proof_execute": return (403, Error("This device key is not registered.", "licence_refused"));
            case "admin":
                if (!string.Equals(caller.Email, admin, StringComparison.OrdinalIgnoreCase)) return (403, Error("Administrator access required."));
                var parameters = args["parameters"]!.AsObject();
                var manifest = parameters["manifest"]!;
                var payload = JsonNode.Parse(Convert.FromBase64String(manifest["Payload"]!.GetValue<string>()))!;
                var files = payload["Manifest"]!["Files"]!.AsArray();
                var release = parameters["release_id"]!.GetValue<string>();
                return Text("action") switch
                {
                    "launcher_update_upload" => (200, new JsonObject
                    {
                        ["files"] = new JsonArray(files.Select(f => (JsonNode)new JsonObject
                        {
                            ["path"] = f!["Path"]!.GetValue<string>(),
                            ["url"] = $"{Url}/storage/{release}/{f["Path"]!.GetValue<string>()}"
                        }).ToArray())
                    }),
                    "launcher_update_validate" => (200, new JsonObject { ["verified_objects"] = 0, ["total_objects"] = files.Count, ["complete"] = false }),
                    _ => (400, Error("Unknown admin action."))
                };
        }
        return (400, Error("Unknown operation."));
    }

    public void Dispose() { listener.Stop(); listener.Close(); }
}
