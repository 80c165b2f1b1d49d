// Stand-in for the Thor's Fjord pack's other mods: what each one does here follows from the manifest it was loaded with.
using StardewModdingAPI;
using StardewValley;
using StardewValley.GameData.BigCraftables;
using StardewValley.Locations;

namespace ThorFjord.StandIns;

public sealed class StandInMod : Mod {
    /// <summary>The suites each mod exposes, as the validation coordinator registers them.</summary>
    private static readonly Dictionary<string, string[]> Suites = new(StringComparer.OrdinalIgnoreCase) {
        ["dortatro.QuantumFarm"] = new[] { "world", "travel", "quantumfarm", "farmhands", "construction", "progression", "farmhands.automation" },
        ["garnovex.FjordAutomation"] = new[] { "automation", "logistics" },
        ["garnovex.FjordCrafting"] = new[] { "crafting" },
        ["garnovex.FjordAquarium"] = new[] { "aquarium" },
        ["garnovex.FjordStorage"] = new[] { "storage" },
        ["garnovex.FjordMail"] = new[] { "progression.mail" },
        ["garnovex.FjordInfo"] = new[] { "information" },
        ["garnovex.FjordVisuals"] = new[] { "information.visuals" },
        ["garnovex.FjordQoL"] = new[] { "qol" },
        ["garnovex.FjordAccessibility"] = new[] { "qol.accessibility" },
        ["garnovex.FjordHorse"] = new[] { "qol.horse" },
        ["garnovex.FjordsWoods"] = new[] { "woods" },
        ["garnovex.ThorsFjordCoop"] = new[] { "coop" },
    };

    public override void Entry(IModHelper helper) {
        switch (ModManifest.UniqueID) {
            case "SMAPI.ConsoleCommands":
                helper.ConsoleCommands.Add("player_setmoney", "Sets the player's current money.\nUsage: player_setmoney AMOUNT", (_, args) => {
                    if (args.Length != 1 || !int.TryParse(args[0], out int money)) { Monitor.Log("Usage: player_setmoney AMOUNT", LogLevel.Error); return; }
                    Game1.player.Money = money;
                    Monitor.Log($"OK, you now have {money} gold.", LogLevel.Info);
                });
                // Only "debug ebi ID" is accepted here, while SMAPI's debug console command
                // forwards any game debug command to the game.
                helper.ConsoleCommands.Add("debug", "Runs a game debug command.\nUsage: debug ebi ID (starts the event with that ID in the current location)", (_, args) => {
                    if (args.Length != 2 || !args[0].Equals("ebi", StringComparison.OrdinalIgnoreCase)) { Monitor.Log("Usage: debug ebi ID", LogLevel.Error); return; }
                    Game1.currentLocation.startEvent(new Event("", null, args[1]));
                    Monitor.Log($"Started event {args[1]} in {Game1.currentLocation.NameOrUniqueName}.", LogLevel.Info);
                });
                break;
            case "garnovex.FjordQoL":
                DataLoader.BigCraftables(Game1.content)["garnovex.FjordQoL_TreasureMachine"] = new BigCraftableData { Name = "Treasure Machine", Price = 0, CanBePlacedOutdoors = false };
                break;
        }
    }

    public override object? GetApi() =>
        !Suites.TryGetValue(ModManifest.UniqueID, out string[]? ids) ? null
        : ModManifest.UniqueID == "garnovex.FjordCrafting" ? new CraftingApi(ids)
        : new SuiteApi(ids);
}

/// <summary>A mod's test suites, with the plain answers of a suite that has nothing to do: ready, complete, passed.</summary>
public class SuiteApi {
    private readonly string[] ids;
    public SuiteApi(string[] ids) => this.ids = ids;
    public IReadOnlyList<string> GetTestSuiteIds() => ids;
    public IReadOnlyList<string> GetTestDependencies(string suiteId) => Array.Empty<string>();
    public IDictionary<string, string> Preflight(string suiteId) => State(Context.IsWorldReady && Context.IsMainPlayer ? "READY" : "FAILED");
    public IDictionary<string, string> Setup(string suiteId) => State("READY");
    public IDictionary<string, string> Update(string suiteId) => State("COMPLETE");
    public IDictionary<string, string> Verify(string suiteId) => State("PASSED");
    public void Cleanup(string suiteId) { }
    private static IDictionary<string, string> State(string state) => new Dictionary<string, string> { ["State"] = state };
}

/// <summary>FjordCrafting's suite, and its manual ingredient fixture: one marked egg stack in the host's backpack and one in the kitchen fridge.</summary>
public sealed class CraftingApi : SuiteApi {
    private const string MarkerKey = "garnovex.FjordCrafting/ManualIngredientFixture";
    public CraftingApi(string[] ids) : base(ids) { }

    public IDictionary<string, string> ManageManualIngredientFixture(string action) {
        Inventory backpack = Game1.MasterPlayer.Items;
        Inventory fridge = ((FarmHouse)Game1.getLocationFromName("FarmHouse")!).fridge.Value.Items;
        string message;
        switch (action.ToLowerInvariant()) {
            case "populate":
                int slot = backpack.IndexOf(null!);
                if (Count(backpack) == 0 && slot < 0)
                    return Result("FAILED", "The host's backpack is full; no fixture was added.", backpack, fridge);
                if (Count(backpack) == 0)
                    backpack[slot] = Egg();
                if (Count(fridge) == 0)
                    fridge.Add(Egg());
                message = "Manual ingredient fixture populated: one marked egg stack in the host's backpack and one in the kitchen fridge.";
                break;
            case "status":
                message = "Manual ingredient fixture status read.";
                break;
            case "cleanup":
                for (int index = 0; index < backpack.Count; index++)
                    if (IsFixture(backpack[index])) backpack[index] = null!;
                fridge.RemoveAll(IsFixture);
                message = "Manual ingredient fixture removed.";
                break;
            default:
                return Result("FAILED", $"Unknown manual ingredient fixture action '{action}'. Use populate, status or cleanup.", backpack, fridge);
        }
        return Result("PASSED", message, backpack, fridge);
    }

    private static Item Egg() {
        var egg = ItemRegistry.Create("(O)176", 10);
        egg.modData[MarkerKey] = "true";
        return egg;
    }

    private static bool IsFixture(Item? item) => item?.modData.ContainsKey(MarkerKey) == true;
    private static int Count(IEnumerable<Item> items) => items.Count(IsFixture);
    private static IDictionary<string, string> Result(string state, string message, Inventory backpack, Inventory fridge) => new Dictionary<string, string> {
        ["State"] = state,
        ["Message"] = message,
        ["BackpackFixtureStacks"] = Count(backpack).ToString(),
        ["FridgeFixtureStacks"] = Count(fridge).ToString(),
    };
}
