/*
 * Runs CheckAsync then ApplyAsync against a Site and inspects the profile and game folders
 * afterwards: installed runtime and mod files, pruning, imported game configs, and refused
 * downloads or paths.
 */
using CaldaZa;
using Xunit;

namespace CaldaZa.Tests;

public class SyncTests
{
    /// <summary>
    /// Site.Runtime writes each entry's own path as its text, which is what the assertions below
    /// read back.
    /// </summary>
    static readonly string[] RuntimeFiles =
        { "BepInEx/core/BepInEx.Preloader.dll", "winhttp.dll", "doorstop_config.ini", "BepInEx/config/BepInEx.cfg" };

    [Fact]
    public async Task ApplyInstallsTheRuntimeAndFilesAndPrunesStaleOnes()
    {
        using var site = new Site();
        var bep = site.Runtime(RuntimeFiles);
        site.Add("BepInEx/plugins/Fancy/My Mod.dll", "mod");
        site.Add("BepInEx/config/my.cfg", "cfg");
        var plugins = Directory.CreateDirectory(Path.Combine(site.Profile, "BepInEx/plugins")).FullName;
        // stale.dll is not in the manifest and is expected to be gone afterwards; .keep is
        // expected to survive the prune.
        File.WriteAllText(Path.Combine(plugins, "stale.dll"), "stale");
        File.WriteAllText(Path.Combine(plugins, ".keep"), "");
        var engine = site.Engine();

        await engine.ApplyAsync(await engine.CheckAsync());

        Assert.Equal("BepInEx/core/BepInEx.Preloader.dll", File.ReadAllText(Path.Combine(site.Profile, "BepInEx/core/BepInEx.Preloader.dll")));
        Assert.Equal(bep.sha256, File.ReadAllText(Path.Combine(site.Profile, ".bepinex.sha256")));
        // These loader files are expected in the game folder, not the profile.
        Assert.Equal("winhttp.dll", File.ReadAllText(Path.Combine(site.Game, "winhttp.dll")));
        Assert.Equal("doorstop_config.ini", File.ReadAllText(Path.Combine(site.Game, "doorstop_config.ini")));
        Assert.Equal("mod", File.ReadAllText(Path.Combine(plugins, "Fancy/My Mod.dll")));
        Assert.Equal("cfg", File.ReadAllText(Path.Combine(site.Profile, "BepInEx/config/my.cfg")));
        Assert.False(File.Exists(Path.Combine(plugins, "stale.dll")));
        Assert.True(File.Exists(Path.Combine(plugins, ".keep")));
        // A fresh engine's check after applying finds nothing to do.
        Assert.True((await site.Engine().CheckAsync()).UpToDate);
    }

    [Fact]
    public async Task ApplyImportsGameConfigsAndKeepsTheUsersBepInExCfg()
    {
        using var site = new Site();
        site.Runtime(RuntimeFiles);
        // BepInEx/config is not in this prune list.
        site.Manifest.prune = new() { "BepInEx/plugins", "BepInEx/patchers" };
        var gameCfg = Directory.CreateDirectory(Path.Combine(site.Game, "BepInEx/config")).FullName;
        File.WriteAllText(Path.Combine(gameCfg, "imported.cfg"), "from game");
        var cfg = Directory.CreateDirectory(Path.Combine(site.Profile, "BepInEx/config")).FullName;
        // The runtime zip also carries a BepInEx.cfg; the user's copy is expected to win.
        File.WriteAllText(Path.Combine(cfg, "BepInEx.cfg"), "user");
        var engine = site.Engine();

        await engine.ApplyAsync(await engine.CheckAsync());

        Assert.Equal("from game", File.ReadAllText(Path.Combine(cfg, "imported.cfg")));
        Assert.Equal("user", File.ReadAllText(Path.Combine(cfg, "BepInEx.cfg")));
    }

    [Fact]
    public async Task SyncRefusesABadChecksumAndAPathOutsideTheProfile()
    {
        using var site = new Site();
        site.Runtime(RuntimeFiles);
        // Add returns the listed entry, so the hash of "listed" replaces the served file's hash
        // before Engine() publishes the manifest.
        site.Add("BepInEx/plugins/bad.dll", "served").sha256 = Site.Sha256("listed"u8.ToArray());
        var engine = site.Engine();
        var plan = await engine.CheckAsync();
        var e = await Assert.ThrowsAsync<Exception>(() => engine.ApplyAsync(plan));
        Assert.Contains("checksum mismatch", e.Message);
        Assert.False(File.Exists(Path.Combine(site.Profile, "BepInEx/plugins/bad.dll")));

        site.Manifest.files.Clear();
        // Site.Add writes this file beside the mods folder; CheckAsync is expected to refuse the
        // path before any download.
        site.Add("../outside.dll", "x");
        e = await Assert.ThrowsAsync<Exception>(() => site.Engine().CheckAsync());
        Assert.Contains("outside the profile", e.Message);
    }
}
