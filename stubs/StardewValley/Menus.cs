// Stand-in for Stardew Valley 1.6's menus: each acts on the clicks and keys a player gives.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace StardewValley.Menus {
    public abstract class IClickableMenu {
        public const int borderWidth = 40, spaceToClearSideBorder = 16, spaceToClearTopBorder = 144;
        public int xPositionOnScreen, yPositionOnScreen, width = 800, height = 600;
        public Action? exitFunction;
        public virtual void receiveLeftClick(int x, int y, bool playSound = true) { }
        public virtual void receiveKeyPress(Keys key) {
            if (Game1.options.menuButton.Any(button => button.key == key) && readyToClose()) exitThisMenu();
        }
        public virtual bool readyToClose() => true;
        public void exitThisMenu() {
            if (ReferenceEquals(Game1.activeClickableMenu, this)) Game1.activeClickableMenu = null;
            exitFunction?.Invoke();
        }
    }

    public class ClickableComponent {
        public ClickableComponent(Rectangle bounds) => this.bounds = bounds;
        public Rectangle bounds;
    }

    public class Response {
        /// <summary>
        /// responseText is dropped here, while the game keeps it as the text shown for the choice.
        /// </summary>
        public Response(string responseKey, string responseText) => this.responseKey = responseKey;
        public string responseKey;
    }

    public class DialogueBox : IClickableMenu {
        private readonly Action<Response>? answered;
        public DialogueBox(string dialogue) { }
        public DialogueBox(string dialogue, Response[] responses, Action<Response>? answered = null) : this(dialogue) {
            this.responses = responses;
            this.answered = answered;
            isQuestion = true;
        }
        public Response[]? responses;
        public bool isQuestion, transitioning;
        public int selectedResponse = -1;
        public override void receiveLeftClick(int x, int y, bool playSound = true) {
            if (isQuestion && (selectedResponse < 0 || selectedResponse >= responses!.Length)) return;
            exitThisMenu();
            if (isQuestion) answered?.Invoke(responses![selectedResponse]);
        }
    }

    public class TextBox {
        public string Text { get; set; } = "";
    }

    public class NamingMenu : IClickableMenu {
        public delegate void doneNamingBehavior(string s);
        private readonly doneNamingBehavior doneNaming;
        /// <summary>
        /// The title is not stored, unlike the game's menu, which shows it above the text box.
        /// </summary>
        public NamingMenu(doneNamingBehavior b, string title, string? defaultName = null) {
            doneNaming = b;
            textBox.Text = defaultName ?? "";
        }
        public TextBox textBox = new();
        public int minLength = 1;
        public void textBoxEnter(TextBox sender) {
            if (sender.Text.Length < minLength) return;
            exitThisMenu();
            doneNaming(sender.Text);
        }
    }

    public class InventoryMenu : IClickableMenu {
        public InventoryMenu(int x, int y, IList<Item> actualInventory) {
            this.actualInventory = actualInventory;
            for (int slot = 0; slot < actualInventory.Count; slot++)
                inventory.Add(new ClickableComponent(new Rectangle(x + slot % 12 * 64, y + slot / 12 * 64, 64, 64)));
        }
        public IList<Item> actualInventory;
        public List<ClickableComponent> inventory = new();
        public int SlotAt(int x, int y) => inventory.FindIndex(slot => slot.bounds.Contains(x, y));
    }

    public class ItemGrabMenu : IClickableMenu {
        public ItemGrabMenu(IList<Item> inventory) {
            ItemsToGrabMenu = new InventoryMenu(100, 100, inventory);
            this.inventory = new InventoryMenu(100, 400, Game1.player.Items);
        }
        public InventoryMenu ItemsToGrabMenu, inventory;
        public Item? heldItem, sourceItem;
        public object? context;
        public bool shippingBin, reverseGrab, showReceivingMenu = true;
        public int source;
        public override void receiveLeftClick(int x, int y, bool playSound = true) {
            int slot = ItemsToGrabMenu.SlotAt(x, y);
            if (slot < 0 || ItemsToGrabMenu.actualInventory[slot] is not { } item) return;
            ItemsToGrabMenu.actualInventory[slot] = Game1.player.addItemToInventory(item)!;
        }
        public override bool readyToClose() => heldItem is null;
    }

    public class ItemListMenu : IClickableMenu {
        public ClickableComponent okButton = new(new Rectangle(0, 0, 64, 64));
    }

    /// <summary>
    /// These menus exist only as types with the base class's key handling; the game's versions draw
    /// and run their own screens.
    /// </summary>
    public class ReadyCheckDialog : IClickableMenu { }
    public class TutorialMenu : IClickableMenu { }
    public class ShippingMenu : IClickableMenu { }
    public class SaveGameMenu : IClickableMenu { }
    public class LevelUpMenu : IClickableMenu { }
}
