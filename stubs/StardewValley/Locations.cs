// Stand-in for Stardew Valley 1.6's locations, buildings, maps and the stand-in event that `debug ebi` starts.
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Buildings;
using StardewValley.Menus;
using StardewValley.Objects;

namespace xTile.Layers {
    public class Layer {
        public int LayerWidth { get; set; }
        public int LayerHeight { get; set; }
    }
}

namespace xTile {
    public class Map {
        public List<Layers.Layer> Layers { get; } = new();
    }
}

namespace StardewValley.Buildings {
    public class Building {
        public readonly NetField<string> buildingType = new("");
        public readonly NetField<int> tileX = new(), tileY = new(), daysOfConstructionLeft = new();
        public readonly NetField<long> owner = new();
        public ModDataDictionary modData { get; } = new();
    }

    public class Stable : Building {
        public Guid HorseId { get; set; }
    }
}

namespace StardewValley.Events {
    /// <summary>An overnight farm event. The stand-in's Event implements it so that the game's event slots share one type.</summary>
    public interface FarmEvent { }
}

namespace StardewValley.Locations {
    public class FarmHouse : GameLocation {
        public FarmHouse() : base("FarmHouse", 12, 12) { }
        public readonly NetField<Chest> fridge = new(new Chest(true, new Vector2(6, 2)));
    }
}

namespace StardewValley {
    public class Warp {
        public int X { get; set; }
        public int Y { get; set; }
    }

    public class LocationRequest {
        public string Name { get; set; } = "";
    }

    public class GameLocation {
        public GameLocation(string name, int width, int height) {
            Name = name;
            Map.Layers.Add(new xTile.Layers.Layer { LayerWidth = width, LayerHeight = height });
        }
        public string Name { get; }
        /// <summary>
        /// Always the plain name; the game gives the unique name here for locations that have one,
        /// such as building interiors.
        /// </summary>
        public string NameOrUniqueName => Name;
        public readonly NetField<bool> isStructure = new();
        public xTile.Map Map { get; } = new();
        public readonly Dictionary<Vector2, Object> objects = new();
        public readonly List<NPC> characters = new();
        public readonly List<Building> buildings = new();
        public readonly List<Warp> warps = new();
        public ModDataDictionary modData { get; } = new();
        public Event? currentEvent;
        public string? lastQuestionKey;
        public bool CanItemBePlacedHere(Vector2 tile) => isTilePassable(tile) && !objects.ContainsKey(tile);
        /// <summary>
        /// Checks only that the tile lies inside the first layer's bounds, where the game also
        /// consults the map's tiles and their properties.
        /// </summary>
        public bool isTilePassable(Vector2 tile) => tile.X >= 0 && tile.Y >= 0 && tile.X < Map.Layers[0].LayerWidth && tile.Y < Map.Layers[0].LayerHeight;
        /// <summary>
        /// Always null, where the game reads the property from the tile on the named map layer.
        /// </summary>
        public string? doesTileHaveProperty(int xTile, int yTile, string propertyName, string layerName) => null;
        public void startEvent(Event evt) {
            currentEvent = evt;
            Game1.eventUp = true;
        }
    }

    public class Farm : GameLocation {
        public Farm() : base("Farm", 80, 65) { }
    }

    /// <summary>The stand-in event: a speech line, the pet question, a naming menu on Yes, one reward, then the end.</summary>
    public class Event : Events.FarmEvent {
        private string? answer, petName, received;
        /// <summary>
        /// The script text and asset name are ignored; the fixed steps in Update stand in for the
        /// game's script commands.
        /// </summary>
        public Event(string eventString, string? fromAssetName, string eventID) => id = eventID;
        public string id;
        public int CurrentCommand;
        public bool playerControlSequence, isFestival;
        public string? playerControlSequenceID;
        public Point playerControlTargetTile;
        public void receiveActionPress(int xTile, int yTile) { }
        public void Update(GameLocation location, GameTime time) {
            if (Game1.activeClickableMenu is not null) return;
            switch (CurrentCommand++) {
                case 0:
                    Game1.activeClickableMenu = new DialogueBox("A stray animal wanders up to your door.");
                    break;
                case 1:
                    location.lastQuestionKey = "pet";
                    Game1.activeClickableMenu = new DialogueBox("Would you like to adopt it?", new[] { new Response("No", "No"), new Response("Yes", "Yes") }, response => answer = response.responseKey);
                    break;
                case 2:
                    if (answer == "Yes") Game1.activeClickableMenu = new NamingMenu(name => petName = name, "Name your pet");
                    break;
                case 3:
                    var reward = ItemRegistry.Create("(O)72");
                    var menu = new ItemGrabMenu(new List<Item> { reward });
                    menu.exitFunction = () => received = menu.ItemsToGrabMenu.actualInventory.Contains(reward) ? null : reward.Name;
                    Game1.activeClickableMenu = menu;
                    break;
                default:
                    location.currentEvent = null;
                    Game1.eventUp = false;
                    Game1.log.Info($"Event {id} ended: answered {answer ?? "nothing"}, named {petName ?? "nothing"}, received {received ?? "nothing"}.");
                    break;
            }
        }
    }
}
