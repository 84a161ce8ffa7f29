/*
 * Records for a signed launcher release payload, a stored version's folder and envelope, and a
 * current/previous selection with sequence bounds.
 */
using System.IO; using System.Text.Json;
namespace Cyleren.Launcher;
public sealed record LauncherUpdateRelease(int Schema,string Audience,long Sequence,long MinimumSequence,Manifest Manifest);
public sealed record StoredLauncherVersion(string Directory,SignedManifest Envelope);
public sealed record LauncherSelection(StoredLauncherVersion Current,StoredLauncherVersion? Previous,long HighWater,long MinimumSequence);
