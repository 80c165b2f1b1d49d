/*
 * Adds exactly one item to a fixture chest's single stack, but only while the caller holds the
 * chest's mutex and its replicated items have no pending network ticks.
 */
using StardewValley;
using StardewValley.Objects;
using System;
using ThorFjord.Multiplayer;

namespace ThorFjordValidation;

internal static class FixtureInventoryIncrement {
    internal static bool TryIncrement(Chest? chest, out int before, out int after) {
        before = after = -1;
        if (chest is null || !chest.GetMutex().IsLockHeld())
            throw new InvalidOperationException("The inventory fixture increment requires its held native mutex.");
        // Returns false with both outputs left at -1, so the caller can try again on a later tick
        // once replication settles.
        if (!InventoryReplication.IsSettled(chest.netItems))
            return false;
        if (chest.Items.Count != 1 || chest.Items[0] is null)
            throw new InvalidOperationException("The inventory fixture must contain exactly one item stack.");

        before = chest.Items[0].Stack;
        chest.Items[0].Stack = checked(before + 1);
        after = chest.Items[0].Stack;
        if (after != before + 1)
            throw new InvalidOperationException("The inventory fixture stack did not accept exactly one item.");
        return true;
    }
}
