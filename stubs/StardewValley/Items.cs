// Stand-in for Stardew Valley 1.6's items, inventories, chests and game data.
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.GameData.BigCraftables;
using StardewValley.GameData.Machines;
using StardewValley.GameData.Objects;
using StardewValley.Network;

namespace StardewValley {
    public class ModDataDictionary : Dictionary<string, string> {
        public IEnumerable<KeyValuePair<string, string>> Pairs => this;
    }

    public abstract class Item : INetObject<NetFields> {
        public NetFields NetFields { get; } = new();
        public ModDataDictionary modData { get; } = new();
        public string ItemId { get; set; } = "";
        public string TypeDefinitionId { get; set; } = "(O)";
        public string QualifiedItemId => TypeDefinitionId + ItemId;
        public string Name { get; set; } = "";
        public int Stack { get; set; } = 1;
        public bool IsRecipe { get; set; }
        public virtual int maximumStackSize() => 999;
        /// <summary>
        /// Matches on qualified id and name only; the game's Object also requires equal quality and
        /// other item state before two stacks merge.
        /// </summary>
        public bool canStackWith(Item? other) => other is not null && other.QualifiedItemId == QualifiedItemId && other.Name == Name;
        public Item getOne() {
            var one = ItemRegistry.Create(QualifiedItemId);
            foreach (var pair in modData) one.modData[pair.Key] = pair.Value;
            return one;
        }
    }

    public class Object : Item {
        public const int booksCategory = -102;
    }

    public static class ItemRegistry {
        /// <summary>
        /// Every id becomes an Object typed (BC) or (O), and an id with no closing parenthesis is
        /// kept whole; an unknown id gives an unnamed item, where the game returns an error item.
        /// </summary>
        public static Item Create(string itemId, int amount = 1) {
            bool bigCraftable = itemId.StartsWith("(BC)");
            string id = itemId[(itemId.IndexOf(')') + 1)..];
            var item = new Object { ItemId = id, TypeDefinitionId = bigCraftable ? "(BC)" : "(O)", Stack = amount };
            if (!bigCraftable && DataLoader.Objects(Game1.content).TryGetValue(id, out var data)) item.Name = data.Name;
            else if (bigCraftable && DataLoader.BigCraftables(Game1.content).TryGetValue(id, out var big)) item.Name = big.Name;
            return item;
        }
    }

    public class Inventory : List<Item>, INetObject<NetFields> {
        public NetFields NetFields { get; } = new();
    }
}

namespace StardewValley.Objects {
    public class Chest : StardewValley.Object {
        public enum SpecialChestTypes { None, MiniShippingBin, JunimoChest }
        private readonly NetMutex mutex = new();
        public readonly NetField<Inventory> netItems = new(new Inventory());
        public readonly NetField<SpecialChestTypes> specialChestType = new();
        public readonly NetField<string?> globalInventoryId = new();
        public readonly NetFields separateWalletItems = new();
        /// <summary>
        /// playerChest and tileLocation are ignored here, while the game's constructor keeps both.
        /// </summary>
        public Chest(bool playerChest, Vector2 tileLocation, string itemId = "130") { ItemId = itemId; TypeDefinitionId = "(BC)"; Name = "Chest"; }
        public Inventory Items => netItems.Value;
        public string? GlobalInventoryId => globalInventoryId.Value;
        public SpecialChestTypes SpecialChestType => specialChestType.Value;
        public NetMutex GetMutex() => mutex;
    }
}

namespace StardewValley.GameData.Objects {
    public class ObjectData {
        public string Name = "";
        public int Category;
    }
}

namespace StardewValley.GameData.BigCraftables {
    public class BigCraftableData {
        public string Name = "";
        public int Price;
        public bool CanBePlacedIndoors = true;
        public bool CanBePlacedOutdoors = true;
    }
}

namespace StardewValley.GameData.Machines {
    public class MachineData { }
}

namespace StardewValley {
    public class LocalizedContentManager {
        private readonly Dictionary<string, object> assets = new() {
            ["Data/Objects"] = new Dictionary<string, ObjectData> {
                ["72"] = new() { Name = "Diamond" },
                ["176"] = new() { Name = "Egg" },
                ["388"] = new() { Name = "Wood" },
                ["390"] = new() { Name = "Stone" },
                ["472"] = new() { Name = "Parsnip Seeds" },
                ["Book_Speed"] = new() { Name = "Way Of The Wind pt. 1", Category = Object.booksCategory },
                ["Book_Crabbing"] = new() { Name = "The Art O' Crabbing", Category = Object.booksCategory },
                ["SkillBook_0"] = new() { Name = "Stardew Valley Almanac", Category = Object.booksCategory },
            },
            ["Data/CraftingRecipes"] = new Dictionary<string, string> { ["Chest"] = "388 50/Home/130 true/default/" },
            ["Data/BigCraftables"] = new Dictionary<string, BigCraftableData> { ["130"] = new() { Name = "Chest", Price = 1 } },
            ["Data/Machines"] = new Dictionary<string, MachineData> { ["(BC)13"] = new() },
        };
        /// <summary>
        /// Only the tables above exist, and any other asset name throws KeyNotFoundException,
        /// instead of loading from the game's content files.
        /// </summary>
        public T Load<T>(string assetName) => (T)assets[assetName];
    }

    public static class DataLoader {
        public static Dictionary<string, ObjectData> Objects(LocalizedContentManager content) => content.Load<Dictionary<string, ObjectData>>("Data/Objects");
        public static Dictionary<string, string> CraftingRecipes(LocalizedContentManager content) => content.Load<Dictionary<string, string>>("Data/CraftingRecipes");
        public static Dictionary<string, BigCraftableData> BigCraftables(LocalizedContentManager content) => content.Load<Dictionary<string, BigCraftableData>>("Data/BigCraftables");
        public static Dictionary<string, MachineData> Machines(LocalizedContentManager content) => content.Load<Dictionary<string, MachineData>>("Data/Machines");
    }
}
