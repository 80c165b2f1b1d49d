/*
 * Drives game events unattended for disposable test characters, one Update call per tick. On the
 * first tick with a world, it binds to the current save, player and screen. It then tracks which
 * event, menu and minigame it has taken ownership of, and feeds them native clicks, key presses or
 * walking steps. Menus are answered through their own handlers, rewards are collected only when
 * the inventory can take them, and minigames and player-control walks are delegated to
 * TestCutsceneMinigames. Any unsupported state sets Failure once and logs it. Update then keeps
 * reporting ownership until Reset or a disabled Update clears everything, including stored walk
 * state.
 */
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;
using StardewValley.Minigames;
using StardewValley.Objects;
using StardewValley.Pathfinding;
using ThorFjord.Multiplayer;

namespace ThorFjordValidation;

/// <summary>Advances disposable test characters through events using native game state and menu input.</summary>
internal sealed class TestCutsceneDriver
{
    /// <summary>
    /// Delay after each logged action before the next attempt; walking steps that report no action
    /// are not throttled by it.
    /// </summary>
    private const long ActionIntervalMilliseconds = 250;
    /// <summary>
    /// 1,200,000 ms is 20 minutes, counted from startedAt, which restarts whenever a different
    /// event object becomes the owner.
    /// </summary>
    private const long MaximumEventMilliseconds = 1_200_000;

    private readonly Action<string> log;
    /// <summary>
    /// Clock used for the timeout and action spacing; injectable, and defaults to
    /// Environment.TickCount64.
    /// </summary>
    private readonly Func<long> milliseconds;
    /// <summary>
    /// Together with saveId, playerId, boundPlayer and screenId, this records the identity captured
    /// on the first tick with a world; any later mismatch is a failure.
    /// </summary>
    private bool bound;
    private ulong saveId;
    private long playerId;
    private Farmer? boundPlayer;
    private int screenId;
    /// <summary>
    /// Kept as object because it holds either a location Event or Game1.farmEvent.
    /// </summary>
    private object? owner;
    /// <summary>
    /// previousEvent and previousMenu are written in Update's finally block, so they describe the
    /// end of the prior tick and show whether a new menu followed the owned event.
    /// </summary>
    private object? previousEvent;
    private IClickableMenu? ownedMenu;
    private IClickableMenu? previousMenu;
    /// <summary>
    /// A menu already open before the driver saw an event; it is never claimed.
    /// </summary>
    private IClickableMenu? excludedMenu;
    private IMinigame? ownedMinigame;
    private long startedAt;
    private long nextActionAt;
    private long actionNumber;
    /// <summary>
    /// Compared by reference, so each naming menu instance is submitted once even if it stays open
    /// for several ticks.
    /// </summary>
    private readonly HashSet<IClickableMenu> submittedNames = new(ReferenceEqualityComparer.Instance);
    internal string? Failure { get; private set; }
    internal bool HasPendingInteraction => this.owner is not null || this.ownedMenu is not null || this.ownedMinigame is not null;

    internal TestCutsceneDriver(Action<string> log, Func<long>? milliseconds = null)
    {
        this.log = log;
        this.milliseconds = milliseconds ?? (() => Environment.TickCount64);
    }

    /// <summary>
    /// Removes the owned event's stored walk before dropping the reference, since the walk table is
    /// keyed by that event.
    /// </summary>
    internal void Reset()
    {
        TestCutsceneMinigames.ResetPlayerControl(this.owner as Event);
        this.bound = false;
        this.boundPlayer = null;
        this.owner = this.previousEvent = null;
        this.ownedMenu = this.previousMenu = this.excludedMenu = null;
        this.ownedMinigame = null;
        this.Failure = null;
        this.submittedNames.Clear();
        this.startedAt = this.nextActionAt = this.actionNumber = 0;
    }

