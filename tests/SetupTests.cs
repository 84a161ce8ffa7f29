// The setup command line: preflight, install and uninstall through SetupOperations as Program joins it.
using System.Reflection;
using System.Text.Json;
using Cyleren.Launcher;
using Cyleren.Launcher.Setup;
using Xunit;
using static Security.Tests.TestKit;

namespace Security.Tests;

public class SetupTests
{
    /// <summary>
    /// Runs Program's non-public static Main through reflection and blocks on its Task&lt;int&gt;,
    /// so each test reads the exit code that the real command line would return.
    /// </summary>
    static int Command(params string[] args) =>
        ((Task<int>)typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [args])!).Result;

    [Fact]
    public async Task Command_refuses_wrong_arguments_and_any_key_but_the_trusted_one()
    {
        // Install needs more than one argument, and Main answers a wrong argument count with exit
        // code 2.
        Assert.Equal(2, Command("install", "only-one-argument"));
        var (folder, signed) = await LauncherRelease(1);
        var manifest = Path.Combine(Folder(), "manifest.json");
        File.WriteAllText(manifest, JsonSerializer.Serialize(signed));
        // The manifest is signed with the key the tests made, and Command passes Main nothing but
        // arguments, so Main never receives that key; preflight answers 1 instead of accepting it.
        Assert.Equal(1, Command("preflight", folder, manifest));
    }

    /// <summary>
    /// Each call roots the operations in a new "ElviFen" folder under a unique temp path and trusts
    /// only the test key; common is returned so the test can inspect what was written there.
    /// </summary>
    static SetupOperations Setup(out string common)
    {
        common = Folder("ElviFen");
        return new SetupOperations(common, Audience, Keys);
    }

    [Fact]
    public async Task Preflight_verifies_without_changing_anything_and_refuses_a_tampered_file()
    {
        var setup = Setup(out var common);
        var (folder, signed) = await LauncherRelease(1);
        Assert.Equal("new", await setup.Preflight(folder, signed));
        // Preflight of a first release answers "new", and the empty common folder shows that
        // verification wrote nothing.
        Assert.Empty(Directory.GetFileSystemEntries(common));
        // Appending one byte changes the launcher's size and hash, so it no longer matches its
        // manifest entry.
        File.AppendAllText(Path.Combine(folder, "ElviFen.Launcher.exe"), "!");
        await Assert.ThrowsAsync<InvalidDataException>(() => setup.Preflight(folder, signed));
    }

    [Fact]
    public async Task Install_provisions_the_store_and_refuses_an_unrecognised_partial_one()
    {
        var setup = Setup(out _);
        var (folder, signed) = await LauncherRelease(3);
        var source = Path.Combine(Folder("uninstaller"), "Uninstall.exe");
        File.WriteAllText(source, "uninstaller");
        Assert.Equal("new", await setup.Install(folder, signed, source));
        // Reading the store back with the same audience and keys shows that the install left a
        // release that can be selected.
        var current = await new LauncherUpdateStore(setup.Store, Audience, Keys).Select();
        Assert.NotNull(current);
        // The high-water mark is the installed release's sequence, which is 3 here.
        Assert.Equal(3, JsonSerializer.Deserialize<LauncherSelection>(File.ReadAllText(Path.Combine(setup.Store, "selection.json")))!.HighWater);
        Assert.Equal(signed, JsonSerializer.Deserialize<SignedManifest>(File.ReadAllText(Path.Combine(setup.Support, "install-request.json"))));
        Assert.Equal("uninstaller", File.ReadAllText(Path.Combine(setup.Support, "Uninstall.exe")));

        // A second Setup gets its own temp folder, so this store holds only the unrecognised
        // leftover.
        var partial = Setup(out _);
        Directory.CreateDirectory(partial.Store);
        File.WriteAllText(Path.Combine(partial.Store, "left-over.bin"), "x");
        // Install refuses the partial store, keeps the unknown file and writes no selection.
        await Assert.ThrowsAsync<IOException>(() => partial.Install(folder, signed, source));
        Assert.True(File.Exists(Path.Combine(partial.Store, "left-over.bin")));
        Assert.False(File.Exists(Path.Combine(partial.Store, "selection.json")));
    }

    [Fact]
    public async Task Uninstall_removes_only_what_verified_manifests_list()
    {
        var setup = Setup(out var common);
        var (folder, signed) = await LauncherRelease(1);
        var source = Path.Combine(Folder("uninstaller"), "Uninstall.exe");
        File.WriteAllText(source, "uninstaller");
        await setup.Install(folder, signed, source);
        Write(setup.Profile, "Data/profile.json", "user data");
        // Profile data and a file that no manifest lists are placed before uninstalling.
        Write(setup.Store, "notes.txt", "not listed");
        setup.Uninstall();
        Assert.False(Directory.Exists(setup.Store));
        Assert.Equal("user data", File.ReadAllText(Path.Combine(setup.Profile, "Data/profile.json")));
        // The unlisted file is moved to a single retained staging folder under common rather than
        // deleted.
        var retained = Assert.Single(Directory.GetDirectories(common, "LauncherBootstrap-Staging-Retained-*"));
        Assert.Equal(["notes.txt"], Directory.GetFileSystemEntries(retained).Select(Path.GetFileName));
    }
}
