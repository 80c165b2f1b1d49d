/*
 * Wires the validation tooling into SMAPI: one console command routes to a release suite
 * coordinator, a multiplayer probe runner or a crafting fixture API, and game events feed those
 * runners. The two runners share one cutscene driver, which is enabled only while one of them
 * holds a cutscene authorization. That authorization string is compared each tick, so the driver
 * resets whenever the active run changes. The command handler keeps the release suite and
 * multiplayer probes mutually exclusive, and it blocks crafting fixture changes while either is
 * active.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using StardewModdingAPI;
using StardewModdingAPI.Events;

namespace ThorFjordValidation;

public sealed class ModEntry : Mod {
    /// <summary>
    /// Each runner lives in a PerScreen, so split-screen players get separate state; the factories
    /// build an instance lazily the first time a screen reads it.
    /// </summary>
    private StardewModdingAPI.Utilities.PerScreen<ValidationCoordinator> coordinators = null!;
    private StardewModdingAPI.Utilities.PerScreen<MultiplayerValidation> multiplayer = null!;
    private StardewModdingAPI.Utilities.PerScreen<TestCutsceneDriver> cutscenes = null!;
    private StardewModdingAPI.Utilities.PerScreen<string?> cutsceneAuthorization = null!;

    public override void Entry(IModHelper helper) {
        coordinators = new(() => new(helper, Monitor));
        multiplayer = new(() => new(helper, Monitor));
        cutscenes = new(() => new(message => Monitor.Log(message, LogLevel.Info)));
        cutsceneAuthorization = new(() => null);

        helper.ConsoleCommands.Add("tf_test", "Run all Thor's Fjord gameplay suites on a disposable save. Use confirm-destructive only for a progressed disposable save. The crafting actions install, inspect, or remove marked egg stacks in the host backpack and kitchen fridge for manual testing. Active tests automatically advance cutscene dialogue and make default event choices.\nUsage: tf_test all confirm\nUsage: tf_test all confirm-destructive\nUsage: tf_test multiplayer confirm\nUsage: tf_test multiplayer status\nUsage: tf_test multiplayer abort\nUsage: tf_test crafting populate\nUsage: tf_test crafting status\nUsage: tf_test crafting cleanup\nUsage: tf_test status\nUsage: tf_test abort\nUsage: tf_test report", (command, args) => {
            // Crafting fixture actions are refused while any validation run is active; a missing
            // action defaults to status.
            if (args.FirstOrDefault()?.Equals("crafting", StringComparison.OrdinalIgnoreCase) == true) {
                if (coordinators.Value.IsRunning || multiplayer.Value.IsActive) {
                    Monitor.Log("Finish or abort the active validation run before managing manual crafting fixtures.", LogLevel.Warn);
                    return;
                }
                ManageCraftingFixture(args.Skip(1).FirstOrDefault() ?? "status");
                return;
            }
            if (args.FirstOrDefault()?.Equals("multiplayer", StringComparison.OrdinalIgnoreCase) == true) {
                if (coordinators.Value.IsRunning) {
                    Monitor.Log("Finish or abort tf_test all before starting multiplayer probes.", LogLevel.Warn);
                    return;
                }
                multiplayer.Value.OnCommand(args.Skip(1).ToArray());
                return;
            }
            // Active multiplayer probes block only the all subcommand; status, abort, report and
            // other arguments still reach the coordinator.
            if (args.FirstOrDefault()?.Equals("all", StringComparison.OrdinalIgnoreCase) == true && multiplayer.Value.IsActive) {
                Monitor.Log("Finish or abort multiplayer probes before starting tf_test all.", LogLevel.Warn);
                return;
            }
            coordinators.Value.OnCommand(command, args);
        });
        helper.Events.GameLoop.UpdateTicked += (_, _) => {
            var activeReleaseRun = coordinators.Value.CutsceneAuthorization;
            var activeMultiplayerRun = multiplayer.Value.CutsceneAuthorization;
            // The release run wins when both runners report an authorization. The prefix keeps
            // equal run identifiers from the two runners distinct, so a change of owner still
            // triggers the reset below.
            var authorization = activeReleaseRun is not null ? "all:" + activeReleaseRun :
                activeMultiplayerRun is not null ? "multiplayer:" + activeMultiplayerRun : null;
            if (authorization != cutsceneAuthorization.Value) {
                cutscenes.Value.Reset();
                cutsceneAuthorization.Value = authorization;
            }
            // The driver reports whether it authorized cutscene input this tick, and that flag is
            // passed to both runners below.
            bool cutsceneInputAuthorized = cutscenes.Value.Update(authorization is not null);
            // A driver failure goes only to the runner that held authorization. The driver and the
            // cached authorization are then cleared, and neither runner updates on this tick.
            if (cutscenes.Value.Failure is { } cutsceneFailure) {
                if (activeReleaseRun is not null)
                    coordinators.Value.FailCutsceneDriver(cutsceneFailure);
                if (activeMultiplayerRun is not null)
                    multiplayer.Value.FailCutsceneDriver(cutsceneFailure);
                cutscenes.Value.Reset();
                cutsceneAuthorization.Value = null;
                return;
            }
            coordinators.Value.Update(cutsceneInputAuthorized);
            multiplayer.Value.Update(cutsceneInputAuthorized);
        };
        helper.Events.GameLoop.ReturnedToTitle += (_, _) => {
            cutscenes.Value.Reset();
            cutsceneAuthorization.Value = null;
            if (coordinators.Value.IsRunning)
                coordinators.Value.OnReturnedToTitle();
            // The coordinator is told only while it is running, but the multiplayer runner is told
            // every time.
            multiplayer.Value.OnReturnedToTitle();
        };
        helper.Events.GameLoop.Saved += (_, _) => multiplayer.Value.OnSaved();
        helper.Events.GameLoop.SaveLoaded += (_, _) => multiplayer.Value.OnSaveLoaded();
        helper.Events.Multiplayer.ModMessageReceived += (_, e) => multiplayer.Value.OnMessage(e);
        // Both the peer context event and the peer connected event call OnPeerConnecting, so it
        // can receive the same player ID more than once for one connection.
        helper.Events.Multiplayer.PeerContextReceived += (_, e) => multiplayer.Value.OnPeerConnecting(e.Peer.PlayerID);
        helper.Events.Multiplayer.PeerConnected += (_, e) => multiplayer.Value.OnPeerConnecting(e.Peer.PlayerID);
        helper.Events.Multiplayer.PeerDisconnected += (_, e) => multiplayer.Value.OnPeerDisconnected(e);
    }

    private void ManageCraftingFixture(string action) {
        var api = Helper.ModRegistry.GetApi<IManualCraftingFixtureApi>("garnovex.FjordCrafting");
        if (api is null) {
            Monitor.Log("FjordCrafting doesn't expose the manual ingredient fixture API. Build and deploy matching FjordCrafting and ThorFjordValidation packages together.", LogLevel.Error);
            return;
        }
        var result = api.ManageManualIngredientFixture(action);
        string Read(string key, string fallback) => result.TryGetValue(key, out var value) ? value : fallback;
        // A result without a State key counts as FAILED, and the chosen level applies to both log
        // lines; missing stack counts print as unknown.
        var level = Read("State", "FAILED") == "FAILED" ? LogLevel.Error : LogLevel.Info;
        Monitor.Log(Read("Message", "Crafting fixture command completed."), level);
        Monitor.Log($"Crafting fixture stacks: backpack={Read("BackpackFixtureStacks", "unknown")}, fridge={Read("FridgeFixtureStacks", "unknown")}.", level);
    }

    public override object GetApi() => new ReleaseValidationApi(Helper);
}
