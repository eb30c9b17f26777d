/*
 * Launches through a stub game and a stub steam, then reads what the stub game wrote. It expects
 * the app id file in the game folder, and an argument list that enables the doorstop and targets
 * the preloader inside the profile rather than the game folder.
 */
using System.Diagnostics;
using CaldaZa;
using Xunit;

namespace CaldaZa.Tests;

public class LaunchTests
{
    [Fact]
    public async Task LaunchStartsTheGameWithTheDoorstopPointedAtTheProfile()
    {
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs)!;
        stubs = Path.Combine(stubs, "stubs");
        using var site = new Site();
        site.Runtime("BepInEx/core/BepInEx.Preloader.dll");
        File.Copy(Path.Combine(stubs, "valheim.exe"), Path.Combine(site.Game, "valheim.exe"), true);
        var engine = site.Engine();
        await engine.CheckAsync();
        using var steam = Process.Start(Path.Combine(stubs, "steam"));
        try
        {
            engine.Launch();
            var args = Path.Combine(site.Game, "valheim.args");
            // The game's stand-in runs on its own; wait until it has written its arguments.
            for (int i = 0; i < 100 && !(File.Exists(args) && new FileInfo(args).Length > 0); i++) await Task.Delay(100);

            Assert.Equal("892970", File.ReadAllText(Path.Combine(site.Game, "steam_appid.txt")));
            Assert.Equal(new[] { "--doorstop-enabled", "true", "--doorstop-target-assembly",
                Path.Combine(site.Profile, "BepInEx", "core", "BepInEx.Preloader.dll") }, File.ReadAllLines(args));
        }
        finally { steam.Kill(true); }
    }
}
