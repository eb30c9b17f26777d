using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CaldaZa;

/// <summary>The host's BepInEx runtime zip, overlaid into the profile.</summary>
public class BepPack
{
    [JsonPropertyName("file")] public string file { get; set; } = "";
    [JsonPropertyName("sha256")] public string sha256 { get; set; } = "";
    [JsonPropertyName("size")] public long size { get; set; }
    /// BepInEx upstream version, e.g. 5.4.23.5.
    [JsonPropertyName("version")] public string version { get; set; } = "";
}

/// What a CheckAsync found to do.
public class SyncPlan
{
    /// Files to fetch into the profile
    public List<ManifestFile> ToDownload { get; } = new();
    public bool NeedBepInEx { get; set; }
    public long BepBytes { get; set; }
    /// <summary>
    /// The runtime size counts only when it will actually be installed.
    /// </summary>
    public long Bytes => ToDownload.Sum(f => f.size) + (NeedBepInEx ? BepBytes : 0);
    public bool UpToDate => ToDownload.Count == 0 && !NeedBepInEx;
}
