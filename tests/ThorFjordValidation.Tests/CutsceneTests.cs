/*
 * Checks how a validation run deals with a native event that is already playing. The run pauses,
 * lets the cutscene driver answer questions and collect rewards, and starts its suites only after
 * the event ends. The driver's choice of answer is also tested directly, along with a full
 * backpack and an unknown menu, which each fail the run and leave the menu open.
 */
using StardewValley;
using StardewValley.Menus;

namespace ThorFjordValidation.Tests;

public class CutsceneTests
{
    [Fact]
    public void An_active_run_drives_the_event_to_its_end_then_completes()
    {
        var game = new TestGame();
        // Without an active run, the event waits at its dialogue box and no cutscene action is
        // logged.
        game.Run("debug ebi 1", 60);
        Assert.IsType<DialogueBox>(Game1.activeClickableMenu);
        Assert.DoesNotContain("Test cutscene action", game.Log);

        game.Run("tf_test all confirm");
        game.TickUntil("validation complete: 21 passed");

        Assert.Contains("Validation paused for a native cutscene", game.Log);
        Assert.Contains("Action=question response-index=1.", game.Log);
        Assert.Contains("Action=finish collected event rewards.", game.Log);
        Assert.Contains("INFO  game] Event 1 ended: answered Yes, named Test Animal, received Diamond.", game.Log);
        // The end of the cutscene must be logged before the run starts its 21 suites.
        Assert.True(game.Log.IndexOf("Native cutscene ended") < game.Log.IndexOf("validation started with 21"));
        Assert.False(Game1.eventUp);
    }

    [Fact]
    public void Driver_answers_Mushrooms_first_then_Yes_to_the_pet_question_else_the_first_response()
    {
        string? Answer(string questionKey, params string[] keys)
        {
            // Each case loads a fresh game and event, so one answer does not carry into the next.
            Game1.loadForNewGame(1, 1, 1);
            Game1.currentLocation.startEvent(new Event("", null, "question"));
            Game1.currentLocation.lastQuestionKey = questionKey;
            string? chosen = null;
            Game1.activeClickableMenu = new DialogueBox("?", keys.Select(key => new Response(key, key)).ToArray(), response => chosen = response.responseKey);
            new TestCutsceneDriver(_ => { }).Update(true);
            return chosen;
        }

        // Mushrooms wins over Yes for the pet key. Without Mushrooms the driver picks Yes, and for
        // any other key it picks the first response, No.
        Assert.Equal("Mushrooms", Answer("pet", "Yes", "Mushrooms"));
        Assert.Equal("Yes", Answer("pet", "No", "Yes"));
        Assert.Equal("No", Answer("cave", "No", "Yes"));
    }

    [Fact]
    public void A_full_backpack_keeps_the_reward_in_its_menu_and_fails_the_run()
    {
        var game = new TestGame();
        // Fills every empty slot with 999 of one item, so no slot is free for the reward.
        for (int slot = 0; slot < Game1.player.Items.Count; slot++)
            Game1.player.Items[slot] ??= ItemRegistry.Create("(O)390", 999);
        game.Run("debug ebi 1");
        game.Run("tf_test all confirm");
        game.TickUntil("Validation cutscene driver failed: Player inventory is full");

        Assert.Equal("FAILED", game.Report().GetProperty("State").GetString());
        var menu = Assert.IsType<ItemGrabMenu>(Game1.activeClickableMenu);
        // The reward that was not delivered stays as the only item in the grab menu.
        Assert.Equal("(O)72", Assert.Single(menu.ItemsToGrabMenu.actualInventory).QualifiedItemId);
    }

    [Fact]
    public void An_unsupported_menu_during_an_event_fails_the_run()
    {
        var game = new TestGame();
        game.Run("debug ebi 1");
        Game1.activeClickableMenu = new UnknownMenu();
        game.Run("tf_test all confirm");
        game.TickUntil("Validation cutscene driver failed: Unsupported event menu: " + typeof(UnknownMenu).FullName);

        Assert.Equal("FAILED", game.Report().GetProperty("State").GetString());
        Assert.IsType<UnknownMenu>(Game1.activeClickableMenu);
    }

    private sealed class UnknownMenu : IClickableMenu { }
}