    /// <returns>Whether this driver still owns native automation state.</returns>
    internal bool Update(bool enabled)
    {
        // Disabling drops all ownership, and returns false to report that no automation state is
        // held.
        if (!enabled)
        {
            this.Reset();
            return false;
        }
        // A failed driver stops sending input but still returns true until it is reset.
        if (this.Failure is not null)
            return true;
        // Losing the world is only a failure once binding has happened; before that, Update just
        // returns false.
        if (Game1.game1 is null || Game1.player is null)
        {
            if (this.bound)
                this.Fail("The authorized cutscene world is no longer available.");
            return this.Failure is not null;
        }
        if (!this.bound)
        {
            this.bound = true;
            this.saveId = Game1.uniqueIDForThisGame;
            this.playerId = Game1.player.UniqueMultiplayerID;
            this.boundPlayer = Game1.player;
            this.screenId = Game1.game1.instanceId;
            // With no event running at bind time, any open menu was not opened by an event and is
            // excluded.
            if (Game1.currentLocation?.currentEvent is null && Game1.farmEvent is null)
                this.excludedMenu = Game1.activeClickableMenu;
        }
        else if (!ReferenceEquals(this.boundPlayer, Game1.player) || this.saveId != Game1.uniqueIDForThisGame
            || this.playerId != Game1.player.UniqueMultiplayerID || this.screenId != Game1.game1.instanceId)
        {
            this.Fail("The save, local player, or screen changed during cutscene automation.");
            return true;
        }

        // The location's event takes precedence over a farm event.
        object? current = Game1.currentLocation?.currentEvent ?? Game1.farmEvent;
        IClickableMenu? menu = Game1.activeClickableMenu;
        bool playerControl = MultiplayerPlayerControl.HasActiveEvent;
        bool pending = this.HasPendingInteraction;
        long now = this.milliseconds();
        try
        {
            if (current is not null)
            {
                if (!ReferenceEquals(this.owner, current))
                {
                    TestCutsceneMinigames.ResetPlayerControl(this.owner as Event);
                    this.owner = current;
                    this.startedAt = now;
                    // If the menu is unchanged since the last tick and no event was running then,
                    // it predates this event. Example: menu M is open with no event, then event E
                    // starts with M still open, so M is excluded.
                    if (ReferenceEquals(this.previousMenu, menu) && this.previousEvent is null)
                        this.excludedMenu = menu;
                }
                // Menus shown while the event runs are claimed if CanOwnMenu allows them.
                if (menu is not null && !ReferenceEquals(menu, this.excludedMenu) && CanOwnMenu(menu))
                    this.ownedMenu = menu;
                if (Game1.currentMinigame is not null)
                    this.ownedMinigame = Game1.currentMinigame;
            }
            else if (this.owner is not null && menu is not null && !ReferenceEquals(menu, this.excludedMenu)
                && !ReferenceEquals(menu, this.previousMenu) && (ReferenceEquals(this.previousEvent, this.owner)
                    || ReferenceEquals(this.previousMenu, this.ownedMenu)) && CanOwnMenu(menu))
                this.ownedMenu = menu;
            // Ownership of a menu or minigame that is no longer active is dropped, so a closed one
            // is never driven.
            if (this.ownedMenu is not null && !ReferenceEquals(this.ownedMenu, menu))
                this.ownedMenu = null;
            if (this.ownedMinigame is not null && !ReferenceEquals(this.ownedMinigame, Game1.currentMinigame))
                this.ownedMinigame = null;
            // Returns false when there is no player-control event and nothing was or is owned.
            if (!(playerControl || pending || this.HasPendingInteraction))
                return false;
            if (this.owner is not null
                && now - this.startedAt > MaximumEventMilliseconds)
            {
                this.Fail("Native cutscene exceeded the 20 minute automation bound.");
                return true;
            }
            // Precedence inside this block: owned menu first, then owned minigame when no menu is
            // open, then a player-control walk. A false result from the helpers means unsupported
            // and fails; true with a null action means waiting.
            if (now >= this.nextActionAt)
            {
                string? action = null;
                // Captured so that, if an action swaps the active menu, ownership can follow the
                // new one.
                var beforeMenu = Game1.activeClickableMenu;
                if (this.ownedMenu is not null)
                    action = this.AdvanceMenu(this.ownedMenu);
                else if (menu is null && this.ownedMinigame is not null && !TestCutsceneMinigames.TryAdvance(this.ownedMinigame, out action))
                    this.Fail("Unsupported event minigame: " + this.ownedMinigame.GetType().FullName + ".");
                else if (menu is null && this.ownedMinigame is null && this.owner is Event ownedEvent && ownedEvent.playerControlSequence
                    && ReferenceEquals(ownedEvent, Game1.currentLocation?.currentEvent)
                    && !TestCutsceneMinigames.TryAdvancePlayerControl(ownedEvent, out action))
                    this.Fail("Unsupported event player-control sequence.");
                if (action is not null)
                {
                    this.nextActionAt = now + ActionIntervalMilliseconds;
                    this.log($"Test cutscene action #{++this.actionNumber}: {this.DescribeOwner()} Action={action}.");
                    var opened = Game1.activeClickableMenu;
                    // A newly opened menu is adopted if ownable; otherwise ownership is cleared
                    // rather than kept on the menu that closed.
                    if (!ReferenceEquals(opened, beforeMenu))
                        this.ownedMenu = opened is not null && CanOwnMenu(opened) ? opened : null;
                }
            }
            // The event is released only after it ends and nothing it opened is still active.
            if (current is null && !playerControl && this.ownedMenu is null && this.ownedMinigame is null)
            {
                TestCutsceneMinigames.ResetPlayerControl(this.owner as Event);
                this.owner = null;
            }
            return true;
        }
        catch (Exception exception)
        {
            // Exceptions from native handlers, and those thrown here for missing parts, become a
            // single failure that records only the exception type.
            this.Fail("Native cutscene input failed with " + exception.GetType().Name + ".");
            return true;
        }
        finally
        {
            // Runs on every exit from the try, including early returns and caught exceptions.
            this.previousEvent = current;
            this.previousMenu = Game1.activeClickableMenu;
        }
    }

