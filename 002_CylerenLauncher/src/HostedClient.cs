/*
 * Declares the service URL and publishable key settings, the access and refresh token pair read
 * from snake_case JSON, and the exception type that carries service failure messages. HostedClient
 * is the one connection to the service: the auth endpoints and the launcher function.
 */
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;

namespace Cyleren.Launcher;

public sealed record PublicSettings(string SupabaseUrl, string PublishableKey);
public sealed record AuthSession(
  [property: JsonPropertyName("access_token")] string AccessToken,
  [property: JsonPropertyName("refresh_token")] string RefreshToken) {
  // A future log call must not disclose reusable session credentials.
  public override string ToString() => "AuthSession { credentials = [redacted] }";
}
public sealed class ServiceException(string message, bool emailVerificationRequired = false)
  : Exception(message) {
  public bool EmailVerificationRequired { get; } = emailVerificationRequired;
}

public sealed class HostedClient : IDisposable {
  public static readonly JsonSerializerOptions RequestJson = new(JsonSerializerDefaults.General);
  private readonly HttpClient http;
  // The registration key waits here until the new account is verified; it is never written to disk.
  private (string Email, string Key)? pendingRegistration;
  public HostedClient(PublicSettings settings) {
    var address = new Uri(settings.SupabaseUrl.TrimEnd('/') + "/");
    Authority = address.GetLeftPart(UriPartial.Authority);
    http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = address, Timeout = TimeSpan.FromSeconds(60) };
    http.DefaultRequestHeaders.Add("apikey", settings.PublishableKey);
  }
  public AuthSession? Session { get; set; }
  public string Authority { get; }

  /// <summary>
  /// Sends one JSON request. With refresh set, an authenticated request that the service answers
  /// with 401 renews the session once from its refresh token and is sent again.
  /// </summary>
  public async Task<JsonElement> Send(string path, object body, bool authenticated, HttpMethod? method = null,
    CancellationToken ct = default, bool refresh = true) {
    method ??= HttpMethod.Post;
    using var request = new HttpRequestMessage(method, path);
    if (method != HttpMethod.Get) request.Content = JsonContent.Create(body, body.GetType(), options: RequestJson);
    if (authenticated)
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
        (Session ?? throw new ServiceException("Sign in again to continue.")).AccessToken);
    using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
    if (authenticated && refresh && response.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
      try {
        Session = (await Send("auth/v1/token?grant_type=refresh_token", new { refresh_token = Session!.RefreshToken }, false, null, ct).ConfigureAwait(false))
          .Deserialize<AuthSession>();
      } catch (ServiceException) { throw new ServiceException("Sign in again: your session has ended."); }
      return await Send(path, body, true, method, ct, false).ConfigureAwait(false);
    }
    var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    JsonElement answer;
    try { answer = JsonSerializer.Deserialize<JsonElement>(text.Length == 0 ? "{}" : text); }
    catch (JsonException) when (!response.IsSuccessStatusCode) { answer = default; }
    if (response.IsSuccessStatusCode) return answer;
    string? Field(string name) => answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    throw new ServiceException(Field("msg") ?? Field("message") ?? Field("error_description") ?? Field("error")
      ?? $"The service refused the request ({(int)response.StatusCode}).", Field("error_code") == "email_not_confirmed");
  }
  public Task<JsonElement> Api(string operation, object args) => Send("functions/v1/launcher", new { operation, args }, true);

  private async Task Signed(string path, object body) => Session = (await Send(path, body, false).ConfigureAwait(false)).Deserialize<AuthSession>();
  public Task SignIn(string email, string password) => Signed("auth/v1/token?grant_type=password", new { email, password });
  public async Task Register(string email, string password, string displayName, string key) {
    await Send("auth/v1/signup", new { email, password, data = new { display_name = displayName } }, false).ConfigureAwait(false);
    pendingRegistration = (email, key);
  }
  public Task Verify(string email, string code, bool recovery = false) =>
    Signed("auth/v1/verify", new { type = recovery ? "recovery" : "signup", email, token = code });
  public Task Resend(string email) => Send("auth/v1/resend", new { type = "signup", email }, false);
  public Task Recover(string email) => Send("auth/v1/recover", new { email }, false);
  public Task ChangePassword(string password) => Send("auth/v1/user", new { password }, true, HttpMethod.Put);
  public async Task SignOutLocal() {
    try { if (Session is not null) await Send("auth/v1/logout?scope=local", new { }, true, null, default, false).ConfigureAwait(false); }
    finally { Session = null; }
  }
  /// <summary>
  /// The id of a verified authenticator factor that the current session has not yet passed (aal1),
  /// or null when none is enrolled or the session already carries aal2.
  /// </summary>
  public async Task<string?> RequiredAuthenticator() {
    if (Claims().TryGetProperty("aal", out var level) && level.GetString() == "aal2") return null;
    var user = await Send("auth/v1/user", new { }, true, HttpMethod.Get).ConfigureAwait(false);
    if (!user.TryGetProperty("factors", out var factors) || factors.ValueKind != JsonValueKind.Array) return null;
    return factors.EnumerateArray().Where(f => f.GetProperty("status").GetString() == "verified")
      .Select(f => f.GetProperty("id").GetString()).FirstOrDefault();
  }
  public async Task VerifyAuthenticator(string factor, string code) {
    var path = "auth/v1/factors/" + Uri.EscapeDataString(factor);
    var challenge = await Send(path + "/challenge", new { }, true).ConfigureAwait(false);
    Session = (await Send(path + "/verify", new { challenge_id = challenge.GetProperty("id").GetString(), code }, true).ConfigureAwait(false))
      .Deserialize<AuthSession>();
  }
  /// <summary>
  /// Redeems the key given at registration once its account is signed in: "none" when no key
  /// waits for this account, "redeemed", or "unavailable" when the service refused the key.
  /// </summary>
  public async Task<string> CompleteRegistration() {
    if (pendingRegistration is not { } pending || Session is null ||
        !string.Equals(Claims().GetProperty("email").GetString(), pending.Email, StringComparison.OrdinalIgnoreCase)) return "none";
    pendingRegistration = null;
    try { await Api("redeem", new { key = pending.Key }).ConfigureAwait(false); return "redeemed"; }
    catch (ServiceException) { return "unavailable"; }
  }
  // Reads the middle segment of the access token.
  private JsonElement Claims() {
    var part = (Session ?? throw new ServiceException("Sign in again to continue.")).AccessToken.Split('.') is { Length: 3 } jwt ? jwt[1]
      : throw new ServiceException("Invalid account session.");
    return JsonSerializer.Deserialize<JsonElement>(Convert.FromBase64String(part.Replace('-', '+').Replace('_', '/').PadRight((part.Length + 3) / 4 * 4, '=')));
  }
  public void Dispose() => http.Dispose();
}
