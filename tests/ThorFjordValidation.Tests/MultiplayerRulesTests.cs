/*
 * Unit tests for the multiplayer rule types: the build digest, the step barrier, the probe inbox,
 * the busy tracker, the fixture stack increment and the inventory replication checks. Each test
 * feeds in hand-made packets or chests and checks which inputs are accepted or refused. Packet
 * fills the fields shared by these cases, so each call names only what it varies.
 */
using System.Text;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Objects;
using ThorFjord.Multiplayer;

namespace ThorFjordValidation.Tests;

public class MultiplayerRulesTests
{
    [Fact]
    public void Build_digest_is_order_independent_and_refuses_colliding_or_unportable_paths()
    {
        static MultiplayerBuildDigest.Input File(string path, string text) => new(path, () => new MemoryStream(Encoding.UTF8.GetBytes(text)));
        string digest = MultiplayerBuildDigest.Compute([File("A/manifest.json", "a"), File("B/mod.dll", "b")], ["A=1.0.0", "B=1.0.0"]);

        // Reordering both the files and the versions keeps the digest, while a changed file body
        // or a changed version changes it.
        Assert.Equal(digest, MultiplayerBuildDigest.Compute([File("B/mod.dll", "b"), File("A/manifest.json", "a")], ["B=1.0.0", "A=1.0.0"]));
        Assert.NotEqual(digest, MultiplayerBuildDigest.Compute([File("A/manifest.json", "a"), File("B/mod.dll", "changed")], ["A=1.0.0", "B=1.0.0"]));
        Assert.NotEqual(digest, MultiplayerBuildDigest.Compute([File("A/manifest.json", "a"), File("B/mod.dll", "b")], ["A=1.0.0", "B=1.0.1"]));
        // Paths that differ only in case collide and are refused, as are backslashes and a version
        // list with no files.
        Assert.Throws<InvalidOperationException>(() => MultiplayerBuildDigest.Compute([File("A/x.json", "a"), File("a/X.json", "b")], []));
        Assert.Throws<InvalidOperationException>(() => MultiplayerBuildDigest.Compute([File("A\\x.json", "a")], []));
        Assert.Throws<InvalidOperationException>(() => MultiplayerBuildDigest.Compute([], ["A=1.0.0"]));
        // Parent steps, rooted paths, empty segments, dot segments and blank paths are all
        // expected to fail.
        foreach (string path in new[] { "../x.json", "/x.json", "A//x.json", "A/./x.json", " " })
            Assert.Throws<InvalidOperationException>(() => MultiplayerBuildDigest.PortablePath(path));
        // The version is expected from the type's DistributionVersion, here 4.1; object has none,
        // so the call throws.
        Assert.Equal("4.1", MultiplayerBuildDigest.DistributionVersion(typeof(VersionedConstants)));
        Assert.Throws<InvalidOperationException>(() => MultiplayerBuildDigest.DistributionVersion(typeof(object)));
    }

    [Fact]
    public void Barrier_takes_one_reply_per_participant_for_the_current_step()
    {
        // Participants 1 and 2; after one Advance the barrier takes step 1 replies, which is the
        // default step of Packet.
        var barrier = new MultiplayerBarrier("run", "save", [1, 2]);
        barrier.Advance();

        // Refused: a wrong step, a probe instead of a reply, another run id, and a sender who is
        // not a participant.
        Assert.False(barrier.Accept(1, Packet("reply", step: 2)));
        Assert.False(barrier.Accept(1, Packet("probe")));
        Assert.False(barrier.Accept(1, Packet("reply", run: "other")));
        Assert.False(barrier.Accept(3, Packet("reply")));
        Assert.True(barrier.Accept(1, Packet("reply")));
        // A second reply from the same participant is refused, and the barrier is complete only
        // once both participants have replied.
        Assert.False(barrier.Accept(1, Packet("reply")));
        Assert.False(barrier.Complete);
        Assert.True(barrier.Accept(2, Packet("reply")));
        Assert.True(barrier.Complete);

        // Advancing clears the replies and the completion for the next step.
        barrier.Advance();
        Assert.False(barrier.Complete);
        Assert.Empty(barrier.Replies);
    }

