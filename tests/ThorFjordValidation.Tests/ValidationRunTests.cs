/*
 * Exercises the validation mod in-process through TestGame. The areas covered are outcome
 * aggregation, command routing, full runs, confirmation words, preflight failure, abort, and the
 * status and report commands. Most tests queue a tf_test command and tick until a log line
 * appears. They then check the JSON report and the live Game1.player. Backpack turns the inventory
 * into a string so a test can compare it before and after a run, and Count tallies how often a
 * line was logged.
 */
using StardewValley;

namespace ThorFjordValidation.Tests;

public class ValidationRunTests
{
    [Fact]
    public void Aggregate_fails_on_any_failure_passes_only_when_every_suite_passed()
    {
        // Only an all-PASSED list gives PASSED.
        Assert.Equal("PASSED", ValidationOutcome.Aggregate(["PASSED", "PASSED"]));
        Assert.Equal("FAILED", ValidationOutcome.Aggregate(["PASSED", "ABORTED"]));
        // FAILED outranks NEEDS_PEER: a list with no pass but a MISSING_SUITE_API still fails.
        Assert.Equal("FAILED", ValidationOutcome.Aggregate(["NEEDS_PEER", "MISSING_SUITE_API"]));
        // Passes plus a suite waiting for a peer give INCOMPLETE, not PASSED.
        Assert.Equal("INCOMPLETE", ValidationOutcome.Aggregate(["PASSED", "NEEDS_PEER"]));
        // An empty list gives INCOMPLETE, so a run that ran nothing never reports PASSED.
        Assert.Equal("INCOMPLETE", ValidationOutcome.Aggregate([]));
    }

    [Fact]
    public void Console_host_loads_the_pack_and_passes_tf_test_commands_to_the_mod()
    {
        var game = new TestGame();
        game.Run("help tf_test");
        game.Run("tf_test status");

        // The console host loaded the whole package, 26 mods.
        Assert.Contains("Loaded 26 mods:", game.Log);
        Assert.Contains("Usage: tf_test crafting populate", game.Log);
        Assert.Contains("INFO  Thor's Fjord Validation] Thor's Fjord validation state: IDLE. Current suite: none.", game.Log);
    }

    [Fact]
    public void All_confirm_runs_every_suite_and_restores_the_backpack()
    {
        var game = new TestGame();
        // Taken before the run so the restore check compares against the untouched inventory.
        string before = Backpack();

        game.Run("tf_test all confirm");
        game.TickUntil("Thor's Fjord validation complete: 21 passed, 0 failed, 0 needs peer.");

        var report = game.Report();
        Assert.Equal("PASSED", report.GetProperty("State").GetString());
        Assert.Equal(21, report.GetProperty("Suites").GetArrayLength());
        Assert.Equal("PASSED", report.GetProperty("Preparation").GetProperty("State").GetString());
        // Preparation records its relationship count as the string "3", not a number.
        Assert.Equal("3", report.GetProperty("Preparation").GetProperty("Relationships").GetString());
        // The release suite runs last, so it is the final array element.
        var release = report.GetProperty("Suites").EnumerateArray().Last();
        Assert.Equal("release", release.GetProperty("Id").GetString());
        Assert.Equal("True", release.GetProperty("Details").GetProperty("ZipPackageIsolation").GetString());
        Assert.Equal("True", release.GetProperty("Details").GetProperty("ModStorageIsolation").GetString());
        Assert.Equal(before, Backpack());
        Assert.Equal(270, Game1.player.Stamina);
        // Log order shows suite order: qol before logistics, woods before release.
        Assert.True(game.Log.IndexOf("running 'qol'") < game.Log.IndexOf("running 'logistics'"));
        Assert.True(game.Log.IndexOf("running 'woods'") < game.Log.IndexOf("running 'release'"));
    }

