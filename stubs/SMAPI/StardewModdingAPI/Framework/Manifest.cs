// Stand-in for SMAPI 4's toolkit manifest model: a mod's manifest.json as read from its package.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StardewModdingAPI.Toolkit;

public sealed class Manifest : IManifest {
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    /// <summary>
    /// A missing Version gives 1.0.0 in this stub, whereas SMAPI refuses to load a mod whose
    /// manifest has no Version.
    /// </summary>
    [JsonPropertyName("Version")] public string VersionText { get; set; } = "1.0.0";
    [JsonIgnore] public ISemanticVersion Version => new SemanticVersion(VersionText);
    public string UniqueID { get; set; } = "";
    public string? EntryDll { get; set; }

    public static Manifest Read(Stream stream) =>
        JsonSerializer.Deserialize<Manifest>(stream, new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
        ?? throw new InvalidDataException("Empty manifest.");
}
