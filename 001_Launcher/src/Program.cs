/*
 * Command-line entry for setup in the ElviFen folder under local application data. It takes
 * "uninstall" alone, or "preflight" or "install" with a payload folder and a signed manifest file.
 * It returns 0 on success, 2 on bad arguments or a manifest over 12 MiB, and 1 on any exception.
 */
using System.Text.Json;
using Cyleren.Launcher;
using Cyleren.Launcher.Setup;
using Cyleren.Launcher.Desktop;
/// <summary>
/// Install copies the Uninstall.exe that sits beside this executable.
/// </summary>
internal class Program { static async Task<int>Main(string[] args){try{var setup=new SetupOperations(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ElviFen"),"https://launcher-backend.example",TrustedSigners.Keys);if(args.Length==1&&args[0]=="uninstall"){setup.Uninstall();return 0;}if(args.Length!=3||args[0]is not("preflight"or"install")||new FileInfo(args[2]).Length>12582912)return 2;var signed=JsonSerializer.Deserialize<SignedManifest>(File.ReadAllText(args[2]))??throw new InvalidDataException();if(args[0]=="preflight")_=await setup.Preflight(args[1],signed);else _=await setup.Install(args[1],signed,Path.Combine(AppContext.BaseDirectory,"Uninstall.exe"));return 0;}catch{return 1;}} }
