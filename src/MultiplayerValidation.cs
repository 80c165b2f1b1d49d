/*
 * Runs a staged co-op validation for Stardew Valley through SMAPI. The host and each farmhand arm
 * it with a console command and trade hello packets carrying a per-process nonce. The host then
 * places tokened test chests and paired stables, queues probes and sends them one barrier step at
 * a time, while every player runs each probe locally and replies. The run passes through four
 * segments (connected, overnight, reconnect, reload), and each segment starts only after the
 * players perform the matching lifecycle step, which the save, load, title and peer event handlers
 * record in shared fields. Update must run every tick: it pumps native chest mutexes, holds the
 * deadline while events or menus are open, and fails the run on a timeout, an identity change or
 * any thrown exception.
 */
using System.Globalization;
using System.Text.Json;
using Netcode;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Characters;
using StardewValley.Menus;
using StardewValley.Network;
using StardewValley.Objects;
using ThorFjord.Multiplayer;

namespace ThorFjordValidation;

/// <summary>
/// Host and farmhand roles share this one set of fields; each method picks its branch through
/// Context.IsMainPlayer or playerId==hostId at call time.
/// </summary>
internal sealed class MultiplayerValidation
{
    private readonly IModHelper helper;
    private readonly IMonitor monitor;
    /// <summary>
    /// When supplied, this clock replaces DateTimeOffset.UtcNow for every deadline, pause and
    /// activity timer read through Now.
    /// </summary>
    private readonly Func<DateTimeOffset>? clock;
    /// <summary>
    /// Message type tag used both when sending and when filtering received messages; packets with
    /// any other type are ignored.
    /// </summary>
    private const string MessageType = "MultiplayerValidation.v1";
    /// <summary>
    /// modData key on fixture chests that holds a fresh token for each chest; probes find chests by
    /// this token, so a replaced chest on the same tile does not match.
    /// </summary>
    private const string FixtureKey = "garnovex.ThorFjordValidation/MultiplayerFixture";
    /// <summary>
    /// modData key the host writes during a marker probe; farmhands pass once this value appears on
    /// their replica of the chest.
    /// </summary>
    private const string MarkerKey = "garnovex.ThorFjordValidation/ReplicationMarker";
    /// <summary>
    /// Host side: the latest hello packet for each farmhand id. Its Nonce addresses every probe and
    /// status sent to that peer, and its keys decide when the cohort counts as enrolled.
    /// </summary>
    private readonly Dictionary<long, MultiplayerPacket> readyPeers = new();
    /// <summary>
    /// Host side: farmhands whose activity or reply has already been accepted; a failure packet
    /// with an empty run id is honoured only from a peer not yet in this set during the first
    /// segment.
    /// </summary>
    private readonly HashSet<long> observedRunningPeers = new();
    /// <summary>
    /// One entry per fixture chest placed by SetupFixtures, in placement order; StartSegment builds
    /// every segment's probe list from it.
    /// </summary>
    private readonly List<Fixture> fixtures = new();
    /// <summary>
    /// One paired-stable horse per participant; each fixture location gets a horse-route probe for
    /// every horse whose main farm or Homestead is that location.
    /// </summary>
    private readonly List<HorseFixture> horseFixtures = new();
    /// <summary>
    /// Saved Homestead, home and cave names per participant, captured at setup and checked again
    /// after the host reloads.
    /// </summary>
    private readonly Dictionary<long, OwnedHomeIdentity> ownedHomes = new();
    /// <summary>
    /// Probes of the current segment, dequeued one per barrier step by UpdateHost.
    /// </summary>
    private readonly Queue<MultiplayerPacket> probes = new();
    /// <summary>
    /// Rows for the JSON report: one per accepted reply, failure or offline-home proof.
    /// </summary>
    private readonly List<Dictionary<string, string>> results = new();
    /// <summary>
    /// Lifecycle gates in pass order; each turns PASSED when its segment finishes, and the host
    /// copies them to farmhands in status packets.
    /// </summary>
    private readonly Dictionary<string, string> gates = new(StringComparer.Ordinal) { ["connected-probes"]="PENDING", ["overnight-save"]="PENDING", ["disconnect-reconnect"]="PENDING", ["offline-home-reload"]="PENDING", ["title-reload"]="PENDING" };
    /// <summary>
    /// Host side: collects replies for the current step from the host and the cohort; a new barrier
    /// is made for each segment.
    /// </summary>
    private MultiplayerBarrier? barrier;
    /// <summary>
    /// Activity trackers, rebuilt for each probe step: busyPeers (host) follows the farmhands,
    /// hostActivity (farmhand) follows the host.
    /// </summary>
    private MultiplayerBusyTracker? busyPeers, hostActivity;
    /// <summary>
    /// Farmhand side: checks incoming probe packets against this process's nonce, save and host.
    /// </summary>
    private MultiplayerInbox? inbox;
    /// <summary>
    /// The probe this player is executing locally, on host and farmhand alike.
    /// </summary>
    private MultiplayerPacket? active;
    /// <summary>
    /// nonce is regenerated on confirm and on every return to title; run is a fresh id for each
    /// segment; state names the run's phase, and IsActive treats IDLE, PASSED, FAILED and ABORTED
    /// as stopped.
    /// </summary>
    private string nonce="", save="", run="", build="", state="IDLE", reportPath="";
    private long playerId, hostId;
    /// <summary>
    /// Sorted farmhand ids, fixed when the first segment starts; the host is excluded, so the
    /// participants are the cohort plus playerId.
    /// </summary>
    private long[] cohort = Array.Empty<long>();
    private readonly HashSet<long> disconnected = new();
    /// <summary>
    /// segment counts the segments started, 1 to 4; observedInventoryTotal stays -1 until a probe
    /// has summed the chest.
    /// </summary>
    private int segment, observedInventoryTotal = -1;
    /// <summary>
    /// deadline is the absolute timeout checked every tick and pushed forward while paused;
    /// nextHello and nextTicker throttle hello resends to every 2 seconds and status logging to
    /// every 15 seconds.
    /// </summary>
    private DateTimeOffset deadline, nextHello, nextTicker;
    /// <summary>
    /// localTicks counts settled, unpaused ticks of the current probe and drives the 30, 60 and 180
    /// tick waits; incrementDay pins the increment probe to one game day;
    /// incrementLeaseAcquisitions counts the lock grants during it.
    /// </summary>
    private int localTicks, startDay, incrementDay, incrementLeaseAcquisitions;
    /// <summary>
    /// Per-probe flags reset by BeginLocal; heldByUs turns true only after a lock request is
    /// granted and stays true until ReleaseHeld.
    /// </summary>
    private bool inventorySettled, localStarted, localDone, requestPending, incremented, heldByUs, sawDisconnect;
    /// <summary>
    /// Set once the run has survived a return to title; the reload gate and the offline-home check
    /// both require it.
    /// </summary>
    private bool sawTitle;
    /// <summary>
    /// heldChest is the chest whose lock this player requested or holds; activeMutexChest is the
    /// chest whose mutex Update pumps every tick.
    /// </summary>
    private Chest? heldChest, activeMutexChest;
    private GameLocation? heldLocation, activeMutexLocation;
    /// <summary>
    /// Farmer captured by BeginLocal; UpdateLocal throws if Game1.player becomes a different
    /// object.
    /// </summary>
    private Farmer? requestPlayer;
    /// <summary>
    /// Where the player stood when confirming; RestorePosition warps back here when the run ends.
    /// </summary>
    private string originalLocation = "";
    private Vector2 originalTile;
    /// <summary>
    /// Host side: the probe waiting on the barrier, or null between steps.
    /// </summary>
    private MultiplayerPacket? hostProbe;
    /// <summary>
    /// Split-screen id that ran confirm; any other screen invalidates the run.
    /// </summary>
    private int consentScreen;
    /// <summary>
    /// driverPausedThisTick mirrors Update's argument; shippingRequested is set once a shipping
    /// probe has opened the bin and cleared when it closes.
    /// </summary>
    private bool driverPausedThisTick, shippingRequested;
    /// <summary>
    /// The menu that was open right after the shipping open call; while a request is pending, this
    /// same menu does not count as busy.
    /// </summary>
    private object? shippingWaitingMenu;
    /// <summary>
    /// Pause bookkeeping for UpdateControlWait: the last update time, the next forced activity
    /// send, the first busy moment of this probe, whether the paused message is showing, the
    /// activity sequence, the last reported reason and the paused seconds so far.
    /// </summary>
    private DateTimeOffset controlUpdatedAt, nextActivity;
    private DateTimeOffset? firstBusyAt;
    private bool controlPaused;
    private long activitySequence;
    private string lastActivityReason = "";
    private double pausedSeconds;
    /// <summary>
    /// Set by OnSaved once a save lands on a later day while the run waits overnight.
    /// </summary>
    private bool overnightSaved;
    /// <summary>
    /// The offline-home check is pending after the host reloads and passes once every saved home
    /// matches.
    /// </summary>
    private bool offlineHomeCheckPending, offlineHomeCheckPassed;
    /// <summary>
    /// Farmhands that connected during the reload wait before the offline-home check passed; any
    /// entry fails that check.
    /// </summary>
    private readonly HashSet<long> earlyReloadPeers = new();
    /// <summary>
    /// segmentKind names the running segment; terminalError holds the final failure text;
    /// localWarpTarget is where this player was last sent.
    /// </summary>
    private string segmentKind = "", terminalError = "", localWarpTarget = "";
    private Vector2 localWarpTile;
    /// <summary>
    /// Progress snapshot frozen when the run ends, so later reports show the moment of failure;
    /// hostProgress holds the host's snapshot from a failure status, with its prefix removed.
    /// </summary>
    private Dictionary<string, string>? terminalProgress;
    private Dictionary<string, string> hostProgress = new(StringComparer.Ordinal);
    private DateTimeOffset Now => clock?.Invoke() ?? DateTimeOffset.UtcNow;
    public MultiplayerValidation(IModHelper helper, IMonitor monitor, Func<DateTimeOffset>? clock = null) { this.helper=helper; this.monitor=monitor; this.clock=clock; }
    internal string State => state;
    /// <summary>
    /// A run counts as active in every state except idle and the three end states.
    /// </summary>
    public bool IsActive => state is not ("IDLE" or "PASSED" or "FAILED" or "ABORTED");
    /// <summary>
    /// Returns the nonce only while a run is active on the same save, local player, host and screen
    /// that confirmed; it is null whenever any of these differs.
    /// </summary>
    internal string? CutsceneAuthorization => IsActive && Context.IsWorldReady && Game1.uniqueIDForThisGame.ToString()==save && Game1.player.UniqueMultiplayerID==playerId && Game1.MasterPlayer.UniqueMultiplayerID==hostId && Context.ScreenId==consentScreen ? nonce : null;
    /// <summary>
    /// A farmhand that still has authorization tells the host first, so both sides end; the local
    /// Fail runs on every role.
    /// </summary>
    internal void FailCutsceneDriver(string message)
    {
        if (!IsActive) return;
        if (!Context.IsMainPlayer && CutsceneAuthorization is not null) Send(new() { Kind="failure", SaveId=save, RunId=run, Nonce=nonce, Values=new() { ["Error"]="Cutscene driver failed: " + message } }, hostId);
        Fail("Cutscene driver failed: " + message);
    }

