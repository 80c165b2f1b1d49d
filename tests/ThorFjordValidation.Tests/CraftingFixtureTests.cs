/*
 * Checks the tf_test crafting commands through a TestGame. Populating twice still leaves one
 * marked egg stack in the backpack and one in the fridge, cleanup removes both, and the command is
 * refused while a full validation run is active.
 */
using StardewValley;
using StardewValley.Locations;

namespace ThorFjordValidation.Tests;

public class CraftingFixtureTests
{
    [Fact]
    public void Populate_status_and_cleanup_manage_one_marked_egg_stack_in_backpack_and_fridge()
    {
        var game = new TestGame();
        game.Run("tf_test crafting populate");
        game.Run("tf_test crafting populate");
        game.Run("tf_test crafting status");
        // Both populate calls and the status call each log the counts, so the line appears three
        // times and still shows 1 for each place.
        Assert.Equal(3, ValidationRunTests.Count(game.Log, "INFO  Thor's Fjord Validation] Crafting fixture stacks: backpack=1, fridge=1."));
        Assert.Equal(1, Game1.player.Items.Count(item => item?.QualifiedItemId == "(O)176"));
        Assert.Equal("(O)176", Assert.Single(Fridge()).QualifiedItemId);

        game.Run("tf_test crafting cleanup");
        Assert.Contains("Crafting fixture stacks: backpack=0, fridge=0.", game.Log);
        Assert.DoesNotContain(Game1.player.Items, item => item?.QualifiedItemId == "(O)176");
        Assert.Empty(Fridge());
    }

    [Fact]
    public void Crafting_fixtures_and_multiplayer_probes_are_refused_while_a_run_is_active()
    {
        var game = new TestGame();
        game.Run("tf_test all confirm");
        game.Run("tf_test crafting populate");
        game.Run("tf_test multiplayer confirm");
        Assert.Contains("Finish or abort tf_test all before starting multiplayer probes.", game.Log);

        // The crafting command is refused with a warning and the fridge stays empty, just as the
        // multiplayer probe is refused.
        Assert.Contains("WARN  Thor's Fjord Validation] Finish or abort the active validation run before managing manual crafting fixtures.", game.Log);
        Assert.Empty(Fridge());
    }

    /// <summary>
    /// Reads the items of the FarmHouse fridge; the cast throws if that location is not a
    /// FarmHouse.
    /// </summary>
    private static Inventory Fridge() => ((FarmHouse)Game1.getLocationFromName("FarmHouse")!).fridge.Value.Items;
}
