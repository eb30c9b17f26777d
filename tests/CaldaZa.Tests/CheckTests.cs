/*
 * Checks what CheckAsync plans against a Site: the first test seeds the profile so that one listed
 * file is absent, one differs and one matches, and expects the first two in manifest order. The
 * second test checks that the runtime is still wanted without its preloader, and which errors a
 * bad manifest or game folder raise.
 */
using CaldaZa;
using Xunit;

namespace CaldaZa.Tests;

public class CheckTests
{
    [Fact]
    public async Task CheckPlansMissingAndChangedFilesAndTheRuntime()
    {
        using var site = new Site();
        var bep = site.Runtime("BepInEx/core/BepInEx.Preloader.dll");
        var missing = site.Add("BepInEx/plugins/missing.dll", "missing");
        var changed = site.Add("BepInEx/plugins/changed.dll", "new");
        site.Add("BepInEx/config/same.cfg", "same");
        Directory.CreateDirectory(Path.Combine(site.Profile, "BepInEx/plugins"));
        Directory.CreateDirectory(Path.Combine(site.Profile, "BepInEx/config"));
        // The path matches, but "old" differs from the served "new", so only the content marks
        // this file as changed.
        File.WriteAllText(Path.Combine(site.Profile, "BepInEx/plugins/changed.dll"), "old");
        File.WriteAllText(Path.Combine(site.Profile, "BepInEx/config/same.cfg"), "same");

        var plan = await site.Engine().CheckAsync();

        Assert.Equal(new[] { missing.path, changed.path }, plan.ToDownload.Select(f => f.path));
        Assert.True(plan.NeedBepInEx);
        // The total is 7 bytes for "missing", 3 for "new" and the zip's size; the matching cfg
        // adds nothing.
        Assert.Equal(missing.size + changed.size + bep.size, plan.Bytes);
    }

    [Fact]
    public async Task CheckRules()
    {
        using var site = new Site();
        var bep = site.Runtime("BepInEx/core/BepInEx.Preloader.dll");
        Directory.CreateDirectory(site.Profile);
        File.WriteAllText(Path.Combine(site.Profile, ".bepinex.sha256"), bep.sha256);
        // The tag matches, but the preloader is gone.
        Assert.True((await site.Engine().CheckAsync()).NeedBepInEx);

        site.Manifest.bepinex = null;
        var e = await Assert.ThrowsAsync<Exception>(() => site.Engine().CheckAsync());
        Assert.Contains("no BepInEx runtime entry", e.Message);

        e = await Assert.ThrowsAsync<Exception>(() => site.Engine(game: site.Profile).CheckAsync());
        Assert.Contains("Could not find Valheim", e.Message);
    }
}