    private static bool CanOwnMenu(IClickableMenu menu)
    {
        // Shipping, save and level-up menus are left to the game, as are item grab menus tied to
        // the shipping bin, to chests, or with source 1.
        return menu is not (ShippingMenu or SaveGameMenu or LevelUpMenu)
            && (menu is not ItemGrabMenu grab
                || !grab.shippingBin && grab.source != 1 && grab.sourceItem is not Chest && grab.context is not Chest);
    }

    private string DescribeOwner()
    {
        // Used in logs; an Event shows its id through SafeId, and a farm event shows its type
        // name.
        return "Event=" + SafeId((this.owner as Event)?.id ?? this.owner?.GetType().Name)
            + " Command=" + ((this.owner as Event)?.CurrentCommand.ToString() ?? "(none)")
            + " Menu=" + (Game1.activeClickableMenu?.GetType().FullName ?? "(none)");
    }

    private static string SafeId(string? id)
    {
        // Truncates to 96 characters and replaces control characters with '_' so each log entry
        // stays on one line.
        return string.IsNullOrEmpty(id) ? "(none)"
            : new string(id.Take(96).Select(c => char.IsControl(c) ? '_' : c).ToArray());
    }

    private void Fail(string message)
    {
        // Only the first failure is kept; later calls are ignored.
        if (this.Failure is not null)
            return;
        this.Failure = message + " " + this.DescribeOwner();
        this.log("Test cutscene failed: " + this.Failure);
    }

