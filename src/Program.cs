using System;
using System.Threading.Tasks;

namespace CaldaZa;

public static class Program
{
    /// Usage: CaldaZa [--game DIR] [--manifest URL]. Checks the profile, waits for Enter, then syncs
    /// and starts the game; a failed step is logged and the loop starts over from a fresh check.
    public static async Task<int> Main(string[] args)
    {
        string? game = null;
        var manifest = SyncEngine.DefaultManifest;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--game" && i + 1 < args.Length) game = args[++i];
            else if (args[i] == "--manifest" && i + 1 < args.Length) manifest = args[++i];
            else
            {
                Console.Error.WriteLine("usage: CaldaZa [--game DIR] [--manifest URL]");
                return 2;
            }
        }
        var engine = new SyncEngine { GameOverride = game, ManifestUrl = manifest };
        engine.OnLog += Console.WriteLine;
        // Progress goes to the title so it never cuts into the log lines; an empty label restores it.
        engine.OnProgress += (p, label) => Console.Title = label.Length == 0 ? "CaldaZa" : $"CaldaZa {p:P0} {label}";

        while (true)
        {
            try
            {
                var plan = await engine.CheckAsync();
                Console.WriteLine("Press Enter to enter the Hall.");
                if (Console.ReadLine() == null) return 1;
                // Apply runs even when the plan is up to date: it also installs the doorstop and prunes.
                await engine.ApplyAsync(plan);
                engine.Launch();
                return 0;
            }
            catch (Exception e)
            {
                engine.Log(e.Message);
            }
            Console.WriteLine("Press Enter to try again.");
            if (Console.ReadLine() == null) return 1;
        }
    }
}
