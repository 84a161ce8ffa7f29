/*
 * The applications the launcher shows: the folder each installs into under Applications and the
 * name the cards and dialogs use.
 */
using System.IO;

namespace Cyleren.Launcher.Desktop;

internal sealed record ApplicationProduct(string Folder, string Name);

internal static class ApplicationProducts
{
    internal static ApplicationProduct Get(string product) => product switch
    {
        "eft" => new("CylerenEFT", "CylerenEFT"),
        "fish" => new("CylerenFish", "CylerenFish"),
        "robrun" => new("RobRun", "RobRun"),
        _ => throw new InvalidDataException("Unknown application product.")
    };
}
