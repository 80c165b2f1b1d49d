/*
 * Applies each baseline change straight to Game1.player, then reads the value back and records any
 * that did not take in a failure list. The returned dictionary says PASSED only when speed, books
 * and stamina all hold. Friendship points are set without a check and only counted. Failures is
 * added to the fixed result keys only when the list is not empty.
 */
using StardewValley;
using StardewValley.Characters;

namespace ThorFjordValidation;

/// <summary>Puts the host's farmer at the test baseline: maximum speed, the power books read, maximum relationships with the villagers, full health and stamina, and maximum friendship with horses that already have one.</summary>
internal static class TestPlayerPreparation
{
    /// <summary>
    /// A fixed buff id, so applying again replaces the earlier buff rather than stacking a second
    /// one.
    /// </summary>
    private const string SpeedBuffId = "garnovex.ThorFjordValidation/MaximumSpeed";
    private const float MaximumSpeed = 5;

    public static Dictionary<string, string> Apply()
    {
        Farmer player = Game1.player;
        var failures = new List<string>();

        player.applyBuff(new Buff(SpeedBuffId, displayName: "Validation speed", duration: Buff.ENDLESS, effects: new BuffEffects { Speed = { Value = MaximumSpeed } }));
        if (player.buffs.Speed < MaximumSpeed)
            failures.Add("speed");

        // Power books are the book-category objects whose key does not start with SkillBook_.
        // Reading one is kept as a stat under its id, so a nonzero stat counts as read.
        string[] books = DataLoader.Objects(Game1.content)
            .Where(pair => pair.Value.Category == StardewValley.Object.booksCategory && !pair.Key.StartsWith("SkillBook_", StringComparison.Ordinal))
            .Select(pair => pair.Key)
            .ToArray();
        foreach (string book in books.Where(book => player.stats.Get(book) == 0))
            player.stats.Set(book, 1);
        if (books.Any(book => player.stats.Get(book) == 0))
            failures.Add("books");

        int villagers = 0, horses = 0;
        Utility.ForEachCharacter(character =>
        {
            bool horse = character is Horse;
            // Horses are included only when the farmer already has a friendship entry for them,
            // and other characters only when they can socialize. Returning true keeps the
            // iteration going either way.
            if (horse ? !player.friendshipData.ContainsKey(character.Name) : !character.CanSocialize)
                return true;
            if (!player.friendshipData.TryGetValue(character.Name, out Friendship? friendship))
                player.friendshipData[character.Name] = friendship = new Friendship();
            // Maximum points are hearts times points per heart, so 10 hearts gives 10 × 250 =
            // 2500.
            friendship.Points = Utility.GetMaximumHeartsForCharacter(character) * NPC.friendshipPointsPerHeartLevel;
            if (horse)
                horses++;
            else
                villagers++;
            return true;
        });

        player.health = player.maxHealth;
        player.Stamina = player.MaxStamina;
        // Stamina still below its maximum after the set is recorded as a failure; health is set
        // but not checked.
        if (player.Stamina < player.MaxStamina)
            failures.Add("stamina");

        var result = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["State"] = failures.Count == 0 ? "PASSED" : "FAILED",
            ["SpeedBuff"] = player.buffs.Speed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["PowerBooksRead"] = books.Length.ToString(),
            ["Relationships"] = villagers.ToString(),
            ["HorseFriendships"] = horses.ToString(),
            ["Health"] = $"{player.health}/{player.maxHealth}",
            ["Stamina"] = $"{player.Stamina}/{player.MaxStamina}"
        };
        if (failures.Count > 0)
            result["Failures"] = string.Join(", ", failures);
        return result;
    }
}
