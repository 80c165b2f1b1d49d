/*
 * Decides whether chest inventories and their related team state have finished network
 * replication. A field counts as settled only when neither it nor any child still needs a tick.
 */
using Netcode;
using StardewValley;
using StardewValley.Objects;
using System.Collections.Generic;

namespace ThorFjord.Multiplayer;

internal static class InventoryReplication {
    internal static bool IsSettled(INetSerializable? fields) =>
        fields is not null && !fields.NeedsTick && !fields.ChildNeedsTick;

    internal static bool IsSettled(Chest? chest) {
        if (chest is null || !IsSettled(chest.netItems) || !IsSettled(chest.specialChestType) ||
            !IsSettled(chest.globalInventoryId))
            return false;

        var global = chest.GlobalInventoryId;
        // A Junimo chest without its own global ID is checked against the shared JunimoChests
        // inventory.
        if (global is null && chest.SpecialChestType == Chest.SpecialChestTypes.JunimoChest)
            global = "JunimoChests";
        if (global is not null)
            return Game1.player?.team is { } team && IsSettled(team.globalInventories);

        // Mini shipping bins also depend on the team's separate-wallet flag and on the chest's
        // per-wallet items.
        if (chest.SpecialChestType == Chest.SpecialChestTypes.MiniShippingBin)
            return Game1.player?.team is { } team && IsSettled(team.useSeparateWallets) && IsSettled(chest.separateWalletItems);
        return true;
    }

    internal static bool IsSettled(IEnumerable<Item>? items) {
        if (items is null)
            return false;

        if (items is INetObject<NetFields> netItem && !IsSettled(netItem.NetFields))
            return false;
        if (items is INetSerializable serializable && !IsSettled(serializable))
            return false;

        // Null slots are skipped; any non-null item with pending net fields makes the whole
        // collection unsettled.
        foreach (var item in items)
            if (item is not null && !IsSettled(item.NetFields))
                return false;
        return true;
    }
}
