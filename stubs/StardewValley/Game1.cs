// Stand-in for Stardew Valley 1.6's Game1: the game state the mod reads, and a new, unprogressed world.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using StardewValley.Buildings;
using StardewValley.Characters;
using StardewValley.Events;
using StardewValley.Locations;
using StardewValley.Logging;
using StardewValley.Menus;
using StardewValley.Minigames;

namespace StardewValley.Logging {
    public interface IGameLogger {
        void Info(string message);
    }
}

namespace StardewValley {
    public struct InputButton {
        public InputButton(Keys key) => this.key = key;
        public Keys key;
    }

    public class Options {
        public InputButton[] menuButton = { new(Keys.E), new(Keys.Escape) };
        public Keys getFirstKeyboardKeyFromInputButtonList(InputButton[] list) => list[0].key;
    }

    public class Game1 {
        public const int playingGameMode = 3;
        public static string version = "1.6.15";
        public static Game1 game1 = null!;
        public static IGameLogger log = null!;
        public static LocalizedContentManager content = new();
        public static Options options = new();
        public static int gameMode;
        public static ulong uniqueIDForThisGame;
        public static Farmer player = null!;
        public static Farmer MasterPlayer = null!;
        public static WorldDate Date = new();
        public static List<GameLocation> locations = new();
        public static GameLocation currentLocation = null!;
        public static IClickableMenu? activeClickableMenu;
        public static IMinigame? currentMinigame;
        public static FarmEvent? farmEvent;
        public static LocationRequest? locationRequest;
        public static bool eventUp, eventOver, warpingForForcedRemoteEvent, fadeToBlack, globalFade;
        public static List<Action> remoteEventQueue = new();
        public static Event? CurrentEvent => currentLocation?.currentEvent;
        public int instanceId;

        public static GameLocation? getLocationFromName(string name) => locations.FirstOrDefault(location => location.NameOrUniqueName == name);
        public static GameLocation? getLocationFromNameInLocationsList(string name, bool isStructure = false) => getLocationFromName(name);
        public static Farm getFarm() => (Farm)getLocationFromName("Farm")!;
        /// <summary>
        /// Only these two farmers count as online here, and when the local player is also the host
        /// they collapse to one entry; the game lists every connected farmer.
        /// </summary>
        public static IEnumerable<Farmer> getOnlineFarmers() => new[] { MasterPlayer, player }.Distinct();
        /// <summary>
        /// Moves the player at once, with the position set to tile times 64 pixels and flip
        /// ignored; the game's warp goes through a location request and a screen fade over later
        /// ticks.
        /// </summary>
        public static void warpFarmer(string locationName, int tileX, int tileY, bool flip) {
            currentLocation = getLocationFromName(locationName)!;
            player.currentLocation = currentLocation;
            player.Position = new Vector2(tileX * 64, tileY * 64);
        }

        /// <summary>Makes a new, unprogressed save: day 0, 500g, the player in the farmhouse, a horse with its stable, a few villagers.</summary>
        public static void loadForNewGame(ulong gameId, long playerId, long masterPlayerId) {
            game1 = new Game1();
            uniqueIDForThisGame = gameId;
            Date = new WorldDate();
            var house = new FarmHouse();
            var farm = new Farm();
            var town = new GameLocation("Town", 120, 110);
            locations = new List<GameLocation> { farm, house, town };
            foreach (string name in new[] { "Lewis", "Robin", "Pierre" })
                town.characters.Add(new NPC { Name = name, currentLocation = town });
            player = NewFarmer(playerId, "Thor", house);
            MasterPlayer = playerId == masterPlayerId ? player : NewFarmer(masterPlayerId, "Host", farm);
            var horseId = Guid.NewGuid();
            var stable = new Stable { HorseId = horseId };
            stable.buildingType.Value = "Stable";
            stable.tileX.Value = 20;
            stable.tileY.Value = 12;
            stable.owner.Value = masterPlayerId;
            farm.buildings.Add(stable);
            var horse = new Horse { Name = "Sleipnir", HorseId = horseId, currentLocation = farm, Position = new Vector2(21 * 64, 14 * 64) };
            horse.ownerId.Value = masterPlayerId;
            farm.characters.Add(horse);
            currentLocation = house;
            activeClickableMenu = null;
            eventUp = false;
            gameMode = playingGameMode;
        }

        private static Farmer NewFarmer(long id, string name, GameLocation location) {
            var farmer = new Farmer { UniqueMultiplayerID = id, Name = name, Money = 500, currentLocation = location, Position = new Vector2(5 * 64, 7 * 64) };
            farmer.Items.AddRange(new[] { ItemRegistry.Create("(O)388", 20), ItemRegistry.Create("(O)390", 15), ItemRegistry.Create("(O)472", 15) });
            while (farmer.Items.Count < Farmer.MaxItems)
                farmer.Items.Add(null!);
            return farmer;
        }

        /// <summary>One game tick: the current event runs its next command once no menu is open.</summary>
        public void Update(GameTime time) => currentLocation?.currentEvent?.Update(currentLocation, time);
    }
}
