/*
 * Runs the SMAPI core inside the test process over a fresh temp copy of the built game folder.
 * BuiltPath comes from the assembly metadata entry keyed GamePath. CopyGameFolder copies only
 * Mods-v2 and ConfigFiles-v2 into a new GUID-named temp folder. The constructor makes the copy,
 * runs the optional prepare callback on it before SCore is built, then starts the core unless told
 * not to. Run and TickUntil queue commands and advance ticks, and reports are read from the loaded
 * save's diagnostics folder. Tests run one at a time because static game state such as
 * Game1.player is shared.
 */
using System.IO.Compression;
using System.Reflection;
using StardewModdingAPI.Framework;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThorFjordValidation.Tests;

/// <summary>The stand-in SMAPI host, run in this process over a fresh copy of the built game folder.</summary>
internal sealed class TestGame
{
    /// <summary>
    /// Single throws unless exactly one GamePath entry exists.
    /// </summary>
    public static readonly string BuiltPath = typeof(TestGame).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "GamePath").Value!;
    private readonly StringWriter log = new();

    public TestGame(Action<string>? prepare = null, bool start = true)
    {
        Path = CopyGameFolder();
        // Runs before SCore reads the folder, so deleted configs or removed mods are seen at load.
        prepare?.Invoke(Path);
        Core = new SCore(Path, log);
        if (start)
            Core.Start();
    }

    public string Path { get; }
    public SCore Core { get; }
    public string Log => log.ToString();

    public static string CopyGameFolder()
    {
        // The "N" format gives 32 hex digits with no dashes, so each copy gets its own folder.
        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "thorfjord-" + Guid.NewGuid().ToString("N"));
        foreach (string file in new[] { "Mods-v2", "ConfigFiles-v2" }.SelectMany(folder => Directory.EnumerateFiles(System.IO.Path.Combine(BuiltPath, folder), "*", SearchOption.AllDirectories)))
        {
            // Keeps the layout, e.g. BuiltPath/Mods-v2/ThorFjord.zip becomes
            // path/Mods-v2/ThorFjord.zip.
            string target = System.IO.Path.Combine(path, System.IO.Path.GetRelativePath(BuiltPath, file));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        return path;
    }

    /// <summary>Removes a mod's folder from the zip package.</summary>
    public static void RemoveMod(string gamePath, string folder)
    {
        using var zip = ZipFile.Open(System.IO.Path.Combine(gamePath, "Mods-v2", "ThorFjord.zip"), ZipArchiveMode.Update);
        // The trailing slash keeps "FjordMail" from also matching a folder such as "FjordMailX/".
        // ToArray snapshots the entries so that deleting does not change the collection while it
        // is enumerated.
        foreach (var entry in zip.Entries.Where(entry => entry.FullName.StartsWith(folder + "/", StringComparison.Ordinal)).ToArray())
            entry.Delete();
    }

    public void Run(string command, int ticks = 1)
    {
        // The command is only queued, and a tick consumes it.
        Core.QueueCommand(command);
        Tick(ticks);
    }

    public void Tick(int ticks = 1)
    {
        for (int tick = 0; tick < ticks; tick++)
            Core.Tick();
    }

    /// <summary>Ticks, a few milliseconds apart so that the cutscene driver's pace holds, until the log holds <paramref name="text"/>.</summary>
    public void TickUntil(string text)
    {
        // Each tick is followed by at least 5 ms of sleep, so the 3600-tick cap waits at least 18
        // seconds before failing.
        for (int tick = 0; tick < 3600 && !Log.Contains(text); tick++)
        {
            Core.Tick();
            Thread.Sleep(5);
        }
        Assert.True(Log.Contains(text), Log);
    }

    public string ReportPath(string name = "latest.json") =>
        System.IO.Path.Combine(StardewModdingAPI.Constants.CurrentSavePath!, "diagnostics", "thors-fjord-validation", name);

    public System.Text.Json.JsonElement Report() =>
        System.Text.Json.JsonDocument.Parse(File.ReadAllText(ReportPath())).RootElement;
}
