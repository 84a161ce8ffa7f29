/*
 * Prepares the process start and the named pipe for one launch. Build checks the manifest and the
 * route name. It then either starts the entry point directly and passes the route in an
 * environment variable, or, for the windows-admin launch mode, starts it through the shell with
 * the runas verb and passes the route and server process id as arguments. CreatePipe builds the
 * single-instance server end of that route, with an explicit ACL when the client runs elevated.
 * WindowsError turns a Win32 error code from a failed start into the message the user sees.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Cyleren.Launcher;

// Routing, pipe security and start information for one launch.
internal static class LaunchProcess
{
    internal static ProcessStartInfo Build(Manifest manifest, string appRoot, string route, int serverPid)
    {
        ReleaseSecurity.Validate(manifest);
        // The route must be the fixed prefix followed by exactly 48 hex digits; anything else, or
        // a non-positive server pid, is rejected before any start information is built.
        if (!route.StartsWith("ElviFen-", StringComparison.Ordinal) || route.Length != "ElviFen-".Length + 48
            || !route["ElviFen-".Length..].All(Uri.IsHexDigit) || serverPid <= 0)
            throw new InvalidDataException("Invalid private launch routing.");
        var start = new ProcessStartInfo(ReleaseSecurity.Resolve(appRoot, manifest.EntryPoint)) { WorkingDirectory = appRoot };
        if (manifest.LaunchMode == "windows-admin")
        {
            start.FileName = ProcessImageIdentity.ResolveShellExecutable(start.FileName);
            start.WorkingDirectory = Path.GetDirectoryName(start.FileName)!;
            // ProcessStartInfo.Environment cannot be used together with UseShellExecute, so the
            // elevated path passes the route and pid on the command line instead.
            start.UseShellExecute = true;
            start.Verb = "runas";
            start.ArgumentList.Add("--rendering-launch"); start.ArgumentList.Add(route);
            start.ArgumentList.Add(serverPid.ToString(CultureInfo.InvariantCulture));
        }
        else { start.UseShellExecute = false; start.Environment["CYLEREN_LICENCE_PIPE"] = route; }
        return start;
    }
    internal static NamedPipeServerStream CreatePipe(string name, bool crossElevation)
    {
        if (!crossElevation)
            return new(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance);

        using var current = WindowsIdentity.GetCurrent();
        var user = current.User ?? throw new IOException("Windows user unavailable.");
        var security = new PipeSecurity();
        // Only the current user is granted access; network logons are explicitly denied.
        security.SetAccessRuleProtection(true, false); security.SetOwner(user);
        security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new(user, PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 4096, 4096, security);
    }
    internal static string WindowsError(int code) => code switch
    {
        // ERROR_CANCELLED is an explicit, non-destructive user choice.
        1223 => "Administrator approval was cancelled. Fish was not started. Click Launch to try again.",
        _ => $"Windows could not start or verify the application (error {code}). Contact the owner with this status."
    };
}

// The shell starts whatever a path names, so the elevated start gets the full path of an existing
// entry point with no link anywhere along it.
internal static class ProcessImageIdentity
{
    internal static string ResolveShellExecutable(string path)
    {
        var full = Path.GetFullPath(path);
        ReleaseSecurity.RejectLinks(full);
        if (!File.Exists(full)) throw new FileNotFoundException("Application entry point missing.", full);
        return full;
    }
}