    [Fact]
    public void Inbox_takes_only_the_hosts_probes_for_its_nonce_in_segment_and_step_order()
    {
        var inbox = new MultiplayerInbox("nonce", "save", hostId: 1);

        // Refused: sender 2 is not the host, a different nonce, a reply instead of a probe, and
        // step 2 before step 1.
        Assert.False(inbox.Accept(2, Packet("probe", step: 1, segment: 1)));
        Assert.False(inbox.Accept(1, Packet("probe", step: 1, segment: 1, nonce: "other")));
        Assert.False(inbox.Accept(1, Packet("reply", step: 1, segment: 1)));
        Assert.False(inbox.Accept(1, Packet("probe", step: 2, segment: 1)));
        Assert.True(inbox.Accept(1, Packet("probe", step: 1, segment: 1)));
        // Within a segment each step is taken once and in order, so repeating step 1 or skipping
        // to step 3 is refused.
        Assert.False(inbox.Accept(1, Packet("probe", step: 1, segment: 1)));
        Assert.False(inbox.Accept(1, Packet("probe", step: 3, segment: 1)));
        Assert.True(inbox.Accept(1, Packet("probe", step: 2, segment: 1)));
        // A new segment must begin at step 1. Once segment 2 is taken, segment 1 is refused, and
        // segment 2 keeps the run id "next" it began with.
        Assert.False(inbox.Accept(1, Packet("probe", step: 2, segment: 2, run: "next")));
        Assert.True(inbox.Accept(1, Packet("probe", step: 1, segment: 2, run: "next")));
        Assert.False(inbox.Accept(1, Packet("probe", step: 3, segment: 1)));
        Assert.False(inbox.Accept(1, Packet("probe", step: 2, segment: 2, run: "run")));
    }

    [Fact]
    public void Busy_tracker_takes_newer_activity_with_the_peers_nonce_and_forgets_it_after_five_seconds()
    {
        var now = DateTimeOffset.UnixEpoch;
        var tracker = new MultiplayerBusyTracker("run", "save", 3, new Dictionary<long, string> { [2] = "n2" });
        MultiplayerPacket Activity(string reason, string sequence, string nonce = "n2") =>
            Packet("activity", step: 3, nonce: nonce, values: new() { ["reason"] = reason, ["sequence"] = sequence });

        // Activity counts as busy up to five seconds after its time, but not at six seconds and
        // not before its time.
        Assert.True(tracker.Accept(2, Activity("event", "1"), now));
        Assert.True(tracker.IsBusy(2, now.AddSeconds(5)));
        Assert.False(tracker.IsBusy(2, now.AddSeconds(6)));
        Assert.False(tracker.IsBusy(2, now.AddSeconds(-1)));
        // Refused: a repeated sequence 1, the non-numeric sequence x, the reason dance, another
        // nonce, and peer 3, which has no nonce.
        Assert.False(tracker.Accept(2, Activity("none", "1"), now));
        Assert.False(tracker.Accept(2, Activity("none", "x"), now));
        Assert.False(tracker.Accept(2, Activity("dance", "2"), now));
        Assert.False(tracker.Accept(2, Activity("menu", "2", nonce: "other"), now));
        Assert.False(tracker.Accept(3, Activity("menu", "2"), now));
        // An activity with reason none and a newer sequence clears the busy state at once.
        Assert.True(tracker.Accept(2, Activity("none", "2"), now));
        Assert.False(tracker.IsBusy(2, now));
    }

