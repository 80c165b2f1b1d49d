// Stand-in for SMAPI 4's events: the game-loop and multiplayer events the mod subscribes to.
using System.Text.Json;

namespace StardewModdingAPI.Events {
    public class UpdateTickedEventArgs : EventArgs { }
    public class ReturnedToTitleEventArgs : EventArgs { }
    public class SavedEventArgs : EventArgs { }
    public class SaveLoadedEventArgs : EventArgs { }

    public class PeerEventArgs : EventArgs {
        public PeerEventArgs(IMultiplayerPeer peer) => Peer = peer;
        public IMultiplayerPeer Peer { get; }
    }
    public class PeerContextReceivedEventArgs : PeerEventArgs { public PeerContextReceivedEventArgs(IMultiplayerPeer peer) : base(peer) { } }
    public class PeerConnectedEventArgs : PeerEventArgs { public PeerConnectedEventArgs(IMultiplayerPeer peer) : base(peer) { } }
    public class PeerDisconnectedEventArgs : PeerEventArgs { public PeerDisconnectedEventArgs(IMultiplayerPeer peer) : base(peer) { } }

    public class ModMessageReceivedEventArgs : EventArgs {
        private readonly string json;
        public ModMessageReceivedEventArgs(long fromPlayerID, string fromModID, string type, string json) {
            FromPlayerID = fromPlayerID;
            FromModID = fromModID;
            Type = type;
            this.json = json;
        }
        public long FromPlayerID { get; }
        public string FromModID { get; }
        public string Type { get; }
        /// <summary>
        /// Read with System.Text.Json, whose defaults (case-sensitive names, public fields skipped)
        /// differ from the Json.NET settings SMAPI uses.
        /// </summary>
        public TModel? ReadAs<TModel>() => JsonSerializer.Deserialize<TModel>(json);
    }

    public interface IGameLoopEvents {
        event EventHandler<UpdateTickedEventArgs> UpdateTicked;
        event EventHandler<ReturnedToTitleEventArgs> ReturnedToTitle;
        event EventHandler<SavedEventArgs> Saved;
        event EventHandler<SaveLoadedEventArgs> SaveLoaded;
    }

    public interface IMultiplayerEvents {
        event EventHandler<ModMessageReceivedEventArgs> ModMessageReceived;
        event EventHandler<PeerContextReceivedEventArgs> PeerContextReceived;
        event EventHandler<PeerConnectedEventArgs> PeerConnected;
        event EventHandler<PeerDisconnectedEventArgs> PeerDisconnected;
    }

    public interface IModEvents {
        IGameLoopEvents GameLoop { get; }
        IMultiplayerEvents Multiplayer { get; }
    }
}
