/*
 * Declares the service URL and publishable key settings, the access and refresh token pair read
 * from snake_case JSON, and the exception type that carries service failure messages.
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
public sealed class ServiceException(string message)
  : Exception(message);
