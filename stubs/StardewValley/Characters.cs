// Stand-in for Stardew Valley 1.6's characters: farmers, villagers, horses, friendship, stats and buffs.
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Characters;
using StardewValley.Network;
using StardewValley.Pathfinding;

namespace StardewValley {
    public class Character {
        public string Name { get; set; } = "";
        public Vector2 Position { get; set; }
        public Vector2 Tile => new((int)(Position.X / 64), (int)(Position.Y / 64));
        public Point TilePoint => new((int)Tile.X, (int)Tile.Y);
        public GameLocation? currentLocation;
        public PathFindController? controller;
        public void Halt() { }
    }

    public class NPC : Character {
        public const int friendshipPointsPerHeartLevel = 250;
        public bool IsVillager { get; set; } = true;
        public bool CanSocialize => IsVillager;
    }

    public class Friendship {
        public int Points { get; set; }
    }

    public class Stats {
        private readonly Dictionary<string, uint> values = new();
        public uint Get(string key) => values.GetValueOrDefault(key);
        public void Set(string key, uint value) => values[key] = value;
    }

    public class BuffEffects {
        public readonly NetField<float> Speed = new();
    }

    public class Buff {
        public const int ENDLESS = -2;
        /// <summary>
        /// The display name and duration are dropped; the game's Buff keeps both.
        /// </summary>
        public Buff(string id, string? displayName = null, int duration = -1, BuffEffects? effects = null) {
            this.id = id;
            this.effects = effects ?? new();
        }
        public readonly string id;
        public readonly BuffEffects effects;
    }

    public class BuffManager {
        internal readonly Dictionary<string, Buff> AppliedBuffs = new();
        public float Speed => AppliedBuffs.Values.Sum(buff => buff.effects.Speed.Value);
    }

    public class FarmerTeam {
        public readonly NetFields globalInventories = new();
        public readonly NetField<bool> useSeparateWallets = new();
    }

    public class Farmer : Character {
        public const int MaxItems = 12;
        public long UniqueMultiplayerID { get; set; }
        public readonly NetField<Inventory> netItems = new(new Inventory());
        public Inventory Items => netItems.Value;
        public int Money { get; set; }
        public uint totalMoneyEarned;
        public readonly HashSet<int> achievements = new();
        public readonly HashSet<string> mailReceived = new();
        public readonly int[] experiencePoints = new int[6];
        public readonly Dictionary<string, Friendship> friendshipData = new();
        public readonly Stats stats = new();
        public readonly BuffManager buffs = new();
        public FarmerTeam team = new();
        public int health = 100, maxHealth = 100;
        public float Stamina { get; set; } = 270;
        public int MaxStamina { get; set; } = 270;
        public Horse? mount;
        public bool CanMove = true, UsingTool;
        public void applyBuff(Buff buff) => buffs.AppliedBuffs[buff.id] = buff;
        public bool couldInventoryAcceptThisItem(Item item) => Items.Any(slot => slot is null || slot.canStackWith(item) && slot.Stack + item.Stack <= slot.maximumStackSize());
        public Item? addItemToInventory(Item item) {
            // Only a stack that takes the whole new stack is merged; the game also fills stacks
            // partly and returns the rest.
            int index = Items.FindIndex(slot => slot is not null && slot.canStackWith(item) && slot.Stack + item.Stack <= slot.maximumStackSize());
            if (index >= 0) { Items[index].Stack += item.Stack; return null; }
            index = Items.IndexOf(null!);
            if (index < 0) return item;
            Items[index] = item;
            return null;
        }
    }

    public class WorldDate {
        public int TotalDays { get; set; }
    }

    public static class Utility {
        /// <summary>
        /// All three flags are ignored and only Game1.locations is visited, while the game also
        /// visits building interiors when includeInteriors is set.
        /// </summary>
        public static bool ForEachLocation(Func<GameLocation, bool> action, bool includeInteriors = true, bool includeGenerated = false, bool includeInactiveLocations = false)
            => Game1.locations.All(action);
        public static void ForEachCharacter(Func<NPC, bool> action) {
            foreach (var npc in Game1.locations.SelectMany(location => location.characters).ToArray())
                if (!action(npc)) return;
        }
        /// <summary>
        /// A fixed 10 for every character, where the game gives spouses and unmarried dateable
        /// villagers other limits.
        /// </summary>
        public static int GetMaximumHeartsForCharacter(Character character) => 10;
        public static bool tileWithinRadiusOfPlayer(int xTile, int yTile, int tileRadius, Farmer f)
            => Math.Abs(xTile - f.TilePoint.X) <= tileRadius && Math.Abs(yTile - f.TilePoint.Y) <= tileRadius;
    }
}

namespace StardewValley.Characters {
    public class Horse : NPC {
        public Horse() => IsVillager = false;
        public Guid HorseId { get; set; }
        public Farmer? rider;
        public readonly NetMutex mutex = new();
        public readonly NetField<long> ownerId = new();
    }
}