    private string? AdvanceMenu(IClickableMenu menu)
    {
        // Acts only while the menu is still the active one; otherwise reports no action.
        if (!ReferenceEquals(Game1.activeClickableMenu, menu))
            return null;
        switch (menu)
        {
            case DialogueBox dialogue:
                // Waits while the dialogue is transitioning.
                if (dialogue.transitioning)
                    return null;
                if (dialogue.isQuestion)
                {
                    var responses = dialogue.responses;
                    if (responses is null || responses.Length == 0)
                        throw new InvalidOperationException("Event question has no responses.");
                    // Sets the chosen index, then clicks so the dialogue's own click handler
                    // processes the selection.
                    int index = SelectResponse(dialogue);
                    dialogue.selectedResponse = index;
                    dialogue.receiveLeftClick(0, 0, playSound: false);
                    return "question response-index=" + index;
                }
                dialogue.receiveLeftClick(0, 0, playSound: false);
                return "dialogue advance";
            case NamingMenu naming:
                // Returns null on later ticks for an already submitted menu, so nothing is logged
                // or throttled.
                if (!this.submittedNames.Add(naming))
                    return null;
                if (naming.textBox is null)
                    throw new InvalidOperationException("Event naming field is unavailable.");
                // Fills only when the current text is too short. Example: minLength 15 gives "Test
                // AnimalXXXX"; minLength 5 leaves "Test Animal", which is already longer.
                if (naming.textBox.Text.Length < naming.minLength)
                    naming.textBox.Text = "Test Animal".PadRight(naming.minLength, 'X');
                naming.textBoxEnter(naming.textBox);
                return "submit native default name";
            case ItemListMenu items:
                Click(items, items.okButton.bounds.Center);
                return "acknowledge event item list";
            case ItemGrabMenu reward:
                return this.AdvanceReward(reward);
            // Waits without input.
            case ReadyCheckDialog:
                return null;
            case TutorialMenu tutorial:
                // Clicks a point near the bottom-right corner, derived from the menu's bounds and
                // the border constants.
                Click(tutorial, new Point(
                    tutorial.xPositionOnScreen + tutorial.width - IClickableMenu.borderWidth - IClickableMenu.spaceToClearSideBorder - 32,
                    tutorial.yPositionOnScreen + tutorial.height - IClickableMenu.borderWidth - IClickableMenu.spaceToClearTopBorder + 48));
                return "acknowledge native tutorial";
            default:
                // Any other menu type fails the run and is left untouched.
                this.Fail("Unsupported event menu: " + menu.GetType().FullName + ".");
                return null;
        }
    }

    private static int SelectResponse(DialogueBox dialogue)
    {
        // Order of choice is a "Mushrooms" key anywhere, then "Yes" for the "pet" question, then
        // the first response. Example: keys [Bats, Mushrooms] give index 1.
        var responses = dialogue.responses!;
        int mushrooms = Array.FindIndex(responses, response => string.Equals(response.responseKey, "Mushrooms", StringComparison.OrdinalIgnoreCase));
        if (mushrooms >= 0)
            return mushrooms;
        if (string.Equals(Game1.currentLocation?.lastQuestionKey, "pet", StringComparison.Ordinal))
        {
            int yes = Array.FindIndex(responses, response => string.Equals(response.responseKey, "Yes", StringComparison.OrdinalIgnoreCase));
            if (yes >= 0)
                return yes;
        }
        return 0;
    }

    private string? AdvanceReward(ItemGrabMenu reward)
    {
        // Deposit or shared-container menus fail before any item is moved.
        if (!CanOwnMenu(reward) || reward.reverseGrab || !reward.showReceivingMenu)
        {
            this.Fail("Event item menu requires an unsupported deposit or shared-container action; all items were preserved.");
            return null;
        }
        if (reward.ItemsToGrabMenu is null || reward.inventory is null)
            throw new InvalidOperationException("Event item menu inventories are unavailable.");
        // Waits until InventoryReplication reports the player's items and the reward list as
        // settled.
        if (!InventoryReplication.IsSettled(Game1.player.netItems)
            || !InventoryReplication.IsSettled(Game1.player.Items)
            || !InventoryReplication.IsSettled(reward.ItemsToGrabMenu.actualInventory))
            return null;
        // An item on the cursor from an earlier click is placed first. It goes into the first slot
        // that is empty, or stackable and below its maximum, within both slot lists.
        if (reward.heldItem is { } heldItem)
        {
            for (int slot = 0; slot < reward.inventory.actualInventory.Count && slot < reward.inventory.inventory.Count; slot++)
            {
                Item? existing = reward.inventory.actualInventory[slot];
                if (existing is null || existing.canStackWith(heldItem) && existing.Stack < existing.maximumStackSize())
                {
                    Click(reward, reward.inventory.inventory[slot].bounds.Center);
                    return "store held event reward";
                }
            }
            this.Fail("Player inventory is full; the held event reward and menu were preserved.");
            return null;
        }
        // Otherwise collects the first non-null reward by clicking its visible slot, one item per
        // action.
        for (int index = 0; index < reward.ItemsToGrabMenu.actualInventory.Count; index++)
        {
            var item = reward.ItemsToGrabMenu.actualInventory[index];
            if (item is not null)
            {
                if (index >= reward.ItemsToGrabMenu.inventory.Count)
                    throw new InvalidOperationException("Event reward has no native visible inventory slot.");
                // Recipes and the three listed item ids skip the capacity check; any other reward
                // the inventory cannot accept fails the run.
                if (!item.IsRecipe && item.QualifiedItemId is not "(O)326" and not "(O)102" and not "(O)434"
                    && !Game1.player.couldInventoryAcceptThisItem(item))
                {
                    this.Fail("Player inventory is full; the event reward and menu were preserved.");
                    return null;
                }
                Click(reward, reward.ItemsToGrabMenu.inventory[index].bounds.Center);
                return "collect event reward";
            }
        }
        // Once everything is collected and the menu reports it is ready, it is closed with the
        // first keyboard key bound to the menu button.
        if (!reward.readyToClose())
            return null;
        reward.receiveKeyPress(Game1.options.getFirstKeyboardKeyFromInputButtonList(Game1.options.menuButton));
        return "finish collected event rewards";
    }

