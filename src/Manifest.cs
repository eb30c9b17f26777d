using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CaldaZa;

/// <summary>One mod file as the host lists it. sha256 is over the file bytes.</summary>
public class ManifestFile
{
    [JsonPropertyName("path")] public string path { get; set; } = "";
    [JsonPropertyName("sha256")] public string sha256 { get; set; } = "";
    [JsonPropertyName("size")] public long size { get; set; }
}

/// The server's mods/manifest.json that CaldaZa syncs from.
public class Manifest
{
    [JsonPropertyName("generated")] public string generated { get; set; } = "";
    /// Base url files are fetched from. If missing, it's derived from the
    /// url the manifest came from (see SyncEngine.GetManifest).
    [JsonPropertyName("baseUrl")] public string baseUrl { get; set; } = "";
    /// BepInEx runtime. Null if the server's mod list has no BepInEx entry, in which case CheckAsync
    /// refuses rather than guessing a version.
    [JsonPropertyName("bepinex")] public BepPack? bepinex { get; set; }
    /// <summary>
    /// Paths use forward slashes and are relative to the profile folder.
    /// </summary>
    [JsonPropertyName("files")] public List<ManifestFile> files { get; set; } = new();
    /// <summary>
    /// Folders whose files not listed here are deleted after sync; these are the defaults when the
    /// manifest gives none.
    /// </summary>
    [JsonPropertyName("prune")] public List<string> prune { get; set; } = new() { "BepInEx/plugins", "BepInEx/patchers", "BepInEx/config" };
}
