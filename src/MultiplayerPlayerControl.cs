/*
 * Reports whether the game is inside or around any event, and captures the same flags plus the
 * active menu as strings for diagnostics.
 */
using System.Collections.Generic;
using StardewValley;

namespace ThorFjordValidation;

internal static class MultiplayerPlayerControl {
    /// <summary>
    /// Treats event teardown, a farm event, a forced remote warp and queued remote events as
    /// active, not only a running event.
    /// </summary>
    internal static bool HasActiveEvent =>
        Game1.eventUp ||
        Game1.eventOver ||
        Game1.currentLocation?.currentEvent is not null ||
        Game1.farmEvent is not null ||
        Game1.warpingForForcedRemoteEvent ||
        Game1.remoteEventQueue?.Count > 0;

    internal static Dictionary<string, string> Describe() => new() {
        ["EventUp"] = Game1.eventUp.ToString(), ["EventOver"] = Game1.eventOver.ToString(),
        ["CurrentEventId"] = Game1.currentLocation?.currentEvent?.id ?? "(none)",
        ["CurrentEventType"] = Game1.currentLocation?.currentEvent?.GetType().FullName ?? "(none)",
        ["FarmEventType"] = Game1.farmEvent?.GetType().FullName ?? "(none)",
        ["ForcedRemoteEventWarp"] = Game1.warpingForForcedRemoteEvent.ToString(),
        ["QueuedRemoteEvents"] = (Game1.remoteEventQueue?.Count ?? 0).ToString(),
        ["ActiveMenuType"] = Game1.activeClickableMenu?.GetType().FullName ?? "(none)"
    };
}