    private static void Click(IClickableMenu menu, Point point)
    {
        menu.receiveLeftClick(point.X, point.Y, playSound: false);
    }
}

/// <summary>Advances Stardew's native, narrowly identified unattended cutscene minigames.</summary>
internal static class TestCutsceneMinigames
{
    /// <summary>
    /// Walk state for each event; ConditionalWeakTable keys weakly, so an entry does not keep its
    /// Event alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Event, WalkState> walks = new();

    internal static void ResetPlayerControl(Event? owner)
    {
        if (owner is not null)
            walks.Remove(owner);
    }

    /// <summary>
    /// Returns false for unsupported cases, which the driver turns into a failure. It returns true
    /// when supported, with action set only when the search is performed.
    /// </summary>
    internal static bool TryAdvancePlayerControl(Event owner, out string? action)
    {
        action = null;
        if (owner is null || !ReferenceEquals(Game1.CurrentEvent, owner) || !owner.playerControlSequence)
            return false;
        // Only two sequence ids are supported, and each must still target its expected tile.
        var target = owner.playerControlSequenceID switch
        {
            "haleyBeach" => new Point(53, 8),
            "haleyBeach2" => new Point(35, 11),
            _ => Point.Zero
        };
        if (target == Point.Zero || owner.playerControlTargetTile != target || owner.isFestival)
            return false;
        var player = Game1.player;
        var location = Game1.currentLocation;
        if (player is null || location is null || !ReferenceEquals(player.currentLocation, location))
            return false;
        // While the game is busy or the player cannot move, the sequence is reported as supported
        // but no step is taken.
        if (!Game1.eventUp || Game1.eventOver || Game1.activeClickableMenu is not null || Game1.currentMinigame is not null
            || Game1.fadeToBlack || Game1.globalFade || Game1.locationRequest is not null
            || !player.CanMove || player.UsingTool || player.controller is not null)
        {
            return true;
        }
        // Within one tile of the target, the event's own action press is used and the walk is
        // discarded.
        if (Utility.tileWithinRadiusOfPlayer(target.X, target.Y, 1, player))
        {
            walks.Remove(owner);
            owner.receiveActionPress(target.X, target.Y);
            action = "Used the native Haley beach search action at its current target";
            return true;
        }
        // The path is rebuilt when there is no stored walk, when the player, location or target
        // changed, when something else moved the player since the last step, or when the path is
        // used up.
        if (!walks.TryGetValue(owner, out WalkState? walk) || !ReferenceEquals(walk.Player, player)
            || !ReferenceEquals(walk.Location, location) || walk.Target != target
            || walk.LastPosition != player.Position || walk.Controller.pathToEndPoint.Count == 0)
        {
            walks.Remove(owner);
            // Maps wider or taller than 127 tiles are rejected before pathfinding.
            if (location.Map is null || location.Map.Layers.Count == 0
                || location.Map.Layers[0].LayerWidth > 127
                || location.Map.Layers[0].LayerHeight > 127)
            {
                return false;
            }
            // The search ends on a tile orthogonally beside the target, with a limit of 10000.
            Stack<Point>? path = PathFindController.findPath(player.TilePoint, target, IsBesideTarget, location, player, 10000);
            if (path is null || path.Count == 0)
                return false;
            walk = new WalkState(player, location, target, new InputStepController(path, location, player, target));
            walks.Add(owner, walk);
        }
        try
        {
            // One step of 1/60 second per tick.
            walk.Controller.Advance(new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(1000.0 / 60)));
        }
        finally
        {
            // Halting after each step keeps the player from drifting between ticks; the recorded
            // position lets the next tick detect outside movement.
            player.Halt();
            walk.LastPosition = player.Position;
        }
        return true;
    }

    private static bool IsBesideTarget(PathNode current, Point target, GameLocation location, Character character)
    {
        // Manhattan distance exactly 1, so (52,8) is beside (53,8) but the target tile itself is
        // not.
        return Math.Abs(current.x - target.X) + Math.Abs(current.y - target.Y) == 1;
    }

    private sealed record WalkState(Farmer Player, GameLocation Location, Point Target, InputStepController Controller)
    {
        /// <summary>
        /// Starts at the player's position when the walk is created, so the first comparison
        /// matches.
        /// </summary>
        internal Vector2 LastPosition { get; set; } = Player.Position;
    }

    private sealed class InputStepController : PathFindController
    {
        public InputStepController(Stack<Point> path, GameLocation location, Farmer player, Point target)
            : base(path, location, player, target)
        {
        }

        /// <summary>
        /// Lets the walk step the inherited moveCharacter one frame at a time.
        /// </summary>
        internal void Advance(GameTime time)
        {
            this.moveCharacter(time);
        }
    }

    /// <summary>Advances a supported native minigame using its own rules and no preferred answer or outcome.</summary>
    internal static bool TryAdvance(IMinigame minigame, out string? action)
    {
        action = null;
        // Acts only on the minigame that is currently running.
        if (minigame is null || !ReferenceEquals(Game1.currentMinigame, minigame))
            return false;
        // The exact type is checked so that subclasses are not treated as supported.
        Type type = minigame.GetType();
        switch (minigame)
        {
            case AbigailGame abigailGame when type == typeof(AbigailGame):
                // Supported only when playing with Abigail. Enter is sent from the start menu once
                // its timer runs out; otherwise it waits.
                if (!AbigailGame.playingWithAbigail || abigailGame.abigail is null)
                    return false;
                if (AbigailGame.onStartMenu && AbigailGame.startTimer <= 0)
                {
                    abigailGame.receiveKeyPress(Microsoft.Xna.Framework.Input.Keys.Enter);
                    action = "Started Abigail's native cutscene game; awaiting its normal outcome.";
                }
                return true;
            case RobotBlastoff robot when type == typeof(RobotBlastoff):
                // Escape is sent until the robot rises past -512, then it waits.
                if (robot.robotPosition.Y >= -512)
                {
                    robot.receiveKeyPress(Microsoft.Xna.Framework.Input.Keys.Escape);
                    action = "Advanced the robot animation through its native Escape handler.";
                }
                return true;
            case PlaneFlyBy plane when type == typeof(PlaneFlyBy):
                // Escape is sent until the plane passes -128, then it waits.
                if (plane.robotPosition.X >= -128)
                {
                    plane.receiveKeyPress(Microsoft.Xna.Framework.Input.Keys.Escape);
                    action = "Advanced the plane animation through its native Escape handler.";
                }
                return true;
            default:
                // These three types are supported only by waiting; any other type returns false
                // and fails the run.
                return type == typeof(HaleyCowPictures) || type == typeof(MaruComet) || type == typeof(FantasyBoardGame);
        }
    }
}
