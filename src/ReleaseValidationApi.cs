/*
 * Implements the release gate test suite, and only Verify does real checking. Preflight requires a
 * loaded world hosted by the main player. Setup and Update return fixed status text, and Cleanup
 * does nothing. Verify compares loaded mod IDs with two allow-lists, checks game data for four
 * retired slot IDs and one treasure machine, and checks that player configs, the profile folders,
 * mod data storage and mod packages sit in their v2 locations. Every check feeds one overall pass
 * flag, and the returned dictionary also reports each check on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StardewModdingAPI;
using StardewValley;

namespace ThorFjordValidation;

/// <summary>The final 2.0 release gate run after all gameplay suites have completed.</summary>
public sealed class ReleaseValidationApi : IThorFjordTestSuite
{
    /// <summary>
    /// Paths are relative to the ConfigFiles-v2 folder under the game path. The one nested entry is
    /// built with Path.Combine so its separator matches the platform.
    /// </summary>
    private static readonly string[] RequiredPlayerConfigPaths =
    [
        "FjordAccessibility.json",
        "FjordAutomation.json",
        "FjordCrafting.json",
        "HorseFluteAnywhere.json",
        "HorseOverhaul.json",
        "ContentPatcher.json",
        "GenericModConfigMenu.json",
        "DataLayers.json",
        "ExperienceBars.json",
        "GiftTasteHelper.json",
        Path.Combine("NPCMapLocations", "config", "globals.json"),
        "ObjectProgressBars.json",
        "PredictReactionToGift.json",
        "MailServicesMod.json",
        "BetterRanching.json",
        "FastAnimations.json",
        "SkipIntro.json",
        "ZoomLevel.json",
        "ChestsAnywhere.json",
        "FjordStorage.json",
        "VisibleArtifactSpots.json",
        "QuantumFarm.json",
        "PetSpawnLocation.json"
    ];

    /// <summary>
    /// Set once in the constructor. Verify uses it for the mod registry, data storage, fake content
    /// packs and this mod's directory path.
    /// </summary>
    private IModHelper helper;

    /// <summary>
    /// Third-party mod IDs that must be loaded. Together with RequiredOwnedIds this is the whole
    /// allow-list, so any other loaded mod fails the gate.
    /// </summary>
    private static readonly string[] RequiredExternalIds =
    [
        "SMAPI.ConsoleCommands",
        "SMAPI.SaveBackup",
        "Pathoschild.ContentPatcher",
        "Esca.FarmTypeManager",
        "spacechase0.GenericModConfigMenu",
        "FlashShifter.SVECode",
        "FlashShifter.SVE-FTM",
        "FlashShifter.StardewValleyExpandedCP"
    ];

    private static readonly string[] RequiredOwnedIds =
    [
        "ThorFjord.BootstrapManager",
        "garnovex.FjordAccessibility",
        "garnovex.FjordAquarium",
        "garnovex.FjordAutomation",
        "garnovex.FjordAutomation.Machines",
        "garnovex.FjordCrafting",
        "garnovex.FjordHorse",
        "garnovex.FjordInfo",
        "garnovex.FjordMail",
        "garnovex.FjordQoL",
        "garnovex.FjordStorage",
        "garnovex.FjordVisuals",
        "garnovex.FjordVisuals.Content",
        "garnovex.FjordsWoods",
        "garnovex.ThorFjordValidation",
        "garnovex.ThorsFjordCoop",
        "dortatro.QuantumFarm",
        "dortatro.QuantumFarm.Content"
    ];

    /// <summary>
    /// These IDs must be absent from objects, crafting recipes and big craftables. Machine rules
    /// are checked for them with a "(BC)" prefix.
    /// </summary>
    private static readonly string[] RemovedCustomSlotIds =
    [
        "moonslime.Luck.slots_copper",
        "moonslime.Luck.slots_gold",
        "moonslime.Luck.slots_iridium",
        "moonslime.Luck.slots_radioactive"
    ];

    /// <summary>
    /// Big craftable key whose data must exist with a price of 0, be placeable indoors and not be
    /// placeable outdoors.
    /// </summary>
    private const string TreasureMachineId = "garnovex.FjordQoL_TreasureMachine";

    public ReleaseValidationApi(IModHelper helper)
    {
        this.helper = helper;
    }

    public IReadOnlyList<string> GetTestSuiteIds()
    {
        return new[] { "release" };
    }

    /// <summary>
    /// No suite has to run before this one, so the list is always empty.
    /// </summary>
    public IReadOnlyList<string> GetTestDependencies(string suiteId)
    {
        return Array.Empty<string>();
    }

    /// <summary>
    /// A farmhand or a title-screen context gets FAILED, because both flags are required.
    /// </summary>
    public IDictionary<string, string> Preflight(string suiteId)
    {
        bool loaded = Context.IsWorldReady && Context.IsMainPlayer;
        return Result(loaded ? "READY" : "FAILED");
    }

    public IDictionary<string, string> Setup(string suiteId)
    {
        return new Dictionary<string, string>
        {
            ["State"] = "READY",
            ["Scenario"] = "runtime inventory and removed-content gate",
            ["LastAssertion"] = "All gameplay suites completed before final inventory validation."
        };
    }

    public IDictionary<string, string> Update(string suiteId)
    {
        return new Dictionary<string, string>
        {
            ["State"] = "COMPLETE",
            ["Scenario"] = "runtime inventory and removed-content gate",
            ["LastAssertion"] = "Loaded manifests and owned game data are ready to inspect."
        };
    }

    public IDictionary<string, string> Verify(string suiteId)
    {
        // Sorted case-insensitively so the LoadedRuntimeIds output has a stable order from run to
        // run.
        string[] loadedIds = helper.ModRegistry
            .GetAll()
            .Select(mod => mod.Manifest.UniqueID)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Each required ID is asked of the registry directly, so the result doesn't depend on how
        // loadedIds is cased or ordered.
        string[] missingRequired = RequiredExternalIds
            .Concat(RequiredOwnedIds)
            .Where(id => !helper.ModRegistry.IsLoaded(id))
            .ToArray();
        // Allowed IDs match case-insensitively; for example "pathoschild.contentpatcher" would not
        // be reported as unexpected.
        string[] unexpectedThirdParty = loadedIds
            .Where(id => !IsAllowedRuntimeId(id))
            .ToArray();

        // All four data sets are read through Game1.content, so edits that other mods make to
        // these assets are included.
        Dictionary<string, StardewValley.GameData.Objects.ObjectData> objects = DataLoader.Objects(Game1.content);
        Dictionary<string, string> recipes = DataLoader.CraftingRecipes(Game1.content);
        Dictionary<string, StardewValley.GameData.BigCraftables.BigCraftableData> bigCraftables = DataLoader.BigCraftables(Game1.content);
        Dictionary<string, StardewValley.GameData.Machines.MachineData> machines = DataLoader.Machines(Game1.content);
        string[] removedObjects = RemovedCustomSlotIds.Where(objects.ContainsKey).ToArray();
        string[] removedRecipes = RemovedCustomSlotIds.Where(recipes.ContainsKey).ToArray();
        string[] removedBigCraftables = RemovedCustomSlotIds.Where(bigCraftables.ContainsKey).ToArray();
        // Machine rules are keyed by qualified item ID, so "moonslime.Luck.slots_gold" is looked
        // up as "(BC)moonslime.Luck.slots_gold".
        string[] removedMachines = RemovedCustomSlotIds.Where(id => machines.ContainsKey("(BC)" + id)).ToArray();
        // If the entry is missing, TryGetValue short-circuits the whole expression to false before
        // any property is read.
        bool treasurePathComplete = bigCraftables.TryGetValue(TreasureMachineId, out var treasureMachine)
            && treasureMachine.Price == 0
            && treasureMachine.CanBePlacedIndoors
            && !treasureMachine.CanBePlacedOutdoors;
        string playerConfigDirectory = Path.Combine(
            Constants.GamePath,
            "ConfigFiles-v2");
        string[] missingPlayerConfigs = RequiredPlayerConfigPaths
            .Where(path => !File.Exists(Path.Combine(playerConfigDirectory, path)))
            .ToArray();
        // Only the final folder names are compared, case-sensitively. The data path must end in
        // StardewValley-v2, and this mod's parent folder must be Mods-v2.
        bool profileIsolation = string.Equals(
                Path.GetFileName(Constants.DataPath),
                "StardewValley-v2",
                StringComparison.Ordinal
            )
            && string.Equals(
                Path.GetFileName(Path.GetDirectoryName(helper.DirectoryPath)),
                "Mods-v2",
                StringComparison.Ordinal
            );
        string externalStorageRoot = Path.Combine(Constants.GamePath, "ModData-v2");
        string externalPackageRoot = Path.Combine(Constants.GamePath, "Mods-v2");
        // Calls SMAPI's ModFiles.IsArchivePath by reflection. If the type or method cannot be
        // found, the chain yields null, and the "is true" test below then fails the zip check.
        object? directoryIsArchive = typeof(Constants).Assembly
            .GetType("StardewModdingAPI.ModFiles")?
            .GetMethod("IsArchivePath")?
            .Invoke(null, [helper.DirectoryPath]);
        // Three things must hold: the mod path counts as an archive, no real directory exists at
        // it, and every Mods-v2 entry not starting with a dot is a file with a .zip extension. A
        // folder with only dot entries passes the last condition.
        bool zipPackageIsolation = directoryIsArchive is true
            && !Directory.Exists(helper.DirectoryPath)
            && Directory.EnumerateFileSystemEntries(externalPackageRoot)
                .Where(path => !Path.GetFileName(path).StartsWith('.'))
                .All(path => File.Exists(path)
                    && Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase));
        // Read by reflection. If the property is missing, the value is null, storage isolation is
        // false and the write probe is skipped.
        string? modDataPath = typeof(Constants).GetProperty("ModDataPath")?.GetValue(null) as string;
        // A unique GUID name, formatted as 32 hex digits with no hyphens and led by a dot, so it
        // can't clash with real data files.
        string storageProbeId = $".storage-validation-{Guid.NewGuid():N}.json";
        bool modStorageIsolation = modDataPath != null
            && string.Equals(modDataPath, externalStorageRoot, StringComparison.Ordinal);
        if (modStorageIsolation)
        {
            try
            {
                // The probe write must not appear beside the mod. It must appear under
                // ModData-v2/files/ThorFjordValidation and read back with External set to true.
                helper.Data.WriteJsonFile(storageProbeId, new Dictionary<string, bool> { ["External"] = true });
                modStorageIsolation = !File.Exists(Path.Combine(helper.DirectoryPath, storageProbeId))
                    && File.Exists(Path.Combine(externalStorageRoot, "files", "ThorFjordValidation", storageProbeId))
                    && helper.Data.ReadJsonFile<Dictionary<string, bool>>(storageProbeId)?.GetValueOrDefault("External") == true;

                // A fake content pack rooted at the same directory must see the same file. A write
                // through the pack must then be readable through helper.Data, which proves both
                // APIs share the external store.
                IContentPack contentPack = helper.ContentPacks.CreateFake(helper.DirectoryPath);
                modStorageIsolation &= contentPack.HasFile(storageProbeId)
                    && contentPack.ReadJsonFile<Dictionary<string, bool>>(storageProbeId)?.GetValueOrDefault("External") == true;
                contentPack.WriteJsonFile(
                    storageProbeId,
                    new Dictionary<string, bool> { ["ContentPack"] = true }
                );
                modStorageIsolation &= helper.Data.ReadJsonFile<Dictionary<string, bool>>(storageProbeId)?.GetValueOrDefault("ContentPack") == true
                    && !File.Exists(Path.Combine(helper.DirectoryPath, storageProbeId));
                // Writing null through the pack must delete the probe so that neither the pack nor
                // helper.Data can find it.
                contentPack.WriteJsonFile<Dictionary<string, bool>>(storageProbeId, null);
                modStorageIsolation &= !contentPack.HasFile(storageProbeId)
                    && helper.Data.ReadJsonFile<Dictionary<string, bool>>(storageProbeId) is null;
            }
            finally
            {
                // Runs even if a check throws. It writes null through helper.Data, then deletes
                // the copy expected under the deleted folder of the external store.
                helper.Data.WriteJsonFile<Dictionary<string, bool>>(storageProbeId, null);
                File.Delete(Path.Combine(externalStorageRoot, "deleted", "ThorFjordValidation", storageProbeId));
            }
        }

        // Every check must pass. The per-check fields written below are reported whether or not it
        // does.
        bool passed = missingRequired.Length == 0
            && unexpectedThirdParty.Length == 0
            && removedObjects.Length == 0
            && removedRecipes.Length == 0
            && removedBigCraftables.Length == 0
            && removedMachines.Length == 0
            && treasurePathComplete
            && missingPlayerConfigs.Length == 0
            && profileIsolation
            && modStorageIsolation
            && zipPackageIsolation;

        // Lists are joined with commas, so an empty value means nothing was found.
        Dictionary<string, string> result = Result(passed ? "PASSED" : "FAILED");
        result["LoadedRuntimeIds"] = string.Join(",", loadedIds);
        result["MissingRequiredIds"] = string.Join(",", missingRequired);
        result["UnexpectedThirdPartyIds"] = string.Join(",", unexpectedThirdParty);
        result["RemovedSlotObjects"] = string.Join(",", removedObjects);
        result["RemovedSlotRecipes"] = string.Join(",", removedRecipes);
        result["RemovedSlotBigCraftables"] = string.Join(",", removedBigCraftables);
        result["RemovedSlotMachineRules"] = string.Join(",", removedMachines);
        result["FjordTreasureMachine"] = treasurePathComplete.ToString();
        result["MissingPlayerConfigs"] = string.Join(",", missingPlayerConfigs);
        // Derived only from the missing-config list, so it is true exactly when
        // MissingPlayerConfigs is empty.
        result["PlayerConfigBoundary"] = (missingPlayerConfigs.Length == 0).ToString();
        result["ProfileIsolation"] = profileIsolation.ToString();
        result["ModStorageIsolation"] = modStorageIsolation.ToString();
        result["ZipPackageIsolation"] = zipPackageIsolation.ToString();
        // Combines the four removed-content checks into one flag.
        result["NoRetiredLuckSlotMachines"] = (
            removedObjects.Length == 0
            && removedRecipes.Length == 0
            && removedBigCraftables.Length == 0
            && removedMachines.Length == 0
        ).ToString();
        result["Message"] = passed
            ? "The 2.0 runtime inventory, external config/storage boundaries, and removed-content checks passed."
            : "The final 2.0 inventory, config/storage boundary, or removed-content invariant failed.";
        return result;
    }

    /// <summary>
    /// There is nothing to undo here, because Verify removes its storage probe in its own finally
    /// block.
    /// </summary>
    public void Cleanup(string suiteId)
    {
    }

    /// <summary>
    /// Returns true when the ID appears in either required list, ignoring case.
    /// </summary>
    private static bool IsAllowedRuntimeId(string id)
    {
        return RequiredExternalIds.Contains(id, StringComparer.OrdinalIgnoreCase)
            || RequiredOwnedIds.Contains(id, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Base result carrying the state and the fixed scenario name. Verify adds its detail fields to
    /// it.
    /// </summary>
    private static Dictionary<string, string> Result(string state)
    {
        return new Dictionary<string, string>
        {
            ["State"] = state,
            ["Scenario"] = "runtime inventory and removed-content gate"
        };
    }
}
