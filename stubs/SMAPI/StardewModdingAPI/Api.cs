// Stand-in for SMAPI 4's public mod API: the members the mod and the stand-in mods call.
using StardewModdingAPI.Events;
using StardewValley;

namespace StardewModdingAPI {
    public enum LogLevel { Trace, Debug, Info, Warn, Error, Alert }

    public interface IMonitor {
        void Log(string message, LogLevel level = LogLevel.Trace);
    }

    public interface ISemanticVersion { }

    public sealed class SemanticVersion : ISemanticVersion {
        private readonly string version;
        /// <summary>
        /// The string is kept as given, while SMAPI's SemanticVersion parses it and throws a
        /// FormatException on a malformed version.
        /// </summary>
        public SemanticVersion(string version) => this.version = version;
        public override string ToString() => version;
    }

    public interface IManifest {
        string Name { get; }
        string Author { get; }
        ISemanticVersion Version { get; }
        string UniqueID { get; }
        string? EntryDll { get; }
    }

    public interface IModInfo {
        IManifest Manifest { get; }
    }

    public interface IModRegistry {
        string ModID { get; }
        IEnumerable<IModInfo> GetAll();
        bool IsLoaded(string uniqueID);
        TInterface? GetApi<TInterface>(string uniqueID) where TInterface : class;
    }

    public interface ICommandHelper {
        ICommandHelper Add(string name, string documentation, Action<string, string[]> callback);
    }

    public interface IDataHelper {
        TModel? ReadJsonFile<TModel>(string path) where TModel : class;
        void WriteJsonFile<TModel>(string path, TModel? data) where TModel : class;
    }

    public interface IContentPack {
        bool HasFile(string path);
        TModel? ReadJsonFile<TModel>(string path) where TModel : class;
        void WriteJsonFile<TModel>(string path, TModel? data) where TModel : class;
    }

    public interface IContentPackHelper {
        IContentPack CreateFake(string directoryPath);
    }

    public interface IMultiplayerPeer {
        long PlayerID { get; }
    }

    public interface IMultiplayerHelper {
        IMultiplayerPeer? GetConnectedPlayer(long id);
        IEnumerable<IMultiplayerPeer> GetConnectedPlayers();
        void SendMessage<TMessage>(TMessage message, string messageType, string[]? modIDs = null, long[]? playerIDs = null);
    }

    public interface IModHelper {
        string DirectoryPath { get; }
        IModEvents Events { get; }
        ICommandHelper ConsoleCommands { get; }
        IModRegistry ModRegistry { get; }
        IDataHelper Data { get; }
        IContentPackHelper ContentPacks { get; }
        IMultiplayerHelper Multiplayer { get; }
    }

    public abstract class Mod {
        public IModHelper Helper { get; internal set; } = null!;
        public IMonitor Monitor { get; internal set; } = null!;
        public IManifest ModManifest { get; internal set; } = null!;
        public abstract void Entry(IModHelper helper);
        public virtual object? GetApi() => null;
    }

    public static class Context {
        public static bool IsWorldReady { get; internal set; }
        public static bool IsMultiplayer { get; internal set; }
        public static bool IsMainPlayer => IsWorldReady && Game1.player.UniqueMultiplayerID == Game1.MasterPlayer.UniqueMultiplayerID;
        /// <summary>
        /// Always 0 here, unlike SMAPI, where each split-screen player has its own screen ID.
        /// </summary>
        public static int ScreenId => 0;
    }

    public static class Constants {
        public static string DistributionVersion = "4.1.10-thorfjord.2";
        public static ISemanticVersion ApiVersion { get; } = new SemanticVersion("4.1.10");
        public static string GamePath { get; internal set; } = AppContext.BaseDirectory;
        /// <summary>
        /// Kept beside the game folder, unlike SMAPI, where DataPath is the game's app-data folder.
        /// </summary>
        public static string DataPath => Path.Combine(GamePath, "StardewValley-v2");
        public static string ModDataPath => Path.Combine(GamePath, "ModData-v2");
        public static string? SaveFolderName => Context.IsWorldReady ? $"Thor_{Game1.uniqueIDForThisGame}" : null;
        public static string? CurrentSavePath => SaveFolderName is null ? null : Path.Combine(DataPath, "Saves", SaveFolderName);
    }
}

namespace StardewModdingAPI.Utilities {
    /// <summary>
    /// One value is shared by all screens, unlike SMAPI's PerScreen, which keeps a separate value
    /// for each screen.
    /// </summary>
    public sealed class PerScreen<T> {
        private readonly Func<T> create;
        private bool created;
        private T value = default!;
        public PerScreen(Func<T> createNewState) => create = createNewState;
        public T Value {
            get { if (!created) { value = create(); created = true; } return value; }
            set { this.value = value; created = true; }
        }
    }
}
