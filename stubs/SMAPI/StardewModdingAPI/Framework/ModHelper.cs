// Stand-in for SMAPI 4's per-mod helpers: commands, registry and APIs, data storage in ModData-v2, and multiplayer.
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using StardewModdingAPI.Events;
using StardewModdingAPI.Toolkit;

namespace StardewModdingAPI.Framework;

/// <summary>A loaded mod: its manifest, its place in the zip package, and its instance.</summary>
public sealed class ModMetadata : IModInfo {
    private object? api;
    private bool apiRead;
    public ModMetadata(Manifest manifest, string rootPath, string directoryPath) {
        Manifest = manifest;
        RootPath = rootPath;
        DirectoryPath = directoryPath;
    }
    public IManifest Manifest { get; }
    public string RootPath { get; }
    public string DirectoryPath { get; }
    internal Mod? Instance { get; set; }
    internal object? Api {
        get { if (!apiRead) { api = Instance?.GetApi(); apiRead = true; } return api; }
    }
}

internal sealed class ModHelper : IModHelper, ICommandHelper, IModRegistry, IDataHelper, IContentPackHelper, IMultiplayerHelper {
    private readonly SCore core;
    private readonly ModMetadata mod;
    private readonly IMonitor monitor;
    private readonly ModStorage storage;

    public ModHelper(SCore core, ModMetadata mod, IMonitor monitor) {
        this.core = core;
        this.mod = mod;
        this.monitor = monitor;
        storage = new ModStorage(mod.DirectoryPath);
    }

    public string DirectoryPath => mod.DirectoryPath;
    public IModEvents Events => core.Events;
    public ICommandHelper ConsoleCommands => this;
    public IModRegistry ModRegistry => this;
    public IDataHelper Data => this;
    public IContentPackHelper ContentPacks => this;
    public IMultiplayerHelper Multiplayer => this;

    public ICommandHelper Add(string name, string documentation, Action<string, string[]> callback) {
        core.AddCommand(name, documentation, callback);
        return this;
    }

    public string ModID => mod.Manifest.UniqueID;
    public IEnumerable<IModInfo> GetAll() => core.Mods;
    public bool IsLoaded(string uniqueID) => core.Find(uniqueID) is not null;

    public TInterface? GetApi<TInterface>(string uniqueID) where TInterface : class {
        object? api = core.Find(uniqueID)?.Api;
        if (api is null) {
            monitor.Log($"Can't get the API of {uniqueID}: the mod isn't loaded or has no API.", LogLevel.Error);
            return null;
        }
        if (api is TInterface direct)
            return direct;
        var methods = typeof(TInterface).GetMethods().Concat(typeof(TInterface).GetInterfaces().SelectMany(type => type.GetMethods()));
        foreach (var method in methods) {
            if (ApiProxy.Find(api, method) is null) {
                monitor.Log($"The API of {uniqueID} doesn't match {typeof(TInterface).Name}: it has no method {method.Name}.", LogLevel.Error);
                return null;
            }
        }
        var proxy = DispatchProxy.Create<TInterface, ApiProxy>();
        ((ApiProxy)(object)proxy).Target = api;
        return proxy;
    }

    /// <summary>
    /// Reads from ModData-v2/files and never from the package, while SMAPI's data helper reads from
    /// the mod's own folder.
    /// </summary>
    public TModel? ReadJsonFile<TModel>(string path) where TModel : class => storage.Read<TModel>(path, fromPackage: false);
    public void WriteJsonFile<TModel>(string path, TModel? data) where TModel : class => storage.Write(path, data);
    public IContentPack CreateFake(string directoryPath) => new ModStorage(directoryPath);

    public IMultiplayerPeer? GetConnectedPlayer(long id) => core.Peers.FirstOrDefault(peer => peer.PlayerID == id);
    public IEnumerable<IMultiplayerPeer> GetConnectedPlayers() => core.Peers;
    /// <summary>
    /// modIDs is never passed on, so nothing here limits delivery to the listed mods as SMAPI does.
    /// </summary>
    public void SendMessage<TMessage>(TMessage message, string messageType, string[]? modIDs = null, long[]? playerIDs = null)
        => core.Link?.Send(ModID, messageType, JsonSerializer.Serialize(message), playerIDs);
}

/// <summary>Forwards each call of a mod's API interface to the public method of the same name and parameters on another mod's API object.</summary>
public class ApiProxy : DispatchProxy {
    internal object Target = null!;

    internal static MethodInfo? Find(object target, MethodInfo method) =>
        target.GetType().GetMethod(method.Name, BindingFlags.Public | BindingFlags.Instance, null, method.GetParameters().Select(parameter => parameter.ParameterType).ToArray(), null);

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) {
        try { return Find(Target, targetMethod!)!.Invoke(Target, args); }
        catch (TargetInvocationException exception) when (exception.InnerException is not null) {
            ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            throw;
        }
    }
}

/// <summary>A mod's files in ModData-v2/files/&lt;folder&gt;, over the read-only files of its zip package; a removed file moves to ModData-v2/deleted/&lt;folder&gt;.</summary>
internal sealed class ModStorage : IContentPack {
    private readonly string packagePath;
    private readonly string folder;

    public ModStorage(string packagePath) {
        this.packagePath = packagePath;
        folder = Path.GetFileName(packagePath.TrimEnd(Path.DirectorySeparatorChar));
    }

    private string StoragePath(string kind, string path) => Path.Combine(Constants.ModDataPath, kind, folder, path);
    private bool InPackage(string path) => ModFiles.IsArchivePath(packagePath) && ModFiles.EnumerateFiles(packagePath, Path.GetFileName(path), SearchOption.AllDirectories).Contains(Path.GetFullPath(Path.Combine(packagePath, path)));

    public bool HasFile(string path) => File.Exists(StoragePath("files", path)) || InPackage(path);
    public TModel? ReadJsonFile<TModel>(string path) where TModel : class => Read<TModel>(path, fromPackage: true);
    public void WriteJsonFile<TModel>(string path, TModel? data) where TModel : class => Write(path, data);

    public TModel? Read<TModel>(string path, bool fromPackage) where TModel : class {
        if (File.Exists(StoragePath("files", path))) {
            using var file = File.OpenRead(StoragePath("files", path));
            return JsonSerializer.Deserialize<TModel>(file);
        }
        if (!fromPackage || !InPackage(path))
            return null;
        using var stream = ModFiles.OpenRead(Path.Combine(packagePath, path));
        return JsonSerializer.Deserialize<TModel>(stream);
    }

    public void Write<TModel>(string path, TModel? data) where TModel : class {
        string target = StoragePath("files", path);
        if (data is not null) {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(target, JsonSerializer.Serialize(data));
        }
        else if (File.Exists(target)) {
            string deleted = StoragePath("deleted", path);
            Directory.CreateDirectory(Path.GetDirectoryName(deleted)!);
            File.Move(target, deleted, overwrite: true);
        }
    }
}