    [Fact]
    public void Fixture_increment_needs_the_held_mutex_settled_items_and_exactly_one_stack()
    {
        Game1.loadForNewGame(1, 1, 1);
        var chest = new Chest(true, Vector2.Zero);
        chest.Items.Add(ItemRegistry.Create("(O)388", 100));
        // Without the chest mutex held, and for a null chest, the increment throws instead of
        // returning false.
        Assert.Throws<InvalidOperationException>(() => FixtureInventoryIncrement.TryIncrement(chest, out _, out _));
        Assert.Throws<InvalidOperationException>(() => FixtureInventoryIncrement.TryIncrement(null, out _, out _));

        chest.GetMutex().RequestLock();
        chest.netItems.NeedsTick = true;
        // With the lock held but the items still waiting for a tick, it returns false, reports
        // before as -1 and leaves the stack at 100.
        Assert.False(FixtureInventoryIncrement.TryIncrement(chest, out int before, out _));
        Assert.Equal((-1, 100), (before, chest.Items[0].Stack));

        chest.netItems.NeedsTick = false;
        // Once settled it adds one: before is 100, after is 101, and the chest holds 101.
        Assert.True(FixtureInventoryIncrement.TryIncrement(chest, out before, out int after));
        Assert.Equal((100, 101, 101), (before, after, chest.Items[0].Stack));

        chest.Items.Add(ItemRegistry.Create("(O)390"));
        // A second stack in the chest makes the increment throw, since it needs exactly one stack.
        Assert.Throws<InvalidOperationException>(() => FixtureInventoryIncrement.TryIncrement(chest, out _, out _));
    }

    [Fact]
    public void Inventory_replication_waits_for_every_field_the_inventory_depends_on()
    {
        Game1.loadForNewGame(1, 1, 1);
        var chest = new Chest(true, Vector2.Zero);
        chest.Items.Add(ItemRegistry.Create("(O)388"));
        // A chest whose fields are settled counts as settled; null, whether typed as a chest or as
        // an item list, does not.
        Assert.True(InventoryReplication.IsSettled(chest));
        Assert.False(InventoryReplication.IsSettled((Chest?)null));
        Assert.False(InventoryReplication.IsSettled((IEnumerable<Item>?)null));

        // A pending tick on one item, or a pending child tick on the list, keeps the list
        // unsettled.
        chest.Items[0].NetFields.NeedsTick = true;
        Assert.False(InventoryReplication.IsSettled(chest.Items));
        chest.Items[0].NetFields.NeedsTick = false;
        chest.Items.NetFields.ChildNeedsTick = true;
        Assert.False(InventoryReplication.IsSettled(chest.Items));
        chest.Items.NetFields.ChildNeedsTick = false;

        // A Junimo chest also waits on the team's global inventories, and a mini shipping bin
        // waits on its separate wallet items and its global inventory id.
        chest.specialChestType.Value = Chest.SpecialChestTypes.JunimoChest;
        Game1.player.team.globalInventories.NeedsTick = true;
        Assert.False(InventoryReplication.IsSettled(chest));
        Game1.player.team.globalInventories.NeedsTick = false;
        Assert.True(InventoryReplication.IsSettled(chest));

        chest.specialChestType.Value = Chest.SpecialChestTypes.MiniShippingBin;
        chest.separateWalletItems.NeedsTick = true;
        Assert.False(InventoryReplication.IsSettled(chest));
        chest.separateWalletItems.NeedsTick = false;
        chest.globalInventoryId.ChildNeedsTick = true;
        Assert.False(InventoryReplication.IsSettled(chest));
    }

    private static MultiplayerPacket Packet(string kind, int step = 1, int segment = 0, string run = "run", string nonce = "nonce", Dictionary<string, string>? values = null) =>
        new() { Kind = kind, RunId = run, SaveId = "save", Nonce = nonce, Step = step, Segment = segment, Values = values ?? new() };

    private static class VersionedConstants
    {
        public static string DistributionVersion = "4.1";
    }
}
