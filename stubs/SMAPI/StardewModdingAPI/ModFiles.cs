// Stand-in for the Thor's Fjord patched SMAPI's ModFiles: the files of the zip packages in Mods-v2, read in place.
using System.IO.Compression;
using System.IO.Enumeration;

namespace StardewModdingAPI;

public static class ModFiles {
    private static string Root => Path.GetFullPath(Path.Combine(Constants.GamePath, "Mods-v2"));

    public static bool IsArchivePath(string path) {
        string full = Path.GetFullPath(path);
        return full == Root || full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>Lists the files of every zip package under <paramref name="root"/> as virtual paths <c>Mods-v2/&lt;entry&gt;</c>.</summary>
    public static IEnumerable<string> EnumerateFiles(string root, string pattern, SearchOption option) {
        string directory = Path.GetFullPath(root);
        return Entries().Select(entry => entry.Path)
            .Where(path => (option == SearchOption.AllDirectories ? IsArchivePathUnder(path, directory) : Path.GetDirectoryName(path) == directory)
                && FileSystemName.MatchesSimpleExpression(pattern, Path.GetFileName(path)))
            .ToArray();
    }

    public static Stream OpenRead(string path) {
        string full = Path.GetFullPath(path);
        var (zip, entryName) = Entries().FirstOrDefault(entry => entry.Path == full).Source
            ?? throw new FileNotFoundException("No zip package holds " + path, path);
        using var archive = ZipFile.OpenRead(zip);
        var copy = new MemoryStream();
        using (var stream = archive.GetEntry(entryName)!.Open())
            stream.CopyTo(copy);
        copy.Position = 0;
        return copy;
    }

    private static bool IsArchivePathUnder(string path, string directory) =>
        path.StartsWith(directory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal);

    private static List<(string Path, (string Zip, string Entry)? Source)> Entries() {
        var entries = new List<(string, (string, string)?)>();
        if (!Directory.Exists(Root))
            return entries;
        foreach (string zip in Directory.EnumerateFiles(Root, "*.zip").OrderBy(path => path, StringComparer.Ordinal)) {
            using var archive = ZipFile.OpenRead(zip);
            foreach (var entry in archive.Entries.Where(entry => !entry.FullName.EndsWith('/')))
                entries.Add((Path.GetFullPath(Path.Combine(Root, entry.FullName)), (zip, entry.FullName)));
        }
        return entries;
    }
}
