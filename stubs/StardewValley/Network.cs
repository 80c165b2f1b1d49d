// Stand-in for Stardew Valley 1.6's NetMutex: a lock that one farmer holds at a time.
namespace StardewValley.Network;

public class NetMutex : Netcode.NetFields {
    private long? owner;
    public bool IsLocked() => owner is not null;
    public bool IsLockHeld() => owner is not null && owner == Game1.player?.UniqueMultiplayerID;
    public void RequestLock(Action? acquired = null, Action? failed = null) {
        if (owner is not null && !IsLockHeld()) { failed?.Invoke(); return; }
        owner = Game1.player?.UniqueMultiplayerID;
        acquired?.Invoke();
    }
    public void ReleaseLock() { if (IsLockHeld()) owner = null; }
    public void Update(GameLocation? location) { }
}
