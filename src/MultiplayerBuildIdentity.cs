/*
 * Builds the multiplayer build fingerprint for the running game. It binds static ZIP file methods
 * from a ModFiles type in the SMAPI assembly and checks that every loaded mod sits inside one
 * shared archive. It then passes each archive file, plus the mod, SMAPI and game version strings,
 * to MultiplayerBuildDigest.Compute. A missing reflection member or an unsupported mod layout
 * throws instead of producing a partial fingerprint.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using StardewModdingAPI;
using StardewModdingAPI.Toolkit;

namespace ThorFjordValidation;

internal static class MultiplayerBuildIdentity {
    public static string Compute(IModHelper helper) {
        var api = typeof(Constants).Assembly.GetType("StardewModdingAPI.ModFiles") ??
            throw new InvalidOperationException("Multiplayer build verification requires the patched SMAPI ZIP file API.");
        // CreateDelegate throws if the method it finds does not match T's signature, so a changed
        // ModFiles signature also fails here.
        T Method<T>(string name) where T : Delegate =>
            api.GetMethod(name, BindingFlags.Public | BindingFlags.Static)?.CreateDelegate<T>()
            ?? throw new InvalidOperationException($"Multiplayer build verification requires ModFiles.{name}.");

        var isArchive = Method<Func<string, bool>>("IsArchivePath");
        var enumerateFiles = Method<Func<string, string, SearchOption, IEnumerable<string>>>("EnumerateFiles");
        var open = Method<Func<string, Stream>>("OpenRead");

        var mods = helper.ModRegistry.GetAll().ToArray();
        if (mods.Length == 0)
            throw new InvalidOperationException("No loaded mod inventory was available for build verification.");

        // The property is read by reflection from the mod object's runtime type and normalized
        // with GetFullPath.
        static string Root(IModInfo mod, string property) =>
            mod.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance)?.GetValue(mod) is string value && !string.IsNullOrWhiteSpace(value)
                ? Path.GetFullPath(value)
                : throw new InvalidOperationException($"SMAPI did not expose the {property} for {mod.Manifest.UniqueID}; build verification cannot safely continue.");

        var archives = mods.Select(mod => Root(mod, "RootPath")).Distinct(StringComparer.Ordinal).ToArray();
        // Passes only when all mods report the same RootPath, that root is an archive path, and
        // every mod directory is also an archive path.
        if (archives.Length != 1 || !isArchive(archives[0]) || mods.Any(mod => !isArchive(Root(mod, "DirectoryPath"))))
            throw new InvalidOperationException("Multiplayer validation supports only the normal ZIP modpack profile; loose or mixed mod trees cannot be fingerprinted as an approved build.");

        var archive = archives[0];
        // The result is discarded; the call throws when a mod directory lies outside the archive
        // (a .. segment) or equals it (a . result).
        foreach (var mod in mods)
            MultiplayerBuildDigest.PortablePath(Path.GetRelativePath(archive, Root(mod, "DirectoryPath")));

        var inputs = new List<MultiplayerBuildDigest.Input>();
        foreach (var path in enumerateFiles(archive, "*", SearchOption.AllDirectories)) {
            if (!isArchive(path))
                throw new InvalidOperationException("A non-package path entered the ZIP build inventory.");
            var relative = MultiplayerBuildDigest.PortablePath(Path.GetRelativePath(archive, path));
            // The lambda captures this iteration's own path, so each input opens its own file when
            // the digest reads it.
            inputs.Add(new(relative, () => open(path)));
        }
        // The inventory holds one UniqueID=Version line per mod plus one line each for SMAPI and
        // the game; Compute sorts them.
        var inventory = mods.Select(mod => $"{mod.Manifest.UniqueID}={mod.Manifest.Version}").Concat([
            $"runtime:SMAPI={Constants.ApiVersion};distribution={MultiplayerBuildDigest.DistributionVersion(typeof(Constants))};assembly={typeof(Constants).Assembly.GetName().Version}",
            $"runtime:StardewValley={StardewValley.Game1.version};assembly={typeof(StardewValley.Game1).Assembly.GetName().Version}"
        ]).ToArray();
        return MultiplayerBuildDigest.Compute(inputs, inventory);
    }
}
