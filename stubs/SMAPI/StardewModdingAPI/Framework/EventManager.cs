// Stand-in for SMAPI 4's event manager: raises each event to every handler, logging a handler's failure.
using StardewModdingAPI.Events;

namespace StardewModdingAPI.Framework;

#pragma warning disable CS0067 // the stand-in has no title screen or save cycle to raise ReturnedToTitle and Saved
internal sealed class EventManager : IModEvents, IGameLoopEvents, IMultiplayerEvents {
    private readonly IMonitor monitor;
    public EventManager(IMonitor monitor) => this.monitor = monitor;

    public IGameLoopEvents GameLoop => this;
    public IMultiplayerEvents Multiplayer => this;
    public event EventHandler<UpdateTickedEventArgs>? UpdateTicked;
    public event EventHandler<ReturnedToTitleEventArgs>? ReturnedToTitle;
    public event EventHandler<SavedEventArgs>? Saved;
    public event EventHandler<SaveLoadedEventArgs>? SaveLoaded;
    public event EventHandler<ModMessageReceivedEventArgs>? ModMessageReceived;
    public event EventHandler<PeerContextReceivedEventArgs>? PeerContextReceived;
    public event EventHandler<PeerConnectedEventArgs>? PeerConnected;
    public event EventHandler<PeerDisconnectedEventArgs>? PeerDisconnected;

    public void RaiseUpdateTicked() => Raise(UpdateTicked, new());
    public void RaiseSaveLoaded() => Raise(SaveLoaded, new());
    public void RaiseModMessageReceived(ModMessageReceivedEventArgs args) => Raise(ModMessageReceived, args);
    public void RaisePeerConnected(IMultiplayerPeer peer) {
        Raise(PeerContextReceived, new(peer));
        Raise(PeerConnected, new(peer));
    }
    public void RaisePeerDisconnected(IMultiplayerPeer peer) => Raise(PeerDisconnected, new(peer));

    private void Raise<TArgs>(EventHandler<TArgs>? handlers, TArgs args) {
        // Handlers run in subscription order; SMAPI also orders them by their EventPriority.
        foreach (var handler in handlers?.GetInvocationList().Cast<EventHandler<TArgs>>() ?? Enumerable.Empty<EventHandler<TArgs>>()) {
            try { handler(null, args); }
            catch (Exception exception) { monitor.Log($"A mod failed handling the {typeof(TArgs).Name[..^9]} event:\n{exception}", LogLevel.Error); }
        }
    }
}
