// Stand-in for SMAPI 4's core: loads the mods from the zip packages in Mods-v2, runs console commands and the game loop.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Xna.Framework;
using StardewModdingAPI.Toolkit;
using StardewValley;

namespace StardewModdingAPI.Framework;

public sealed class SCore {
    private readonly Dictionary<string, (string Documentation, Action<string, string[]> Callback)> commands = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentQueue<string> pendingCommands = new();
    /// <summary>Each mod assembly is loaded once in the process and reused by every mod folder (and host) that names it.</summary>
    private static readonly Dictionary<string, Assembly> Assemblies = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ModMetadata> mods = new();
    private readonly List<IMultiplayerPeer> peers = new();
    private readonly Monitor monitor;
    private readonly TextWriter output;
    private TimeSpan totalTime;

    public SCore(string gamePath, TextWriter output) {
        Constants.GamePath = Path.GetFullPath(gamePath);
        this.output = output;
        monitor = new Monitor("SMAPI", output);
        Events = new EventManager(monitor);
        AddCommand("help", "Lists the commands, or shows one command's documentation.\nUsage: help COMMAND", (_, args) => {
            if (args.Length == 0)
                monitor.Log("Commands: " + string.Join(", ", commands.Keys.OrderBy(name => name)), LogLevel.Info);
            else if (commands.TryGetValue(args[0], out var command))
                monitor.Log($"{args[0]}: {command.Documentation}", LogLevel.Info);
            else
                monitor.Log($"There's no command named '{args[0]}'.", LogLevel.Error);
        });
    }

    internal EventManager Events { get; }
    internal CoopLink? Link { get; private set; }
    public IReadOnlyList<ModMetadata> Mods => mods;
    internal IReadOnlyList<IMultiplayerPeer> Peers => peers;

    /// <summary>Loads the mods, then makes the new world (as host, farmhand or single player) and raises SaveLoaded.</summary>
    public void Start(CoopLink? link = null) {
        Directory.CreateDirectory(Constants.ModDataPath);
        Directory.CreateDirectory(Constants.DataPath);
        Game1.log = new Monitor("game", output);
        LoadMods();
        Link = link;
        long playerId = Random.Shared.NextInt64(1, long.MaxValue);
        var (gameId, hostId) = link?.Join(playerId) ?? ((ulong)Random.Shared.NextInt64(1, long.MaxValue), playerId);
        Game1.loadForNewGame(gameId, playerId, hostId);
        Context.IsWorldReady = true;
        Context.IsMultiplayer = link is not null;
        monitor.Log($"Save loaded: {Constants.SaveFolderName}, as {(link is null ? "single player" : hostId == playerId ? "host" : "farmhand")} {playerId}.", LogLevel.Info);
        Events.RaiseSaveLoaded();
    }

    public void QueueCommand(string line) => pendingCommands.Enqueue(line);

    /// <summary>One game tick: pending commands, co-op traffic, the game's update, then UpdateTicked.</summary>
    public void Tick() {
        while (pendingCommands.TryDequeue(out string? line))
            RunCommand(line);
        Link?.Poll(this);
        totalTime += TimeSpan.FromSeconds(1 / 60d);
        Game1.game1.Update(new GameTime(totalTime, TimeSpan.FromSeconds(1 / 60d)));
        Events.RaiseUpdateTicked();
    }

    /// <summary>
    /// A repeated name replaces the earlier command here, while SMAPI throws on a duplicate.
    /// </summary>
    internal void AddCommand(string name, string documentation, Action<string, string[]> callback) => commands[name] = (documentation, callback);
    internal ModMetadata? Find(string uniqueID) => mods.FirstOrDefault(mod => mod.Manifest.UniqueID.Equals(uniqueID, StringComparison.OrdinalIgnoreCase));

    internal void OnPeerConnected(long playerId) {
        var peer = new Peer(playerId);
        peers.Add(peer);
        monitor.Log($"Player {playerId} connected.", LogLevel.Info);
        Events.RaisePeerConnected(peer);
    }

    internal void OnPeerDisconnected(long playerId) {
        var peer = peers.FirstOrDefault(peer => peer.PlayerID == playerId);
        if (peer is null)
            return;
        peers.Remove(peer);
        monitor.Log($"Player {playerId} disconnected.", LogLevel.Info);
        Events.RaisePeerDisconnected(peer);
    }

    private void RunCommand(string line) {
        // Split on spaces only, so a quoted argument with spaces becomes several words, unlike
        // SMAPI, which keeps it together.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0)
            return;
        if (!commands.TryGetValue(words[0], out var command)) {
            monitor.Log($"Unknown command '{words[0]}'; type 'help' for a list of available commands.", LogLevel.Error);
            return;
        }
        try { command.Callback(words[0], words[1..]); }
        catch (Exception exception) { monitor.Log($"The '{words[0]}' command failed:\n{exception}", LogLevel.Error); }
    }

    private void LoadMods() {
        string root = Path.Combine(Constants.GamePath, "Mods-v2");
        foreach (string path in ModFiles.EnumerateFiles(root, "manifest.json", SearchOption.AllDirectories)) {
            using var stream = ModFiles.OpenRead(path);
            mods.Add(new ModMetadata(Manifest.Read(stream), root, Path.GetDirectoryName(path)!));
        }
        foreach (var mod in mods.Where(mod => mod.Manifest.EntryDll is not null)) {
            try {
                string dll = mod.Manifest.EntryDll!;
                if (!Assemblies.TryGetValue(dll, out var assembly)) {
                    using var stream = ModFiles.OpenRead(Path.Combine(mod.DirectoryPath, dll));
                    Assemblies[dll] = assembly = Assembly.Load(((MemoryStream)stream).ToArray());
                }
                var instance = (Mod)Activator.CreateInstance(assembly.GetTypes().Single(type => type.IsSubclassOf(typeof(Mod)) && !type.IsAbstract))!;
                var modMonitor = new Monitor(mod.Manifest.Name, output);
                instance.Monitor = modMonitor;
                instance.ModManifest = mod.Manifest;
                instance.Helper = new ModHelper(this, mod, modMonitor);
                mod.Instance = instance;
            }
            catch (Exception exception) {
                monitor.Log($"{mod.Manifest.Name} couldn't be loaded:\n{exception}", LogLevel.Error);
            }
        }
        monitor.Log($"Loaded {mods.Count} mods:", LogLevel.Info);
        foreach (var mod in mods.OrderBy(mod => mod.Manifest.Name, StringComparer.OrdinalIgnoreCase))
            monitor.Log($"   {mod.Manifest.Name} {mod.Manifest.Version} by {mod.Manifest.Author}", LogLevel.Info);
        // Entry runs in the order the manifests were found, not sorted by dependencies as in
        // SMAPI.
        foreach (var mod in mods.Where(mod => mod.Instance is not null)) {
            try { mod.Instance!.Entry(mod.Instance.Helper); }
            catch (Exception exception) { monitor.Log($"{mod.Manifest.Name} failed in its Entry method:\n{exception}", LogLevel.Error); }
        }
    }

    private sealed record Peer(long PlayerID) : IMultiplayerPeer;
}
