/*
 * Declares the fields that bind a runtime permission to its scope.
 */
namespace Cyleren.Launcher;

public sealed record RuntimePermissionScope(string Audience, string Account, string Session, string Product, string Release, string DeviceKey, string Nonce, long Epoch);
