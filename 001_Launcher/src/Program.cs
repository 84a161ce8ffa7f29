/*
 * Command-line entry for setup in the ElviFen folder under local application data. It takes
 * "uninstall" alone, or "preflight" or "install" with a payload folder and a signed manifest file.
 * It returns 0 on success, 2 on bad arguments or a manifest over 12 MiB, and 1 on any exception.
 */
using System.Text.Json;
using Cyleren.Launcher;
using Cyleren.Launcher.Setup;
using SK=Cyleren.Launcher.Desktop.TrustedSigners;
/// <summary>
/// Install copies the Uninstall.exe that sits beside this executable.
/// </summary>
internal class Program { static async Task<int>Main(string[] args){try{var x=new SetupOperations(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ElviFen"),"https://launcher-backend.example",SK.Keys);if(args.Length==1&&args[0]=="uninstall"){x.Uninstall();return 0;}if(args.Length!=3||args[0]is not("preflight"or"install")||new FileInfo(args[2]).Length>12582912)return 2;var y=JsonSerializer.Deserialize<SignedManifest>(File.ReadAllText(args[2]))??throw new InvalidDataException();if(args[0]=="preflight")_=await x.Preflight(args[1],y);else _=await x.Install(args[1],y,Path.Combine(AppContext.BaseDirectory,"Uninstall.exe"));return 0;}catch{return 1;}} }