    /// <summary>
    /// Handles console subcommands: status (also the default with no argument), abort, confirm, and
    /// a usage warning for anything else.
    /// </summary>
    public void OnCommand(string[] args)
    {
        var sub = args.FirstOrDefault()?.ToLowerInvariant() ?? "status";
        if (sub=="status") { LogStatus(); return; }
        // Abort ends an active run as ABORTED rather than FAILED; when idle it only prints status.
        if (sub=="abort") { if (IsActive) Fail("Aborted locally.", "ABORTED"); else LogStatus(); return; }
        if (sub!="confirm") { this.monitor.Log("On each connected instance, run: tf_test multiplayer confirm. Use a disposable save; probes warp players, place test chests and paired stables, and change fixture inventory.", LogLevel.Warn); return; }
        // While a player-control event is active, an open menu or an unsettled warp does not block
        // confirming.
        var consentEventActive = MultiplayerPlayerControl.HasActiveEvent;
        if (!Context.IsWorldReady || Game1.gameMode != Game1.playingGameMode || !Context.IsMultiplayer || Game1.currentLocation is null || ((Game1.activeClickableMenu is not null && !consentEventActive) || (!IsLocalWarpSettled() && !consentEventActive))) { this.monitor.Log("Multiplayer validation requires a loaded co-op save and no open menu. Run the command locally on the host and every connected farmhand.", LogLevel.Warn); return; }
        // A second confirm during a run, or while a lock request from an ended run is still
        // pending, only reports status.
        if (IsActive || requestPending) { LogStatus(); return; }
        // Captures the identity the whole run is bound to (save id, local player, host, screen)
        // plus the starting place, day and build fingerprint; a fresh 32-hex-digit nonce and a new
        // inbox mean that packets for any earlier arming are rejected.
        ResetRun(); save=Game1.uniqueIDForThisGame.ToString(); playerId=Game1.player.UniqueMultiplayerID; consentScreen=Context.ScreenId; hostId=Game1.MasterPlayer.UniqueMultiplayerID; originalLocation=Game1.currentLocation.NameOrUniqueName; originalTile=Game1.player.Tile; startDay=Game1.Date.TotalDays; build=BuildFingerprint(); nonce=Guid.NewGuid().ToString("N"); inbox=new MultiplayerInbox(nonce, save, hostId);
        // Reports go under the current save folder, or the SMAPI data path when there is none;
        // each player writes multiplayer-<id>.json, so several instances on one machine keep
        // separate files.
        reportPath=Path.Combine(Constants.CurrentSavePath ?? Constants.DataPath, "diagnostics", "thors-fjord-validation", $"multiplayer-{playerId}.json");
        // Peers get five minutes to confirm, extended only by native events before enrollment.
        state="WAITING_FOR_PEERS"; deadline=Now.AddMinutes(5);
        // A farmhand announces itself at once and Update repeats the hello every two seconds, so
        // the host enrolls it whichever side confirmed first.
        if (!Context.IsMainPlayer) { Send(new() { Kind="hello", SaveId=save, Nonce=nonce, Values=new() { ["build"]=build } }, hostId); nextHello=Now.AddSeconds(2); }
        this.monitor.Log("Multiplayer validation armed. Test cutscenes, dialogue, and default event choices advance automatically. Both consoles must run tf_test multiplayer confirm. Keep the game running when unfocused. Lifecycle instructions will appear after the connected probes.", LogLevel.Info);
        WriteReport();
    }
    /// <summary>
    /// Entry point for this mod's packets on both roles; any exception while handling one fails the
    /// run.
    /// </summary>
    public void OnMessage(ModMessageReceivedEventArgs e)
    {
        // Drops everything while idle, from another mod or message type, or after the save or
        // local player changed.
        if (!IsActive || !Context.IsWorldReady || e.FromModID!=helper.ModRegistry.ModID || e.Type!=MessageType || Game1.uniqueIDForThisGame.ToString()!=save || Game1.player.UniqueMultiplayerID!=playerId) return;
        try {
            var packet = e.ReadAs<MultiplayerPacket>();
            if (packet is null || packet.SaveId!=save || packet.Values is null) return;
            // Host: failure ends the run only from a connected, enrolled peer using its current
            // nonce; hello enrolls or refreshes a peer and fails on a build mismatch; activity
            // feeds the busy tracker during a probe; anything else is offered to the barrier as a
            // reply, and an accepted reply whose State is not PASSED fails the run.
            if (Context.IsMainPlayer)
            {
                // An empty run id is accepted only in the first segment from a peer not yet seen
                // running, which is what a farmhand sends before its first probe set run.
                if (packet.Kind=="failure") { if ((packet.RunId==run || (packet.RunId=="" && segment==1 && !observedRunningPeers.Contains(e.FromPlayerID))) && readyPeers.TryGetValue(e.FromPlayerID, out var sender) && packet.Nonce==sender.Nonce && helper.Multiplayer.GetConnectedPlayer(e.FromPlayerID) is not null) Fail($"Player {e.FromPlayerID}: {packet.Values.GetValueOrDefault("Error", "cutscene driver failed")}"); }
                else if (packet.Kind == "hello" && packet.Nonce.Length == 32 && helper.Multiplayer.GetConnectedPlayer(e.FromPlayerID) is not null) { OnPeerConnecting(e.FromPlayerID); readyPeers[e.FromPlayerID] = packet; if (packet.Values.GetValueOrDefault("build") != build) Fail($"Player {e.FromPlayerID} has a different runtime build/inventory. Install the same built pack on all peers."); }
                else if (packet.Kind == "activity") { if (state is "RUNNING" && hostProbe is not null && helper.Multiplayer.GetConnectedPlayer(e.FromPlayerID) is not null && busyPeers?.Accept(e.FromPlayerID, packet, Now) == true) observedRunningPeers.Add(e.FromPlayerID); }
                else if (barrier?.Accept(e.FromPlayerID, packet) == true) { observedRunningPeers.Add(e.FromPlayerID); if (packet.Values.GetValueOrDefault("State")!="PASSED") Fail($"Player {e.FromPlayerID}: {packet.Values.GetValueOrDefault("Error", "probe failed")}"); }
            }
            else
            {
                // Farmhand: activity updates the host tracker during a probe; a status from the
                // host for this run and nonce copies gates and state; any other packet goes to the
                // inbox, and an accepted probe adopts its run id and starts locally.
                if (packet.Kind=="activity") { if (active is not null && state is "RUNNING" or "WAITING_FOR_HOST") hostActivity?.Accept(e.FromPlayerID, packet, Now); }
                else if (packet.Kind=="status" && e.FromPlayerID==hostId && packet.RunId==run && packet.Nonce==nonce)
                {
                    // Only gate names already known are copied; other keys in the packet are
                    // ignored.
                    foreach (var name in gates.Keys.ToArray()) if (packet.Values.TryGetValue(name, out var value)) gates[name]=value;
                    // A status without State is read as FAILED.
                    state=packet.Values.GetValueOrDefault("State","FAILED");
                    if (state is not ("RUNNING" or "WAITING_FOR_HOST")) { hostActivity=null; controlPaused=false; }
                    if (state is "FAILED" or "ABORTED")
                    {
                        // Keeps this farmhand's own progress plus the host's, whose keys arrive
                        // prefixed; e.g. Progress.Step becomes Step after dropping the
                        // nine-character prefix.
                        terminalProgress=CaptureProgress();
                        hostProgress=packet.Values.Where(pair=>pair.Key.StartsWith("Progress.", StringComparison.Ordinal)).ToDictionary(pair=>pair.Key[9..], pair=>pair.Value, StringComparer.Ordinal);
                        terminalError=packet.Values.GetValueOrDefault("Error", "Host ended multiplayer validation; inspect the host report for details.");
                        results.Add(new(){["State"]=state,["Player"]=hostId.ToString(),["Error"]=terminalError});
                        monitor.Log(terminalError, state=="FAILED"?LogLevel.Error:LogLevel.Warn);
                    }
                    // An end state releases the local lease, closes the shipping bin and restores
                    // position; any other status renews the farmhand's wait to twenty minutes.
                    if (state is "PASSED" or "FAILED" or "ABORTED") { ReleaseHeld(); CloseShipping(); RestorePosition(); } else deadline=Now.AddMinutes(20);
                    WriteReport();
                }
                else if (inbox?.Accept(e.FromPlayerID, packet)==true) { run=packet.RunId; BeginLocal(packet); }
            }
        } catch(Exception ex) { Fail("Multiplayer validation message failed: " + ex.Message); }
    }
    /// <summary>
    /// Must run every tick; cutscenePaused reports that the event driver is busy, and the busy
    /// checks treat it as an event.
    /// </summary>
    public void Update(bool cutscenePaused = false)
    {
        driverPausedThisTick=cutscenePaused;
        // Pumped before the IsActive check so that a mutex request left pending by an ended run
        // can still resolve and release its chest.
        try { if (activeMutexChest is not null && Context.IsWorldReady && Game1.uniqueIDForThisGame.ToString()==save) activeMutexChest.GetMutex().Update(activeMutexLocation); }
        catch(Exception ex) { Fail("Native fixture mutex update failed: " + ex.Message); return; }
        if (!IsActive) { if (!requestPending) { activeMutexChest=null; activeMutexLocation=null; } return; }
        if (!Context.IsWorldReady) return;
        // The run is bound to one save, player, host and screen; loading anything else ends it
        // instead of reusing the old consent.
        if (Game1.uniqueIDForThisGame.ToString() != save || Game1.player.UniqueMultiplayerID != playerId || Game1.MasterPlayer.UniqueMultiplayerID != hostId || Context.ScreenId != consentScreen) { Fail("Loaded a different save/player/host; old validation consent was cancelled."); return; }
        try
        {
            // This may fail the run through the 20-minute wait cap, hence the second IsActive
            // check.
            UpdateControlWait();
            if (!IsActive) return;
            if (active is not null && !localDone) UpdateLocal();
            // Farmhands keep resending hello for the whole run so the host can re-enroll them
            // after a reconnect; the host drives the state machine instead.
            if (!Context.IsMainPlayer) { if (Now >= nextHello) { Send(new() { Kind="hello", SaveId=save, Nonce=nonce, Values=new() { ["build"]=build } }, hostId); nextHello=Now.AddSeconds(2); } }
            else UpdateHost();
            // Every 15 seconds the status line is logged and the report rewritten.
            if (Now >= nextTicker) { LogStatus(); WriteReport(); nextTicker=Now.AddSeconds(15); }
            if (Now > deadline) Fail($"Timed out in {state}, action {hostProbe?.Action ?? active?.Action ?? "none"}. A missing peer or lifecycle step is not a pass.");
        } catch(Exception ex) { Fail("Multiplayer validation failed: " + ex); }
    }
    /// <summary>
    /// Host state machine: each waiting state checks its own entry condition and starts the next
    /// segment; once RUNNING it collects the finished step, checks that replicas agree, then
    /// dispatches the next queued probe or closes the segment.
    /// </summary>
    private void UpdateHost()
    {
        // Nothing advances while the host itself is in an event or menu.
        if (GetPlayerBusyReason()!="none") return;
        if (state=="WAITING_FOR_PEERS")
        {
            // Starts only when at least one farmhand is connected and every connected farmhand has
            // sent hello; the sorted ids become the cohort for the rest of the run.
            var ids=helper.Multiplayer.GetConnectedPlayers().Select(peer=>peer.PlayerID).OrderBy(id=>id).ToArray();
            if (ids.Length==0 || ids.Any(id=>!readyPeers.ContainsKey(id))) return;
            // StartSegment sets RUNNING, so the first probe goes out in this same call.
            cohort=ids; SetupFixtures(ids.Prepend(playerId)); StartSegment(ids, false, "connected");
        }
        else if (state=="WAITING_FOR_OVERNIGHT")
        {
            // Always returns, so the overnight segment's first probe goes out on the next tick.
            if (overnightSaved) StartSegment(cohort, true, "overnight");
            return;
        }
        else if (state=="WAITING_FOR_RECONNECT")
        {
            // Needs at least one disconnect, and every cohort member must have disconnected since
            // the overnight gate.
            if (!sawDisconnect || cohort.Any(id=>!disconnected.Contains(id))) return;
            var connectedAfter=helper.Multiplayer.GetConnectedPlayers().Select(peer=>peer.PlayerID).OrderBy(id=>id).ToArray();
            // Then exactly the original cohort must be connected again, each having re-sent hello.
            if (!connectedAfter.SequenceEqual(cohort) || cohort.Any(id=>!readyPeers.ContainsKey(id))) return;
            StartSegment(connectedAfter, true, "reconnect");
        }
        else if (state=="WAITING_FOR_RELOAD")
        {
            // Waits for the host's own return to title.
            if (!sawTitle) return;
            var connectedAfter=helper.Multiplayer.GetConnectedPlayers().Select(peer=>peer.PlayerID).OrderBy(id=>id).ToArray();
            // Farmhands cannot rejoin until the offline-home check passes; it runs once
            // OnSaveLoaded marks it pending, and a failure throws into Update's Fail.
            if (!offlineHomeCheckPassed)
            {
                if (!offlineHomeCheckPending) return;
                ValidateOfflineReloadHomes(connectedAfter);
            }
            if (!connectedAfter.SequenceEqual(cohort) || cohort.Any(id=>!readyPeers.ContainsKey(id))) return;
            StartSegment(connectedAfter, true, "reload");
        }
        if (state!="RUNNING") return;
        // The connected set must equal the cohort for the whole segment; any joiner or leaver
        // throws.
        if (!helper.Multiplayer.GetConnectedPlayers().Select(peer=>peer.PlayerID).OrderBy(id=>id).SequenceEqual(cohort))
            throw new InvalidOperationException("The connected cohort changed during probes; every participant must be enrolled before the run.");
        if (barrier is null) throw new InvalidOperationException("Missing multiplayer barrier.");
        // A step in flight blocks until the barrier reports Complete.
        if (hostProbe is not null)
        {
            if (!barrier.Complete) return;
            if (hostProbe.Action=="visit")
            {
                // The host's own reply is the reference: every reply must carry each listed field
                // with a non-null value that matches it exactly.
                var expected=barrier.Replies[playerId];
                foreach ((long playerKey, var reply) in barrier.Replies)
                    foreach (var field in new[]{"Location", "Ownership", "Buildings", "StablePairs", "MapSize", "DailyLuck", "DailyQuestType", "DailyQuestId"})
                    {
                        if (!expected.TryGetValue(field, out var expectedValue) || expectedValue is null || !reply.TryGetValue(field, out var value) || value is null) throw new InvalidOperationException($"Missing required replica field {field} in {hostProbe.Location}, player {playerKey}.");
                        if (!string.Equals(value, expectedValue, StringComparison.Ordinal)) throw new InvalidOperationException($"Replica mismatch in {hostProbe.Location}: player {playerKey}, field {field}.");
                    }
            }
            if (hostProbe.Action=="horse-route")
            {
                // GetValueOrDefault means a field missing on both sides counts as equal; any other
                // difference throws.
                var expected=barrier.Replies[playerId];
                foreach ((long playerKey, var reply) in barrier.Replies)
                    foreach (var field in new[]{"HorseId", "HorseOwner", "HorseLocation", "HorseCount"})
                    {
                        if (reply.GetValueOrDefault(field)!=expected.GetValueOrDefault(field))
                            throw new InvalidOperationException($"Horse replica mismatch in {hostProbe.Location}: player {playerKey}, field {field}.");
                    }
            }
            // One report row per replying player, tagged with action, location, run, segment and
            // step.
            foreach ((long playerKey, var reply) in barrier.Replies)
                results.Add(new(reply) { ["Player"]=playerKey.ToString(),["Action"]=hostProbe.Action,["Location"]=hostProbe.Location,["Run"]=run,["Lifecycle"]=segmentKind,["Step"]=barrier.Step.ToString() });
            activeMutexChest=null; activeMutexLocation=null;
            // A hold lease is kept into the contend probe that follows, where the host must still
            // hold it; every other action releases any lease once its step completes.
            if (hostProbe.Action!="hold") ReleaseHeld();
            hostProbe=null; WriteReport();
        }
        // An empty queue ends the segment: its gate passes, the next waiting state begins and the
        // instruction for the next lifecycle step is logged; after the reload segment the run is
        // PASSED.
        if (!probes.TryDequeue(out var next))
        {
            if (segmentKind=="connected") { gates["connected-probes"]="PASSED"; state="WAITING_FOR_OVERNIGHT"; monitor.Log("Connected probes passed. Both players now sleep normally; finish any level-up/shipping screens. The suite will verify the real overnight save.", LogLevel.Info); }
            else if (segmentKind=="overnight") { gates["overnight-save"]="PASSED"; state="WAITING_FOR_RECONNECT"; monitor.Log("Overnight save and replica probes passed. Have every farmhand return to title and rejoin this host; consent resumes automatically in the same process. Keep the host running.", LogLevel.Info); }
            else if (segmentKind=="reconnect") { gates["disconnect-reconnect"]="PASSED"; state="WAITING_FOR_RELOAD"; monitor.Log("Reconnect probes passed. Return all instances to title, then reload only the host. Keep farmhands at title until the host logs 'Offline saved homes PASSED'; then rejoin. Keep all processes open; no new command is needed.", LogLevel.Info); }
            else { gates["title-reload"]="PASSED"; state="PASSED"; RestorePosition(); monitor.Log("Multiplayer connected, overnight-save, reconnect, and reload probes PASSED. Review the multiplayer report and both SMAPI logs alongside the package regression suite.", LogLevel.Info); }
            // Waiting states get a fresh fifteen minutes, and the status goes to every enrolled
            // farmhand.
            deadline=Now.AddMinutes(15); BroadcastStatus(); WriteReport(); return;
        }
        // Each dispatch advances the barrier and stamps the probe with run, save, step and
        // segment; the new busy tracker takes activity only for this step and only from the
        // current peer nonces.
        barrier.Advance(); next.RunId=run; next.SaveId=save; next.Step=barrier.Step; next.Segment=segment; next.Kind="probe"; hostProbe=next; busyPeers=new(run, save, next.Step, readyPeers.ToDictionary(pair=>pair.Key, pair=>pair.Value.Nonce));
        // The marker is written into the host's chest before sending, so farmhands pass only once
        // that change has replicated to them.
        if (next.Action=="marker") GetFixtureChest(next).modData[MarkerKey]=next.Values["marker"];
        // The same packet object goes to each farmhand, with that farmhand's nonce set just before
        // its send.
        foreach ((long player, var value) in readyPeers) { next.Nonce=value.Nonce; Send(next, player); }
        // The host runs the probe too; the step gets 45 seconds, extended while paused.
        BeginLocal(next); deadline=Now.AddSeconds(45);
    }
    /// <summary>
    /// Returns event, menu or none. An event or a paused cutscene driver wins; any open menu counts
    /// as busy except the shipping menu opened by the current shipping probe, when the shipping API
    /// says it owns the menu or a request is pending with the same menu still open.
    /// </summary>
    private string GetPlayerBusyReason()
    {
        if (driverPausedThisTick || MultiplayerPlayerControl.HasActiveEvent) return "event";
        if (Game1.activeClickableMenu is not null && shippingRequested && active?.Action.StartsWith("shipping-", StringComparison.Ordinal)==true)
        {
            // A missing API or status leaves the menu counted as busy.
            var status=helper.ModRegistry.GetApi<IStorageMultiplayerApi>("garnovex.FjordStorage")?.MultiplayerShippingProbe("status");
            if (status is not null && ((status.TryGetValue("OwnsCurrentMenu", out var owns) && owns=="True") || (status.TryGetValue("State", out var state) && state=="PENDING" && shippingWaitingMenu==Game1.activeClickableMenu))) return "none";
        }
        return Game1.activeClickableMenu is null ? "none" : "menu";
    }
    /// <summary>
    /// Keeps paused time off the clock. While the relevant players are busy, the elapsed time is
    /// added back to the deadline, and twenty minutes of waiting fails the run. It also sends
    /// activity packets so the other side knows why this player is stalled.
    /// </summary>
    private void UpdateControlWait()
    {
        DateTimeOffset now=Now, previous=controlUpdatedAt;
        // The first call, or a clock that moved backwards, adds zero; e.g. busy calls at 10.0 s
        // and 10.5 s push the deadline by 0.5 s.
        var elapsed=previous==default || now<controlUpdatedAt ? TimeSpan.Zero : now-controlUpdatedAt;
        controlUpdatedAt=now;
        // Before enrollment only events hold the five-minute startup deadline.
        if (state=="WAITING_FOR_PEERS")
        {
            if (GetPlayerBusyReason()=="event")
            {
                // firstBusyAt is not cleared when a wait ends; ResetRun and BeginLocal reset it,
                // so the 20-minute cap counts from the first busy tick of the run start or of the
                // probe.
                firstBusyAt ??= now;
                if (now-firstBusyAt.Value>=TimeSpan.FromMinutes(20)) { Fail("Native event wait exceeded the fixed 20-minute startup limit."); return; }
                deadline+=elapsed;
                pausedSeconds+=elapsed.TotalSeconds;
            }
            return;
        }
        if (active is null || state is not ("RUNNING" or "WAITING_FOR_HOST")) return;
        var reason=GetPlayerBusyReason();
        // While waiting, an increment probe gives back a lease it got but has not used; the
        // request path asks again afterwards, and the acquisition counter records this.
        if (reason!="none" && active.Action=="increment" && heldByUs && !incremented) ReleaseHeld();
        // A farmhand pauses while it has not replied and is busy, or while the host reports being
        // busy.
        bool busy;
        if (Context.IsMainPlayer)
        {
            if (hostProbe is null || barrier is null) return;
            // The host pauses only for players whose reply is missing: with none missing it
            // follows its own reason, otherwise only when every missing player is busy. E.g. with
            // the host done and one farmhand missing and in a menu, the step pauses; with two
            // missing and only one busy, time keeps counting.
            var missingPeers=cohort.Prepend(playerId).Where(id=>!barrier.Replies.ContainsKey(id)).ToArray();
            busy=missingPeers.Length==0 ? reason!="none" : missingPeers.All(id=>id==playerId ? reason!="none" : busyPeers?.IsBusy(id, now)==true);
        }
        else busy=(!localDone && reason!="none") || hostActivity?.IsBusy(hostId, now)==true;
        if (busy) { firstBusyAt ??= now; if (now-firstBusyAt.Value>=TimeSpan.FromMinutes(20)) { Fail("Native event/menu wait exceeded the fixed 20-minute limit for this probe. Finish the interaction and rerun validation."); return; } deadline+=elapsed; pausedSeconds+=elapsed.TotalSeconds; }
        // The log line and report change only when the paused state flips.
        if (busy!=controlPaused) { controlPaused=busy; monitor.Log(busy ? "Multiplayer validation is waiting for an active event or menu. Test cutscenes advance automatically; close any unrelated menu to resume validation. This step has a fixed 20-minute event wait limit." : "Native event/menu wait ended. Multiplayer validation resumed.", LogLevel.Info); WriteReport(); }
        // The host reports only event or none; a farmhand sends its own reason.
        var activityReason=Context.IsMainPlayer ? (busy ? "event" : "none") : reason;
        // Activity is sent when the reason changes, otherwise at most once a second, always with a
        // rising sequence number.
        if (now<nextActivity && activityReason==lastActivityReason) return;
        lastActivityReason=activityReason; nextActivity=now.AddSeconds(1); activitySequence++;
        var notification=new MultiplayerPacket { Kind="activity", SaveId=save, RunId=active.RunId, Step=active.Step, Values=new() { ["reason"]=activityReason, ["sequence"]=activitySequence.ToString(CultureInfo.InvariantCulture) } };
        if (Context.IsMainPlayer) foreach ((long player, var value) in readyPeers) { notification.Nonce=value.Nonce; Send(notification, player); }
        else { notification.Nonce=nonce; Send(notification, hostId); }
    }
    /// <summary>
    /// Starts a segment with a new run id, a barrier over the host plus the given players, and a
    /// rebuilt probe queue. Only the first, non-lifecycle segment tests shipping and chest mutexes;
    /// every segment visits each fixture, routes the matching horses, checks inventory, departs and
    /// checks a marker.
    /// </summary>
    private void StartSegment(long[] connected, bool lifecycle, string kind)
    {
        segment++; segmentKind=kind; run=Guid.NewGuid().ToString("N"); barrier=new(run, save, connected.Prepend(playerId)); probes.Clear();
        // Shipping runs open, denied and close once for each participant as holder, host first.
        if (!lifecycle) foreach (var player in connected.Prepend(playerId)) foreach (var action in new[]{"shipping-open", "shipping-denied", "shipping-close"}) probes.Enqueue(new(){Action=action,Values=new(){["holder"]=player.ToString()}});
        foreach (var fixture in fixtures)
        {
            probes.Enqueue(Probe("visit", fixture));
            // Each participant's horse is routed once at its main farm fixture and once at its
            // Homestead fixture.
            foreach (var horse in horseFixtures.Where(horse=>horse.MainFarm==fixture.Location || horse.Homestead==fixture.Location))
            {
                var route=Probe("horse-route", fixture);
                route.Values["horseId"]=horse.HorseId.ToString("D");
                route.Values["ownerId"]=horse.Owner.ToString();
                probes.Enqueue(route);
            }
            // hold, contend and increment run back to back on one fixture, so the host's hold
            // lease carries into contend.
            if (!lifecycle) { probes.Enqueue(Probe("hold", fixture)); probes.Enqueue(Probe("contend", fixture)); probes.Enqueue(Probe("increment", fixture)); }
            // Expects the seeded 100 plus one per participant (host plus cohort), e.g. 100+1+1=102
            // with one farmhand. Lifecycle segments run no increment and expect the same total, so
            // the count must survive save, reconnect and reload.
            var inventory=Probe("inventory", fixture); inventory.Values["expectedTotal"]=(100+cohort.Length+1).ToString(); probes.Enqueue(inventory);
            // depart moves the host to another fixture location, so the marker probe that follows
            // checks replication into a location the host is not in; each marker gets a fresh
            // value.
            probes.Enqueue(Probe("depart", fixture));
            var marker=Probe("marker", fixture); marker.Values["marker"]=Guid.NewGuid().ToString("N"); probes.Enqueue(marker);
        }
        state="RUNNING"; hostProbe=null; active=null; deadline=Now.AddSeconds(45);
    }
    private static MultiplayerPacket Probe(string action, Fixture fixture) => new() { Action=action, Location=fixture.Location, X=fixture.X, Y=fixture.Y, Values=new() { ["fixture"]=fixture.Token } };
    /// <summary>
    /// Resets per-probe local state for a new probe; on a farmhand it also arms a tracker for the
    /// host's activity on this step. A contend probe keeps the lease held from the preceding hold.
    /// </summary>
    private void BeginLocal(MultiplayerPacket packet)
    {
        if (packet.Action!="contend") ReleaseHeld(); active=packet; activeMutexChest=null; activeMutexLocation=null; localStarted=localDone=requestPending=incremented=false; inventorySettled=false; observedInventoryTotal=-1; incrementDay=Game1.Date.TotalDays; incrementLeaseAcquisitions=0; localWarpTarget=""; localWarpTile=default; localTicks=0;
        controlUpdatedAt=Now; firstBusyAt=null; controlPaused=false; pausedSeconds=0; nextActivity=DateTimeOffset.MinValue; activitySequence=0; lastActivityReason="";
        // Locals get 60 seconds; on the host, UpdateHost then overrides this with 45.
        hostActivity=Context.IsMainPlayer ? null : new(packet.RunId, save, packet.Step, new Dictionary<long, string> { [hostId]=nonce }); requestPlayer=Game1.player; state="RUNNING"; deadline=Now.AddSeconds(60); WriteReport();
    }
    /// <summary>
    /// One tick of the active probe: each action either waits by returning or calls CompleteLocal,
    /// and any broken invariant throws into Update's Fail.
    /// </summary>
    private void UpdateLocal()
    {
        var packet=active!; if (!ReferenceEquals(requestPlayer, Game1.player)) throw new InvalidOperationException("Local farmer changed during a probe.");
        // The increment must finish on the day it started and, while leased, in the chest's own
        // settled location.
        if (packet.Action=="increment" && (Game1.Date.TotalDays!=incrementDay || (heldByUs && (!IsLocalWarpSettled() || !ReferenceEquals(Game1.currentLocation, heldLocation))))) throw new InvalidOperationException("The fixture increment's day or location changed while waiting for native inventory replication.");
        // Ticks count only while the player is not busy and has fully arrived.
        if (GetPlayerBusyReason()!="none") return;
        if (!IsLocalWarpSettled()) return;
        localTicks++;
        if (packet.Action.StartsWith("shipping-", StringComparison.Ordinal)) { UpdateShipping(packet); return; }
        // Resolved before dispatch, so a missing target throws for every action except shipping.
        var location=Game1.getLocationFromName(packet.Location) ?? throw new InvalidOperationException("Missing synchronized location " + packet.Location);
        if (packet.Action=="visit")
        {
            // Warps to the tile below the fixture chest, which FindFixtureTile kept clear and
            // passable.
            if (!localStarted) { localStarted=true; localWarpTarget=packet.Location; localWarpTile=new(packet.X,packet.Y+1); Game1.warpFarmer(packet.Location,packet.X,packet.Y+1,false); return; }
            // Then waits 60 settled ticks in the target.
            if (Game1.currentLocation.NameOrUniqueName!=packet.Location || localTicks<60) return;
            // A missing chest or a token mismatch keeps waiting until the deadline.
            if (!TryFixtureChest(packet, out _)) return;
            Dictionary<string,string> sharedState;
            // A snapshot error becomes a FAILED reply instead of an exception, so the host learns
            // which player failed.
            try { sharedState=Snapshot(Game1.currentLocation); }
            catch(Exception ex) { sharedState=new() { ["State"]="FAILED",["Error"]="Shared replica snapshot failed: " + ex.Message }; }
            CompleteLocal(sharedState);
            return;
        }
        if (packet.Action=="horse-route") { UpdateHorse(packet, location); return; }
        if (packet.Action=="marker")
        {
            if (Context.IsMainPlayer && Game1.currentLocation.NameOrUniqueName==packet.Location) throw new InvalidOperationException("Host must remain outside the location for remote replication.");
            if (!Context.IsMainPlayer && Game1.currentLocation.NameOrUniqueName!=packet.Location) throw new InvalidOperationException("Farmhand left the target before the mixed-location replication assertion.");
            // Waits until the replicated marker value arrives.
            if (GetFixtureChest(packet).modData.GetValueOrDefault(MarkerKey)!=packet.Values["marker"]) return;
            CompleteLocal(new() { ["Marker"]=packet.Values["marker"],["LocalLocation"]=Game1.currentLocation.NameOrUniqueName });
            return;
        }
        if (packet.Action=="depart")
        {
            if (Context.IsMainPlayer)
            {
                // The host warps to the first fixture in another location and waits 30 settled
                // ticks there.
                if (!localStarted) { localStarted=true; var target=fixtures.First(fixture=>fixture.Location!=packet.Location); localWarpTarget=target.Location; localWarpTile=new(target.X,target.Y+1); Game1.warpFarmer(target.Location,target.X,target.Y+1,false); return; }
                if (Game1.currentLocation.NameOrUniqueName!=localWarpTarget || localTicks<30) return;
            }
            // A farmhand stays at the target and completes at once.
            CompleteLocal(new() { ["LocalLocation"]=Game1.currentLocation.NameOrUniqueName }); return;
        }
        var chest=GetFixtureChest(packet);
        // Mutex probes register the chest for per-tick pumping and pump it once now.
        if (packet.Action is "hold" or "contend" or "increment") { activeMutexChest=chest; activeMutexLocation=location; chest.GetMutex().Update(location); }
        // The host's hold passes once its lease is held; inventory sums stacks, waits for settled
        // replication and allows 180 ticks to reach the expected total; increment adds under the
        // lease; a farmhand's hold passes once it sees a lock it does not hold; the host's contend
        // must still hold. Everything else, including the host's first hold tick, a farmhand's
        // contend and an unleased increment, takes the lock request path.
        if (packet.Action=="hold" && heldByUs)
        {
            if (!ReferenceEquals(heldChest, chest) || !chest.GetMutex().IsLockHeld()) throw new InvalidOperationException("The host lost its fixture lease before completing the hold probe.");
            CompleteLocal(new() { ["AcquiredExactlyOnce"]="True" });
        }
        else if (packet.Action=="inventory") { observedInventoryTotal=chest.Items.Sum(item=>item?.Stack ?? 0); inventorySettled=InventoryReplication.IsSettled(chest.netItems); if (!inventorySettled) return; if (observedInventoryTotal.ToString()!=packet.Values["expectedTotal"]) { if (localTicks<180) return; throw new InvalidOperationException($"Inventory conservation failed: {observedInventoryTotal}, expected {packet.Values["expectedTotal"]}."); } CompleteLocal(new() { ["InventoryTotal"]=observedInventoryTotal.ToString(),["InventorySettled"]="True" }); }
        else if (packet.Action=="increment" && heldByUs)
        {
            if (!ReferenceEquals(heldChest, chest)) throw new InvalidOperationException("The fixture chest changed while its inventory increment was waiting.");
            observedInventoryTotal=chest.Items.Sum(item=>item?.Stack ?? 0);
            // TryIncrement reports before and after totals and returns false until it can apply;
            // the probe retries on the next tick.
            inventorySettled=FixtureInventoryIncrement.TryIncrement(chest, out var before, out var after);
            if (!inventorySettled) return;
            // The lease is released at once; other participants' increment requests wait while the
            // chest is locked.
            incremented=true; observedInventoryTotal=after; ReleaseHeld(); CompleteLocal(new() { ["IncrementedExactlyOnce"]="True",["LeaseAcquisitions"]=incrementLeaseAcquisitions.ToString(),["InventorySettled"]="True",["Before"]=before.ToString(),["After"]=after.ToString() });
        }
        else if (packet.Action=="hold" && !Context.IsMainPlayer) { if (!chest.GetMutex().IsLocked() || chest.GetMutex().IsLockHeld()) return; CompleteLocal(new() { ["ObservedHostLock"]="True" }); }
        else if (packet.Action=="contend" && Context.IsMainPlayer) { if (!heldByUs || !chest.GetMutex().IsLockHeld()) throw new InvalidOperationException("Host lost its fixture lock before contention."); CompleteLocal(new() { ["HostLockRetained"]="True" }); }
        else if (!requestPending && !incremented)
        {
            // An increment waits while anyone holds the lock.
            if (packet.Action=="increment" && chest.GetMutex().IsLocked()) return;
            // heldChest is set before the request so the callbacks and ReleaseHeld can recognise
            // this chest.
            requestPending=true; heldChest=chest; heldLocation=location; var requestingFarmer=Game1.player; var requestDay=Game1.Date.TotalDays;
            // Grant: if the run, probe, farmer, save, day, location or a pending warp changed, the
            // lock is released and dropped; otherwise heldByUs is set. A contend grant fails the
            // probe because the host should still hold the chest; an increment grant only records
            // the acquisition. Deny: a contend denial is the expected pass.
            chest.GetMutex().RequestLock(() => { requestPending=false; if (!IsActive || !ReferenceEquals(active,packet) || !ReferenceEquals(Game1.player,requestingFarmer) || !Context.IsWorldReady || Game1.uniqueIDForThisGame.ToString()!=save || Game1.Date.TotalDays!=requestDay || Game1.locationRequest is not null || !ReferenceEquals(Game1.currentLocation,location) || !ReferenceEquals(Game1.getLocationFromNameInLocationsList(packet.Location,location.isStructure.Value),location)) { if (chest.GetMutex().IsLockHeld()) chest.GetMutex().ReleaseLock(); if (ReferenceEquals(heldChest,chest)) { heldChest=null; heldLocation=null; } return; } heldByUs=true; if (packet.Action=="contend") { ReleaseHeld(); CompleteLocal(new() { ["State"]="FAILED",["Error"]="Farmhand acquired a fixture mutex while host still held it." }); return; } if (packet.Action=="increment") { incrementLeaseAcquisitions++; localStarted=true; return; } localStarted=true; }, () => { requestPending=false; if (!IsActive || !ReferenceEquals(active,packet)) { if (ReferenceEquals(heldChest,chest)) { heldChest=null; heldLocation=null; } return; } if (packet.Action=="contend") CompleteLocal(new() { ["CompetingRequestRejected"]="True" }); });
        }
    }
    /// <summary>
    /// Finishes the local probe only once; values default to State PASSED. The host puts its reply
    /// straight into the barrier and fails on a non-PASSED reply; a farmhand sends it, records a
    /// row and waits up to 20 minutes for the host.
    /// </summary>
    private void CompleteLocal(Dictionary<string, string> values)
    {
        if (localDone) return; values.TryAdd("State", "PASSED"); localDone=true;
        var result=new MultiplayerPacket { Kind="reply", SaveId=save, RunId=active!.RunId, Step=active.Step, Values=values };
        if (Context.IsMainPlayer) { barrier!.Accept(playerId, result); if (values["State"]!="PASSED") Fail(values.GetValueOrDefault("Error", "Local probe failed.")); }
        else { Send(result, hostId); results.Add(new(values) { ["Action"]=active.Action,["Location"]=active.Location,["Run"]=active.RunId,["Lifecycle"]=LifecycleName(active.Segment),["Step"]=active.Step.ToString() }); state="WAITING_FOR_HOST"; activeMutexChest=null; activeMutexLocation=null; deadline=Now.AddMinutes(20); WriteReport(); }
    }
    /// <summary>
    /// Shipping probes through the storage API: the holder named in the packet opens the bin and
    /// must hold its native lock, the others check denial, and close must release it. With separate
    /// wallets each player has their own bin and lock, so in the denied probe the non-holder is
    /// expected to acquire too.
    /// </summary>
    private void UpdateShipping(MultiplayerPacket packet)
    {
        var api=helper.ModRegistry.GetApi<IStorageMultiplayerApi>("garnovex.FjordStorage") ?? throw new InvalidOperationException("FjordStorage multiplayer shipping probe API is unavailable.");
        // The holder is decided by comparing the packet's holder id with this player's id.
        var holder=packet.Values["holder"]==playerId.ToString();
        if (packet.Action=="shipping-close")
        {
            var closeEvidence=ReadShippingEvidence(api.MultiplayerShippingProbe("close"));
            // Close keeps polling until the API reports no held, pending or cancelled state and no
            // held mutex.
            if (closeEvidence.State is "HELD" or "PENDING" or "CANCELLED" || closeEvidence.MutexHeld) return;
            shippingRequested=false; shippingWaitingMenu=null; CompleteLocal(new() { ["ShippingLeaseReleased"]="True" }); return;
        }
        // A non-holder's open step passes at once.
        if (packet.Action=="shipping-open" && !holder) { CompleteLocal(new() { ["WaitingForHolder"]="True" }); return; }
        var result=api.MultiplayerShippingProbe("status");
        var evidence=ReadShippingEvidence(result);
        // The mutex must become visible within 180 ticks.
        if (!evidence.MutexPresent)
        {
            if (localTicks<180) return;
            throw new InvalidOperationException("Shipping mutex was not replicated; missing state cannot prove contention.");
        }
        if (packet.Action=="shipping-denied" && holder)
        {
            if (evidence.State!="HELD" || !evidence.MutexLocked || !evidence.MutexHeld) throw new InvalidOperationException("Shipping holder lost its native lease before the contention probe.");
            CompleteLocal(new() { ["ShippingLeaseRetained"]="True",["NativeMutexHeld"]="True" }); return;
        }
        // With a shared bin, a non-holder must never hold it and must see the holder's lock within
        // 180 ticks.
        if (packet.Action=="shipping-denied" && !evidence.SeparateWallets)
        {
            if (evidence.MutexHeld || evidence.State=="HELD") throw new InvalidOperationException("Two players acquired the shared shipping inventory simultaneously.");
            if (!evidence.MutexLocked)
            {
                if (localTicks<180) return;
                throw new InvalidOperationException("Farmhand did not observe the shipping holder's native lock; denial is unproven.");
            }
        }
        // Opening happens once; for the holder's open and a separate-wallet open the lock must
        // first be free, with 180 ticks for a previous lease to clear.
        if (!localStarted)
        {
            if ((packet.Action=="shipping-open" || (packet.Action=="shipping-denied" && evidence.SeparateWallets)) && evidence.MutexLocked)
            {
                if (localTicks<180) return;
                throw new InvalidOperationException("The player's shipping mutex remained locked before its acquisition probe.");
            }
            // The menu open right after the open call is kept so GetPlayerBusyReason ignores it
            // while the request is pending.
            localStarted=true; shippingRequested=true; result=api.MultiplayerShippingProbe("open"); shippingWaitingMenu=Game1.activeClickableMenu;
            evidence=ReadShippingEvidence(result);
        }
        // Pending or cancelled results keep polling.
        if (evidence.State is "PENDING" or "CANCELLED") return;
        if (packet.Action=="shipping-open" && (evidence.State!="HELD" || !evidence.MutexPresent || !evidence.MutexLocked || !evidence.MutexHeld)) throw new InvalidOperationException("Shipping holder failed to acquire a native lock: " + evidence.State);
        if (packet.Action=="shipping-denied" && evidence.SeparateWallets && (evidence.State!="HELD" || !evidence.MutexPresent || !evidence.MutexLocked || !evidence.MutexHeld)) throw new InvalidOperationException("A separate-wallet player could not open their independent shipping inventory.");
        if (packet.Action=="shipping-denied" && !evidence.SeparateWallets && (!evidence.MutexPresent || !evidence.MutexLocked || evidence.MutexHeld || evidence.State!="IDLE")) throw new InvalidOperationException("Shipping denial did not retain the other farmer's native lock.");
        // The report row keeps the raw evidence from the last API result.
        CompleteLocal(new() { ["ShippingLease"]=evidence.State,["InventoryLocation"]=result["InventoryLocation"],["MutexId"]=evidence.MutexId,["SeparateWallets"]=evidence.SeparateWallets.ToString(),["MutexPresent"]=evidence.MutexPresent.ToString(),["MutexLocked"]=evidence.MutexLocked.ToString(),["MutexHeld"]=evidence.MutexHeld.ToString() });
    }
    /// <summary>
    /// Parses and checks the API result; any missing, unparsable or unexpected field throws. The
    /// inventory must be the main farm's, and the mutex id must be the shared bin id or, with
    /// separate wallets, that id plus /&lt;player id&gt;, e.g. a suffix of /42 for player 42.
    /// </summary>
    private static (string State, bool MutexPresent, bool MutexLocked, bool MutexHeld, bool SeparateWallets, string MutexId) ReadShippingEvidence(IDictionary<string, string> result)
    {
        if (!result.TryGetValue("State", out var state) || state is not ("IDLE" or "PENDING" or "CANCELLED" or "HELD")) throw new InvalidOperationException("Invalid shipping probe state: " + (state ?? "missing"));
        if (!result.TryGetValue("MutexPresent", out var presentText) || !bool.TryParse(presentText, out var present) ||
            !result.TryGetValue("MutexLocked", out var lockedText) || !bool.TryParse(lockedText, out var locked) ||
            !result.TryGetValue("MutexHeld", out var heldText) || !bool.TryParse(heldText, out var held))
            throw new InvalidOperationException("Shipping probe omitted native mutex evidence.");
        if (!result.TryGetValue("InventoryLocation", out var inventoryLocation) || inventoryLocation!=Game1.getFarm().NameOrUniqueName)
            throw new InvalidOperationException("Shipping probe selected a noncanonical Homestead inventory.");
        if (!result.TryGetValue("SeparateWallets", out var walletText) || !bool.TryParse(walletText, out var separateWallets))
            throw new InvalidOperationException("Shipping probe omitted the wallet mode.");
        if (!result.TryGetValue("MutexId", out var mutexId) || mutexId!=(separateWallets ? $"garnovex.FjordStorage/ShippingBin/{Game1.player.UniqueMultiplayerID}" : "garnovex.FjordStorage/ShippingBin"))
            throw new InvalidOperationException("Shipping probe selected a mutex outside the current inventory scope.");
        return (state, present, locked, held, separateWallets, mutexId);
    }
    /// <summary>
    /// Horse route probe: the host routes the owner's paired horse to the target once the owner
    /// stands there unmounted, and every player then waits up to 180 ticks for exactly one replica
    /// with the expected id and owner.
    /// </summary>
    private void UpdateHorse(MultiplayerPacket packet, GameLocation target)
    {
        if (!Guid.TryParse(packet.Values.GetValueOrDefault("horseId"), out var horseId) || horseId==Guid.Empty ||
            !long.TryParse(packet.Values.GetValueOrDefault("ownerId"), out var ownerId))
            throw new InvalidOperationException("Invalid paired-horse fixture identity.");
        // Everyone must already be at the target from the preceding visit probe.
        if (Game1.currentLocation.NameOrUniqueName!=target.NameOrUniqueName) throw new InvalidOperationException("A participant left the target during horse replication.");
        if (Context.IsMainPlayer)
        {
            if (ownerId!=playerId && !cohort.Contains(ownerId)) throw new InvalidOperationException("Horse fixture owner is not in the authorized participant set.");
            var owner=Game1.getOnlineFarmers().FirstOrDefault(farmer=>farmer.UniqueMultiplayerID==ownerId) ?? throw new InvalidOperationException("Horse fixture owner disconnected.");
            // The owner gets 180 ticks to arrive before anything moves.
            if (owner.currentLocation?.NameOrUniqueName!=target.NameOrUniqueName) { if (localTicks<180) return; throw new InvalidOperationException("Horse fixture owner did not arrive at the target; no horse was moved."); }
            if (owner.mount is not null) throw new InvalidOperationException("Horse fixture owner must be unmounted and physically at the target; no horse was moved.");
            // Horse ids must be unique across every loaded location both before and after routing.
            var allHorses=GetAllHorses();
            AssertUniqueHorseIds(allHorses);
            var horse=allHorses.SingleOrDefault(horse=>horse.HorseId==horseId);
            // A ridden or locked horse throws; a horse that cannot be found is left to the routing
            // call.
            if (horse?.rider is not null || horse?.mutex.IsLocked()==true) throw new InvalidOperationException("Paired horse is ridden or locked; validation will not take it from another action.");
            // The route is requested once per probe, and a false result from the API throws.
            if (!localStarted)
            {
                localStarted=true;
                var quantum=helper.ModRegistry.GetApi<IQuantumFarmMultiplayerApi>("dortatro.QuantumFarm") ?? throw new InvalidOperationException("QuantumFarm horse routing API is unavailable.");
                if (!quantum.RoutePairedStableHorseForValidation(ownerId, target.NameOrUniqueName)) throw new InvalidOperationException("QuantumFarm rejected the paired horse route; no lock or rider was displaced.");
                AssertUniqueHorseIds(GetAllHorses());
            }
        }
        // More than one replica throws at once; a missing one or a wrong owner gets 180 ticks.
        var replicas=target.characters.OfType<Horse>().Where(horse=>horse.HorseId==horseId).ToArray();
        if (replicas.Length>1) throw new InvalidOperationException("Duplicate paired-horse replicas in " + target.NameOrUniqueName);
        if (replicas.Length!=1 || replicas[0].ownerId.Value!=ownerId)
        {
            if (localTicks<180) return;
            throw new InvalidOperationException($"Paired horse replica missing or owned by the wrong farmer at {target.NameOrUniqueName}: {horseId}, owner {ownerId}.");
        }
        CompleteLocal(new() { ["HorseId"]=horseId.ToString("D"),["HorseOwner"]=ownerId.ToString(),["HorseLocation"]=target.NameOrUniqueName,["HorseCount"]="1",["NativeHorseReplica"]="True" });
    }
    /// <summary>
    /// Collects horses from every location, interiors and inactive ones included; the seen set
    /// skips a location handed over more than once.
    /// </summary>
    private static List<Horse> GetAllHorses()
    {
        var horses=new List<Horse>();
        var seen=new HashSet<GameLocation>();
        Utility.ForEachLocation(location => { if (seen.Add(location)) horses.AddRange(location.characters.OfType<Horse>()); return true; }, includeInteriors: true, includeInactiveLocations: true);
        return horses;
    }
    /// <summary>
    /// Horses with an empty id are ignored; the first id held by two or more horses throws.
    /// </summary>
    private static void AssertUniqueHorseIds(IEnumerable<Horse> horses)
    {
        var duplicate=horses.Where(horse=>horse.HorseId!=Guid.Empty).GroupBy(horse=>horse.HorseId).FirstOrDefault(group=>group.Count()>1);
        if (duplicate is not null) throw new InvalidOperationException("Duplicate horse ID exists across loaded locations: " + duplicate.Key);
    }
    /// <summary>
    /// Host-only setup: gathers the main farm, the twelve Homesteads and each participant's own
    /// Homestead, home and cave, prepares paired stables and records each horse, then places one
    /// tokened chest per distinct location, seeded with 100 items.
    /// </summary>
    private void SetupFixtures(IEnumerable<long> participants)
    {
        var quantum=helper.ModRegistry.GetApi<IQuantumFarmMultiplayerApi>("dortatro.QuantumFarm") ?? throw new InvalidOperationException("Missing QuantumFarm multiplayer fixture API.");
        // The main farm plus locations flagged as Homestead in modData must number exactly 13.
        var locations=new HashSet<string> { Game1.getFarm().NameOrUniqueName };
        foreach (var location in Game1.locations.Where(location=>location.modData.GetValueOrDefault("dortatro.QuantumFarm/IsHomestead")=="true")) locations.Add(location.NameOrUniqueName);
        if (locations.Count!=13) throw new InvalidOperationException("Expected Main Farm and all twelve Homesteads.");
        foreach (var participant in participants)
        {
            var identity=quantum.DescribeOwnedHomestead(participant);
            // Dictionary.Add throws if a participant appears twice.
            ownedHomes.Add(participant, ReadOwnedHomeIdentity(participant, identity));
            if (!quantum.PrepareOwnedCaveForMultiplayerValidation(participant)) throw new InvalidOperationException("Owned cave fixture preparation failed for " + participant);
            // Names go into a set, so a Homestead already found above is not added again.
            foreach (var key in new[]{"homesteadName","homeName","caveName"}) locations.Add(identity[key]);
            var stables=quantum.EnsurePairedStableFixturesForValidation(participant);
            // Two distinct stables sharing one non-empty horse id are required for each
            // participant.
            if (stables.Count!=2 || ReferenceEquals(stables[0],stables[1])) throw new InvalidOperationException("Expected two distinct stable anchors for " + participant);
            if (!quantum.ConfigurePairedStablesForValidation(stables[0],stables[1],participant) || !quantum.ValidatePairedStableFixturePlacement(participant)) throw new InvalidOperationException("Paired stable linking/placement failed for " + participant);
            if (stables[0].HorseId==Guid.Empty || stables[0].HorseId!=stables[1].HorseId)
                throw new InvalidOperationException("Paired stable fixture horse identity disagrees for " + participant);
            horseFixtures.Add(new(participant, stables[0].HorseId, Game1.getFarm().NameOrUniqueName, identity["homesteadName"]));
        }
        // Ordinal order fixes chest placement and therefore probe order; it also decides which
        // location depart sends the host to.
        foreach (var name in locations.OrderBy(name=>name, StringComparer.Ordinal))
        {
            var location=Game1.getLocationFromName(name) ?? throw new InvalidOperationException("Missing " + name);
            var tile=FindFixtureTile(location);
            var token=Guid.NewGuid().ToString("N");
            var chest=new Chest(playerChest:true, tile, "130");
            chest.modData[FixtureKey]=token;
            chest.Items.Add(ItemRegistry.Create("(O)388", 100));
            location.objects.Add(tile, chest);
            fixtures.Add(new(name, (int)tile.X, (int)tile.Y, token));
        }
    }
    /// <summary>
    /// Scans rows top to bottom, left to right, two tiles in from each edge, for a tile whose lower
    /// neighbour also qualifies: both must accept items, be passable, have no warp, Action or
    /// TouchAction, and hold no object. The chest goes on the first match, and visits arrive on the
    /// tile below. E.g. on a 10x10 map both x and y run from 2 to 7.
    /// </summary>
    private static Vector2 FindFixtureTile(GameLocation location)
    {
        for (var y=2;y<location.Map.Layers[0].LayerHeight-2;y++) for (var x=2;x<location.Map.Layers[0].LayerWidth-2;x++)
        {
            var tile=new Vector2(x,y); var actionTile=new Vector2(x,y+1);
            if (location.CanItemBePlacedHere(tile) && location.CanItemBePlacedHere(actionTile) && location.isTilePassable(tile) && location.isTilePassable(actionTile) && !IsFixtureActionTile(location, x, y) && !IsFixtureActionTile(location, x, y+1) && !location.objects.ContainsKey(tile) && !location.objects.ContainsKey(actionTile)) return tile;
        }
        throw new InvalidOperationException("No clear fixture/arrival tiles in " + location.NameOrUniqueName);
    }
    private static bool IsFixtureActionTile(GameLocation location, int x, int y) =>
        location.warps.Any(warp => warp.X == x && warp.Y == y) ||
        location.doesTileHaveProperty(x, y, "Action", "Back") is not null ||
        location.doesTileHaveProperty(x, y, "Action", "Buildings") is not null ||
        location.doesTileHaveProperty(x, y, "TouchAction", "Back") is not null ||
        location.doesTileHaveProperty(x, y, "TouchAction", "Buildings") is not null;
    /// <summary>
    /// Turns the API's description into a record: ownerPlayerId must parse as an invariant integer
    /// equal to the requested owner, each name must be non-blank and resolve to a loaded location,
    /// and the three names must differ.
    /// </summary>
    private static OwnedHomeIdentity ReadOwnedHomeIdentity(long owner, IDictionary<string,string> fields)
    {
        string ReadName(string key)
        {
            if (!fields.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value) || Game1.getLocationFromName(value) is null)
                throw new InvalidOperationException($"QuantumFarm saved home proof is missing {key} for player {owner}.");
            return value;
        }
        if (fields is null || !fields.TryGetValue("ownerPlayerId", out var text) || !long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var actualOwner) || actualOwner!=owner)
            throw new InvalidOperationException($"QuantumFarm did not prove the saved home owner for player {owner}.");
        var identity=new OwnedHomeIdentity(owner, ReadName("homesteadName"), ReadName("homeName"), ReadName("caveName"));
        if (new[]{identity.Homestead,identity.Home,identity.Cave}.Distinct(StringComparer.Ordinal).Count()!=3) throw new InvalidOperationException($"QuantumFarm aliased the saved home, Homestead or cave for player {owner}.");
        return identity;
    }
    /// <summary>
    /// Runs on the host after reload while no farmhand is connected: reads every participant's
    /// saved home identity again and compares it with the one captured at setup, using record
    /// equality over all four fields. Any failure marks the gate FAILED and rethrows.
    /// </summary>
    private void ValidateOfflineReloadHomes(long[] connected)
    {
        try
        {
            // A farmhand connected now, or earlier in this wait, fails the check, because the
            // homes must be shown to load with their owners offline.
            if (connected.Length!=0 || earlyReloadPeers.Count!=0) throw new InvalidOperationException("Farmhand connection(s) " + string.Join(",", earlyReloadPeers.Concat(connected).Distinct().OrderBy(id=>id)) + " occurred before offline saved homes could be checked. A later disconnect cannot prove offline loading. Reload the host with all farmhands still at title and wait for 'Offline saved homes PASSED' before rejoining.");
            // The set of homes must still cover exactly the host plus the cohort.
            if (!ownedHomes.Keys.OrderBy(id=>id).SequenceEqual(cohort.Prepend(playerId).OrderBy(id=>id))) throw new InvalidOperationException("The original participant home identities were not retained across title/reload.");
            var quantum=helper.ModRegistry.GetApi<IQuantumFarmMultiplayerApi>("dortatro.QuantumFarm") ?? throw new InvalidOperationException("QuantumFarm saved-home validation API is unavailable after reload.");
            var proof=new List<Dictionary<string, string>>();
            foreach ((long participant, var expected) in ownedHomes.OrderBy(pair=>pair.Key))
            {
                OwnedHomeIdentity identity;
                try { identity=ReadOwnedHomeIdentity(participant, quantum.DescribeOwnedHomestead(participant)); }
                catch(Exception ex) { throw new InvalidOperationException($"Offline saved home validation failed for player {participant}: {ex.Message}", ex); }
                if (identity!=expected) throw new InvalidOperationException($"Offline saved home identity changed for player {participant}: expected {expected}, received {identity}.");
                // OwnerOnline is true only for the host's own home.
                proof.Add(new() { ["State"]="PASSED",["Action"]="offline-home-reload",["Player"]=playerId.ToString(),["Owner"]=participant.ToString(),["OwnerOnline"]=(participant==playerId).ToString(),["Homestead"]=identity.Homestead,["Home"]=identity.Home,["Cave"]=identity.Cave });
            }
            results.AddRange(proof);
            offlineHomeCheckPending=false; offlineHomeCheckPassed=true; gates["offline-home-reload"]="PASSED";
            monitor.Log("Offline saved homes PASSED for the host and every original farmhand. Farmhands may now rejoin for the remaining reload probes.", LogLevel.Info);
            WriteReport();
        }
        catch { gates["offline-home-reload"]="FAILED"; throw; }
    }
    /// <summary>
    /// Builds order-stable strings for the visit comparison: the farm mod's modData entries,
    /// buildings, stables with their pairing data, and map size, plus shared luck fields and a
    /// morning wake policy that must match fixed values. UpdateHost compares only eight fields; the
    /// MorningWake entries are recorded but not compared.
    /// </summary>
    private Dictionary<string, string> Snapshot(GameLocation location)
    {
        // Keys are sorted ordinally and joined as key=value with semicolons.
        var ownership=string.Join(";", location.modData.Pairs.Where(pair=>pair.Key.StartsWith("dortatro.QuantumFarm/", StringComparison.Ordinal)).OrderBy(pair=>pair.Key, StringComparer.Ordinal).Select(pair=>pair.Key+"="+pair.Value));
        // Sorted by tile so every replica gives the same text, e.g. type@x,y:owner:daysLeft.
        var buildings=string.Join(";", location.buildings.OrderBy(building=>building.tileX.Value).ThenBy(building=>building.tileY.Value).Select(building=>$"{building.buildingType.Value}@{building.tileX.Value},{building.tileY.Value}:{building.owner.Value}:{building.daysOfConstructionLeft.Value}"));
        var stablePairs=string.Join(";", location.buildings.OfType<Stable>().OrderBy(stable=>stable.owner.Value).ThenBy(stable=>stable.tileX.Value).ThenBy(stable=>stable.tileY.Value).Select(stable=>$"{stable.owner.Value}:{stable.HorseId}:{stable.modData.GetValueOrDefault("dortatro.QuantumFarm/PairedStable")}:{stable.modData.GetValueOrDefault("dortatro.QuantumFarm/PairedStableOwner")}"));
        var values=new Dictionary<string,string>{["Location"]=location.NameOrUniqueName,["Ownership"]=ownership,["Buildings"]=buildings,["StablePairs"]=stablePairs,["MapSize"]=$"{location.Map.Layers[0].LayerWidth}x{location.Map.Layers[0].LayerHeight}"};
        var quantum=helper.ModRegistry.GetApi<IQuantumFarmMultiplayerApi>("dortatro.QuantumFarm") ?? throw new InvalidOperationException("QuantumFarm multiplayer API is unavailable.");
        var luck=quantum.DescribeMultiplayerLuckState() ?? throw new InvalidOperationException("QuantumFarm shared Luck diagnostics are missing.");
        foreach (var name in new[]{"DailyLuck","DailyQuestType","DailyQuestId"})
        {
            if (!luck.TryGetValue(name, out var value) || value is null) throw new InvalidOperationException($"QuantumFarm shared Luck diagnostics are missing required field {name}.");
            values[name]=value;
        }
        // DailyLuck must parse with the invariant culture to a finite double, and DailyQuestType
        // must not be blank.
        if (!double.TryParse(values["DailyLuck"], NumberStyles.Float, CultureInfo.InvariantCulture, out var dailyLuck) || !double.IsFinite(dailyLuck) || string.IsNullOrWhiteSpace(values["DailyQuestType"]))
            throw new InvalidOperationException("QuantumFarm shared Luck diagnostics contain invalid DailyLuck or DailyQuestType.");
        var wakePolicy=quantum.DescribeMorningWakePolicy() ?? throw new InvalidOperationException("QuantumFarm morning wake diagnostics are missing.");
        if (!wakePolicy.TryGetValue("Authority", out var authority) || authority!="Host" || !wakePolicy.TryGetValue("TimeoutSeconds", out var timeout) || timeout!="30" || !wakePolicy.TryGetValue("JokeIntervalSeconds", out var interval) || interval!="7" || !wakePolicy.TryGetValue("JokeCount", out var count) || count!="500" || !wakePolicy.TryGetValue("SaveMenuClock", out var clock) || clock!="GuardedPostfix" || !wakePolicy.TryGetValue("RenderSurface", out var surface) || surface!="SaveGameMenuPostfix")
            throw new InvalidOperationException("QuantumFarm morning wake policy is not host-owned 30/7/500 with a guarded save-menu clock and in-menu renderer.");
        foreach (var pair in wakePolicy) values["MorningWake"+pair.Key]=pair.Value;
        return values;
    }
    /// <summary>
    /// True only when the object on the probe tile is a chest carrying this probe's fixture token;
    /// a missing location or object gives false.
    /// </summary>
    private bool TryFixtureChest(MultiplayerPacket packet, out Chest chest)
    {
        chest=Game1.getLocationFromName(packet.Location)?.objects.GetValueOrDefault(new Vector2(packet.X,packet.Y)) as Chest;
        return chest?.modData.GetValueOrDefault(FixtureKey)==packet.Values["fixture"];
    }
    private Chest GetFixtureChest(MultiplayerPacket packet) => TryFixtureChest(packet, out var chest) ? chest! : throw new InvalidOperationException("Fixture chest was missing/replaced in " + packet.Location);
    /// <summary>
    /// The host marks the overnight gate ready only for a save on a later day than the run started.
    /// </summary>
    public void OnSaved() { if (Context.IsMainPlayer && state=="WAITING_FOR_OVERNIGHT" && Game1.Date.TotalDays>startDay) { overnightSaved=true; WriteReport(); } }
    /// <summary>
    /// After the host reloads at the reload gate, this queues the offline-home check for
    /// UpdateHost.
    /// </summary>
    public void OnSaveLoaded() { if (IsActive && playerId==hostId && state=="WAITING_FOR_RELOAD" && sawTitle && !offlineHomeCheckPassed) offlineHomeCheckPending=true; }
    /// <summary>
    /// The host records farmhands that join during the reload wait before the check has passed;
    /// hello packets also pass through here.
    /// </summary>
    public void OnPeerConnecting(long incomingPlayerId) { if (playerId==hostId && incomingPlayerId!=playerId && state=="WAITING_FOR_RELOAD" && sawTitle && !offlineHomeCheckPassed) earlyReloadPeers.Add(incomingPlayerId); }
    /// <summary>
    /// Drops the peer's enrollment, so it must send hello again. Disconnects are expected while
    /// waiting for reconnect (recorded) or reload and do no harm before enrollment; at any other
    /// point the run fails.
    /// </summary>
    public void OnPeerDisconnected(PeerDisconnectedEventArgs e)
    {
        if (!IsActive || !Context.IsMainPlayer) return;
        readyPeers.Remove(e.Peer.PlayerID);
        if (state=="WAITING_FOR_RECONNECT") { sawDisconnect=true; disconnected.Add(e.Peer.PlayerID); }
        else if (state!="WAITING_FOR_RELOAD" && state!="WAITING_FOR_PEERS") Fail("A participant disconnected during a required probe. The run is incomplete; rerun after reconnect.");
    }
    /// <summary>
    /// Clears all live probe and lease state. The host may leave only at the reload gate; a
    /// farmhand may leave at any time and then waits for the host. Either way a new nonce and inbox
    /// are made, so the next hello re-enrolls this process and stale packets are dropped.
    /// </summary>
    public void OnReturnedToTitle()
    {
        if (!IsActive) return;
        ReleaseHeld(); requestPending=false; heldChest=null; heldLocation=null; activeMutexChest=null; activeMutexLocation=null; active=null; hostProbe=null; busyPeers=hostActivity=null; controlPaused=false; readyPeers.Clear(); offlineHomeCheckPending=offlineHomeCheckPassed=false;
        if (playerId==hostId && state!="WAITING_FOR_RELOAD") { Fail("Host left before the reload gate."); return; }
        if (playerId==hostId) { gates["offline-home-reload"]="PENDING"; earlyReloadPeers.Clear(); }
        sawTitle=true; state=playerId==hostId ? "WAITING_FOR_RELOAD" : "WAITING_FOR_HOST"; nonce=Guid.NewGuid().ToString("N"); inbox=new MultiplayerInbox(nonce, save, hostId);
        deadline=Now.AddMinutes(20); WriteReport();
    }
    /// <summary>
    /// Releases the lock only if this player holds it; while a request is still pending, heldChest
    /// stays set so the callback can recognise and clean up its own chest.
    /// </summary>
    private void ReleaseHeld() { if (heldByUs && heldChest?.GetMutex().IsLockHeld()==true) heldChest.GetMutex().ReleaseLock(); heldByUs=false; if (!requestPending) { heldChest=null; heldLocation=null; } }
    /// <summary>
    /// Warps back only when the same save and player are loaded, no warp, event or menu is under
    /// way and the original location exists; otherwise the player stays where they are.
    /// </summary>
    private void RestorePosition()
    {
        if (Context.IsWorldReady && Game1.uniqueIDForThisGame.ToString()==save && Game1.player.UniqueMultiplayerID==playerId && IsLocalWarpSettled() && !MultiplayerPlayerControl.HasActiveEvent && Game1.activeClickableMenu is null && Game1.getLocationFromName(originalLocation) is not null)
            Game1.warpFarmer(originalLocation,(int)originalTile.X,(int)originalTile.Y,false);
    }
    /// <summary>
    /// True once no warp is pending and the farmer, the current location and the location list all
    /// point to the same location object.
    /// </summary>
    private static bool IsLocalWarpSettled()
    {
        var location=Game1.currentLocation;
        return Game1.locationRequest is null && location is not null && ReferenceEquals(Game1.player.currentLocation,location) && ReferenceEquals(Game1.getLocationFromNameInLocationsList(location.NameOrUniqueName,location.isStructure.Value),location);
    }
    /// <summary>
    /// Ends the run in the given end state (FAILED by default): adds the frozen progress to the
    /// message, records a row, drops any lease and shipping bin, logs, and on the host broadcasts
    /// the final status to farmhands.
    /// </summary>
    private void Fail(string message, string terminal = "FAILED") { terminalProgress=CaptureProgress(); message=message+" "+FormatProgress(terminalProgress); state=terminal; terminalError=message; results.Add(new(){["State"]=terminal,["Error"]=message}); ReleaseHeld(); CloseShipping(); monitor.Log(message,terminal=="FAILED"?LogLevel.Error:LogLevel.Warn); if (Context.IsWorldReady && Context.IsMainPlayer) BroadcastStatus(); WriteReport(); }
    /// <summary>
    /// Closes the shipping bin through the API only when this run opened it and the same save,
    /// player and screen are still loaded; the flags clear either way.
    /// </summary>
    private void CloseShipping()
    {
        if (shippingRequested && Context.IsWorldReady && Game1.uniqueIDForThisGame.ToString()==save && Game1.player.UniqueMultiplayerID==playerId && Context.ScreenId==consentScreen)
            helper.ModRegistry.GetApi<IStorageMultiplayerApi>("garnovex.FjordStorage")?.MultiplayerShippingProbe("close");
        shippingRequested=false; shippingWaitingMenu=null;
    }
    /// <summary>
    /// Returns every run field to its starting value before a new confirm; reportPath, identity and
    /// nonce are set again by the caller.
    /// </summary>
    private void ResetRun()
    {
        ReleaseHeld(); readyPeers.Clear(); observedRunningPeers.Clear(); fixtures.Clear(); horseFixtures.Clear(); ownedHomes.Clear(); probes.Clear(); results.Clear();
        foreach (var key in gates.Keys.ToArray()) gates[key]="PENDING";
        active=hostProbe=null; barrier=null; busyPeers=hostActivity=null; sawTitle=sawDisconnect=false; disconnected.Clear(); cohort=Array.Empty<long>(); segment=0; overnightSaved=false; segmentKind=""; offlineHomeCheckPending=offlineHomeCheckPassed=false; earlyReloadPeers.Clear(); run=terminalError="";
        firstBusyAt=null; controlUpdatedAt=Now; driverPausedThisTick=false; localWarpTarget=""; localWarpTile=default; activeMutexChest=null; activeMutexLocation=null; terminalProgress=null; hostProgress.Clear();
    }
    /// <summary>
    /// Each packet goes to one recipient, addressed only to this mod's ID on that side.
    /// </summary>
    private void Send(MultiplayerPacket packet, long recipient) => helper.Multiplayer.SendMessage(packet, MessageType, new[]{helper.ModRegistry.ModID}, new[]{recipient});
    /// <summary>
    /// Sends gates and state to each enrolled farmhand with its nonce; a failure adds the error and
    /// the progress under Progress. keys, which farmhands unpack.
    /// </summary>
    private void BroadcastStatus()
    {
        var values=new Dictionary<string,string>(gates){["State"]=state};
        if (state is "FAILED" or "ABORTED")
        {
            values["Error"]=terminalError;
            foreach ((string key, string value) in terminalProgress ?? CaptureProgress()) values["Progress."+key]=value;
        }
        foreach ((long player, var packet) in readyPeers) Send(new MultiplayerPacket { Kind="status",RunId=run,SaveId=save,Nonce=packet.Nonce,Values=new(values) }, player);
    }
    /// <summary>
    /// Snapshot of the current probe, warp, inventory, lease and pause state for logs and reports;
    /// on the host hostProbe takes precedence over active.
    /// </summary>
    private Dictionary<string, string> CaptureProgress()
    {
        var current=hostProbe ?? active;
        var result=new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Action"]=current?.Action ?? "none",
            ["Step"]=(current?.Step ?? 0).ToString(),
            ["TargetLocation"]=localWarpTarget.Length>0 ? localWarpTarget : current?.Location ?? "",
            ["RequestedTile"]=localWarpTarget.Length>0 ? $"{localWarpTile.X},{localWarpTile.Y}" : "",
            ["ActualLocation"]=Game1.currentLocation?.NameOrUniqueName ?? "(loading)",
            ["FarmerLocation"]=Game1.player?.currentLocation?.NameOrUniqueName ?? "(none)",
            ["ActualTile"]=Game1.player is { } farmer ? $"{farmer.Tile.X},{farmer.Tile.Y}" : "",
            ["PendingWarp"]=Game1.locationRequest?.Name ?? "(none)",
            ["LocalStarted"]=localStarted.ToString(),
            ["LocalDone"]=localDone.ToString(),
            ["SettledTicks"]=localTicks.ToString(),
            ["InventoryTotal"]=observedInventoryTotal<0 ? "(unobserved)" : observedInventoryTotal.ToString(),
            ["InventoryExpected"]=current?.Values.GetValueOrDefault("expectedTotal", "") ?? "",
            ["InventorySettled"]=inventorySettled.ToString(),
            ["InventoryLeaseHeld"]=heldByUs.ToString(),
            ["IncrementLeaseAcquisitions"]=incrementLeaseAcquisitions.ToString(),
            ["MutexRequestPending"]=requestPending.ToString(),
            ["ControlPaused"]=controlPaused.ToString(),
            ["ControlPauseSeconds"]=pausedSeconds.ToString("0.###", CultureInfo.InvariantCulture),
            ["ControlWaitStartedUtc"]=firstBusyAt?.ToString("O") ?? "(none)",
            ["BusyPeerIds"]=string.Join(",", cohort.Where(id=>busyPeers?.IsBusy(id, Now)==true)),
            ["EarlyReloadPeerIds"]=string.Join(",", earlyReloadPeers.OrderBy(id=>id)),
            ["MissingPeerIds"]=Context.IsMainPlayer && barrier is not null ? string.Join(",", cohort.Prepend(playerId).Where(id=>!barrier.Replies.ContainsKey(id)).OrderBy(id=>id)) : ""
        };
        // Entries from MultiplayerPlayerControl.Describe are merged last and overwrite same-named
        // keys. FormatProgress reads CurrentEventId, EventUp, EventOver and ActiveMenuType, which
        // only this merge sets; the indexer throws when a key is absent.
        foreach ((string name, string value) in MultiplayerPlayerControl.Describe()) result[name]=value;
        return result;
    }
    private static string FormatProgress(IReadOnlyDictionary<string, string> progress) =>
        $"[step={progress["Step"]}, target={progress["TargetLocation"]}, actual={progress["ActualLocation"]}, " +
        $"pending-warp={progress["PendingWarp"]}, local-started={progress["LocalStarted"]}, local-done={progress["LocalDone"]}, " +
        $"inventory={progress["InventoryTotal"]}/{progress["InventoryExpected"]}, inventory-settled={progress["InventorySettled"]}, lease-held={progress["InventoryLeaseHeld"]}, " +
        $"event={progress["CurrentEventId"]}, event-up={progress["EventUp"]}, event-over={progress["EventOver"]}, menu={progress["ActiveMenuType"]}, control-paused={progress["ControlPaused"]}, " +
        $"missing-peers={progress["MissingPeerIds"]}]";
    /// <summary>
    /// Uses the frozen progress after the run has ended, otherwise a live snapshot.
    /// </summary>
    private void LogStatus() => monitor.Log($"[multiplayer] {state}; action={hostProbe?.Action ?? active?.Action ?? "none"}; checks={results.Count}; {FormatProgress(terminalProgress ?? CaptureProgress())}; {string.Join(", ", gates.Select(pair=>pair.Key+"="+pair.Value))}. Report: {reportPath}", LogLevel.Info);
    private void WriteReport()
    {
        // Nothing is written before confirm has set the path.
        if (string.IsNullOrEmpty(reportPath)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(reportPath)!);
        // Overwrites the whole report on each call.
        File.WriteAllText(reportPath, JsonSerializer.Serialize(new { state, save, playerId, hostId, build, run, lifecycle=segmentKind, gates, results, fixtures, horseFixtures, ownedHomes=ownedHomes.Values, lastProgress=terminalProgress ?? CaptureProgress(), clientProgress=hostProgress,
            proof="Real SMAPI transport, location and paired-horse replication, native chest mutex exclusion/conservation, overnight save, reconnect, offline saved-home ownership and reload. Pair with package regressions; this is not a proof of every game interleaving." }, new JsonSerializerOptions { WriteIndented=true }));
    }
    /// <summary>
    /// Maps the segment number a farmhand received to its name; segments run from 1 to 4.
    /// </summary>
    private static string LifecycleName(int segment) => segment switch { 1=>"connected",2=>"overnight",3=>"reconnect",4=>"reload",_=>throw new InvalidOperationException("Unknown multiplayer validation lifecycle segment.") };
    private string BuildFingerprint()
    {
        return MultiplayerBuildIdentity.Compute(helper);
    }
    /// <summary>
    /// Value records: ValidateOfflineReloadHomes relies on OwnedHomeIdentity equality comparing
    /// every field.
    /// </summary>
    private sealed record Fixture(string Location,int X,int Y,string Token);
    private sealed record HorseFixture(long Owner, Guid HorseId, string MainFarm, string Homestead);
    private sealed record OwnedHomeIdentity(long Owner, string Homestead, string Home, string Cave);
}
