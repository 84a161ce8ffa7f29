/*
 * Local protection for what the launcher keeps on disk: current-user DPAPI for sessions and
 * recovery records, and a stable device id. DPAPI exists only on Windows; elsewhere Protect throws
 * PlatformNotSupportedException.
 */
using System.Security.Cryptography;

namespace Cyleren.Launcher;

public static class WindowsSecurity
{
    /// <summary>Protects the bytes for the current Windows user, or with unprotect set reverses that.</summary>
    public static byte[] Protect(byte[] data, bool unprotect) => unprotect
        ? ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser)
        : ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    /// <summary>64 lowercase hex digits: the SHA-256 of this machine's installation id.</summary>
    public static string DeviceId()
    {
        var machine = OperatingSystem.IsWindows()
            ? Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
            : File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
        if (string.IsNullOrEmpty(machine)) throw new InvalidDataException("Device identity unavailable.");
        return RequestProof.Hash(System.Text.Encoding.UTF8.GetBytes("ElviFen.Device/" + machine));
    }
}