    [Fact]
    public void Start_needs_the_confirmation_word_that_the_save_calls_for()
    {
        var game = new TestGame();
        game.Run("tf_test all");
        // Extra ticks give a wrongly accepted run time to start; the missing report file confirms
        // none did.
        game.Run("tf_test all yes", 5);
        // Both the bare command and "yes" print the same hint, so it appears twice.
        Assert.Equal(2, Count(game.Log, "Run on a disposable save with: tf_test all confirm"));
        Assert.False(File.Exists(game.ReportPath()));

        // After the money changes, plain "confirm" is rejected and the mod asks for
        // confirm-destructive.
        game.Run("player_setmoney 1000");
        game.Run("tf_test all confirm", 5);
        Assert.Contains("run: tf_test all confirm-destructive", game.Log);
        Assert.False(File.Exists(game.ReportPath()));

        game.Run("tf_test all confirm-destructive");
        game.TickUntil("validation complete: 21 passed");
    }

    [Fact]
    public void A_missing_player_config_fails_release_and_names_the_file()
    {
        // The config is deleted from the copy before the core starts.
        var game = new TestGame(path => File.Delete(Path.Combine(path, "ConfigFiles-v2", "ZoomLevel.json")));
        game.Run("tf_test all confirm");
        // Only release fails, leaving 20 of 21 passed.
        game.TickUntil("validation complete: 20 passed, 1 failed");

        var release = game.Report().GetProperty("Suites").EnumerateArray().Last().GetProperty("Details");
        Assert.Equal("ZoomLevel.json", release.GetProperty("MissingPlayerConfigs").GetString());
        Assert.Equal("FAILED", release.GetProperty("State").GetString());
    }

    [Fact]
    public void A_missing_suite_mod_fails_preflight_without_touching_the_save()
    {
        // Removing FjordMail from the package leaves the progression.mail suite without its API.
        var game = new TestGame(path => TestGame.RemoveMod(path, "FjordMail"));
        game.Run("tf_test all confirm");
        game.TickUntil("did not alter the save");

        var report = game.Report();
        Assert.Equal("PREFLIGHT_FAILED", report.GetProperty("State").GetString());
        var mail = report.GetProperty("Suites").EnumerateArray().Single(suite => suite.GetProperty("Id").GetString() == "progression.mail");
        Assert.Equal("MISSING_SUITE_API", mail.GetProperty("State").GetString());
        // A full run would leave three relationships, so empty friendship data and zero speed buff
        // show preparation never ran.
        Assert.Empty(Game1.player.friendshipData);
        Assert.Equal(0f, Game1.player.buffs.Speed);
    }

    [Fact]
    public void Abort_during_a_suite_ends_the_run_and_restores_the_backpack()
    {
        var game = new TestGame();
        string before = Backpack();
        game.Run("tf_test all confirm");
        game.TickUntil("running 'world'");
        // A mid-run inventory change that the restore on abort must also undo.
        Game1.player.Items[5] = ItemRegistry.Create("(O)388", 3);

        game.Run("tf_test abort");

        var report = game.Report();
        Assert.Equal("ABORTED", report.GetProperty("State").GetString());
        Assert.Equal("ABORTED", report.GetProperty("Suites")[0].GetProperty("State").GetString());
        Assert.Equal(before, Backpack());
        // A second abort finds no active run.
        game.Run("tf_test abort");
        Assert.Contains("No Thor's Fjord validation run is active.", game.Log);
    }

    [Fact]
    public void Status_report_and_any_other_word()
    {
        var game = new TestGame();
        game.Run("tf_test all confirm");
        game.TickUntil("validation complete");
        // Deleted so that the report command below must write it again.
        File.Delete(game.ReportPath());

        game.Run("tf_test status");
        game.Run("tf_test report");
        // An unknown word gets the usage warning.
        game.Run("tf_test bogus");

        Assert.Contains("Thor's Fjord validation state: PASSED. Current suite: none.", game.Log);
        Assert.Contains("  qol.horse: PASSED", game.Log);
        Assert.Equal(2, Count(game.Log, "Validation report: " + game.ReportPath()));
        Assert.True(File.Exists(game.ReportPath()));
        Assert.Contains("WARN  Thor's Fjord Validation] Usage: tf_test all confirm", game.Log);
    }

    internal static string Backpack() =>
        string.Join(",", Game1.player.Items.Select(item => item is null ? "-" : $"{item.QualifiedItemId}x{item.Stack}"));

    /// <summary>
    /// "abab".Split("ab") gives three empty strings, so the count is 3 - 1 = 2.
    /// </summary>
    internal static int Count(string text, string part) => text.Split(part).Length - 1;
}
