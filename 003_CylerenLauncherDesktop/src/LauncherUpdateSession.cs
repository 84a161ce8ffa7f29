/*
 * Repeats the support check outside the launcher window. It loads the stored protected session and
 * asks the launcher function for the current update answer. It then authorises the given signed
 * manifest against that answer and writes back whatever session the client holds afterwards.
 * ReadPublic supplies the client settings from an embedded resource.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Cyleren.Launcher.Desktop;

internal static class LauncherUpdateSession
{
    internal const string Channel="stable",SessionProfile="Launcher",Audience="https://project-ref.supabase.example";
    internal static async Task FreshPolicy(SignedManifest signed,CancellationToken ct)
    {
        var path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ElviFen",SessionProfile,"session.dpapi");
        var decrypted=WindowsSecurity.Protect(File.ReadAllBytes(path),true);
        AuthSession session;
        // The decoded buffer is zeroed whether or not deserialization succeeds.
        try { session=JsonSerializer.Deserialize<AuthSession>(decrypted)??throw new InvalidDataException(); }
        finally { CryptographicOperations.ZeroMemory(decrypted); }
        using var client=new HostedClient(JsonSerializer.Deserialize<PublicSettings>(ReadPublic())!) { Session=session };
        try
        {
            // Only the authorisation outcome is used; the request sends installed sequence 0 and
            // download false.
            var response=await client.Send("functions/v1/launcher",new { operation="launcher_update", args=new { channel=Channel, installed_sequence=0, download=false } },true,null,ct,false);
            LauncherUpdateApply.Authorise(response,signed,Audience,TrustedSigners.Keys);
        }
        finally
        {
            // Runs even when the request or the authorisation throws, as long as the client still
            // holds a session.
            if(client.Session is not null)
            {
                var plain=JsonSerializer.SerializeToUtf8Bytes(client.Session);
                // Writing to a side file and then moving it over the original means a failed write
                // leaves the previous session file untouched.
                try { var pending=path+".update.pending"; File.WriteAllBytes(pending,WindowsSecurity.Protect(plain,false)); File.Move(pending,path,true); }
                finally { CryptographicOperations.ZeroMemory(plain); }
            }
        }
    }
    private static string ReadPublic()
    {
        using var resource=typeof(LauncherUpdateSession).Assembly.GetManifestResourceStream("PublicEnvironment.json")??throw new InvalidDataException();
        using var reader=new StreamReader(resource);
        var text=reader.ReadToEnd();
        var settings=JsonSerializer.Deserialize<PublicSettings>(text)!;
        // The embedded settings must name the same URL as Audience; otherwise no client is built.
        if(settings.SupabaseUrl!=Audience) throw new InvalidDataException();
        return text;
    }
}
