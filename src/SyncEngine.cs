/*
 * Keeps a local mod profile in step with a server manifest and then starts the game with that
 * profile loaded. CheckAsync must run first: it finds the game folder and fetches the manifest,
 * storing both in GameDir and Manifest. It then compares local files by size and SHA-256 to build
 * a SyncPlan. ApplyAsync uses that state to install the BepInEx runtime when needed, place the
 * doorstop files in the game folder, seed configs, download changed files four at a time through
 * Download, and prune files the manifest no longer lists. Launch starts the game with doorstop
 * arguments pointing at the profile's preloader, and log and progress text leave through the OnLog
 * and OnProgress events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CaldaZa;

public sealed class SyncEngine
{
    public const string DefaultManifest = "https://games.example/valheim/mods/manifest.json";
    public const string ActivityUrl = "https://games.example/valheim/activity.json";
    /// <summary>
    /// Holds the log, the temporary runtime zip and its extraction folder, and the default profile.
    /// </summary>
    public static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaldaZa");
    public static readonly string LogPath = Path.Combine(Root, "launcher.log");
    /// <summary>
    /// A single shared client serves both the manifest fetch and every file download.
    /// </summary>
    public static readonly HttpClient Http = new(new SocketsHttpHandler { AutomaticDecompression = System.Net.DecompressionMethods.All })
    { Timeout = TimeSpan.FromMinutes(10) };

    public string ManifestUrl { get; init; } = DefaultManifest;
    public string? GameOverride { get; init; }
    public string ProfileDir { get; init; } = Path.Combine(Root, "profile");

    public string? GameDir { get; private set; }
    public Manifest? Manifest { get; private set; }
    public event Action<string>? OnLog;
    public event Action<double, string>? OnProgress;

    /// <summary>
    /// OnLog is raised before the file write, so listeners still get the message if the disk write
    /// fails; errors from the file write are swallowed.
    /// </summary>
    public void Log(string s)
    {
        OnLog?.Invoke(s);
        try
        {
            Directory.CreateDirectory(Root);
            File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {s}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Throws if the game can't be found or the manifest has no runtime entry; on success, GameDir
    /// and Manifest are set for ApplyAsync and Launch.
    /// </summary>
    public async Task<SyncPlan> CheckAsync()
    {
        Directory.CreateDirectory(Root);
        GameDir = FindValheim(GameOverride)
            ?? throw new Exception("Could not find Valheim. Is it installed through Steam? (Run with --game \"C:\\path\\to\\Valheim\" to point at it.)");
        Log("Valheim: " + GameDir);
        Log("Profile: " + ProfileDir);

        Manifest = await GetManifest(ManifestUrl);
        Log($"Manifest {Manifest.generated}: {Manifest.files.Count} files");

        var plan = new SyncPlan();
        if (Manifest.bepinex == null)
            throw new Exception("The server's mod list has no BepInEx runtime entry. The publish on the server is incomplete.");
        // This tag holds the runtime hash that ApplyAsync writes after an install. A different
        // hash, or a missing preloader, schedules a reinstall.
        var bepTag = Path.Combine(ProfileDir, ".bepinex.sha256");
        var bepHave = File.Exists(bepTag) ? File.ReadAllText(bepTag).Trim() : "";
        plan.NeedBepInEx = bepHave != Manifest.bepinex.sha256
            || !File.Exists(Path.Combine(ProfileDir, "BepInEx", "core", "BepInEx.Preloader.dll"));
        plan.BepBytes = Manifest.bepinex.size;

        await Task.Run(() =>
        {
            int n = 0;
            foreach (var f in Manifest.files)
            {
                var local = ProfilePath(f.path);
                // The checks short-circuit in order of cost, so a file is hashed only when it
                // exists and its size already matches. The comparison ignores case because Sha256
                // returns lowercase hex.
                if (!File.Exists(local) || new FileInfo(local).Length != f.size || !Sha256(local).Equals(f.sha256, StringComparison.OrdinalIgnoreCase))
                    plan.ToDownload.Add(f);
                // Reports every 40 files; with 100 files that gives 0.4 at file 40 and 0.8 at file
                // 80.
                if (++n % 40 == 0) OnProgress?.Invoke((double)n / Manifest.files.Count, $"checking {n}/{Manifest.files.Count}");
            }
        });
        // Clears the bar after checking, because the last report may stop short of 1.
        OnProgress?.Invoke(0, "");
        // Bytes divided by 1,048,576 gives MB; for example, 5,242,880 bytes prints 5.0 MB.
        Log(plan.UpToDate ? "Mods are up to date." : $"{plan.ToDownload.Count} files to update ({plan.Bytes / 1_048_576.0:F1} MB)");
        return plan;
    }

    public async Task ApplyAsync(SyncPlan plan)
    {
        if (Manifest == null || GameDir == null) throw new InvalidOperationException("CheckAsync first");
        // Floored at 1 so the progress ratio never divides by zero when only small or no files are
        // planned. The done counter is shared by every download callback, including the parallel
        // ones, so it is only changed through Interlocked.
        long total = Math.Max(1, plan.Bytes), done = 0;

        if (plan.NeedBepInEx)
        {
            Log("Installing BepInEx runtime...");
            var bep = Manifest.bepinex!;
            // Download writes to this name plus a further .part and then moves the result here
            // once it verifies.
            var zip = Path.Combine(Root, "bepinex-win.zip.part");
            await Download(FileUrl(bep.file), zip, bep.sha256, bep.size, n =>
            {
                Interlocked.Add(ref done, n);
                OnProgress?.Invoke(Math.Min(1, (double)done / total), "BepInEx runtime");
            });
            var ex = Path.Combine(Root, "bepinex-extract");
            // Clears any earlier extraction so leftover files aren't copied into the profile.
            if (Directory.Exists(ex)) Directory.Delete(ex, true);
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, ex);
            // Overlay into the profile. Never clobber the user's BepInEx.cfg, the runtime's config
            // seed is only for first launch.
            foreach (var src in Directory.EnumerateFiles(ex, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(ex, src);
                var dst = Path.Combine(ProfileDir, rel);
                if (rel.Equals(Path.Combine("BepInEx", "config", "BepInEx.cfg"), StringComparison.OrdinalIgnoreCase)
                    && File.Exists(dst)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.Copy(src, dst, true);
            }
            Directory.Delete(ex, true);
            File.Delete(zip);
            // Written only after the overlay finishes, so a failure earlier leaves the old tag and
            // the next CheckAsync asks for a reinstall.
            File.WriteAllText(Path.Combine(ProfileDir, ".bepinex.sha256"), bep.sha256);
        }

        // Makes sure the usual mod folders exist even if neither the runtime nor the manifest
        // creates them.
        foreach (var d in new[] { "BepInEx/plugins", "BepInEx/patchers", "BepInEx/config" })
            Directory.CreateDirectory(Path.Combine(ProfileDir, d.Replace('/', Path.DirectorySeparatorChar)));

        // doorstop proxy into the game folder (keep an existing one)
        var proxyInGame = Path.Combine(GameDir, "winhttp.dll");
        if (!File.Exists(proxyInGame))
        {
            // The source is taken from the profile root, where the runtime overlay is expected to
            // have put it.
            File.Copy(Path.Combine(ProfileDir, "winhttp.dll"), proxyInGame);
            Log("Installed doorstop (winhttp.dll) into the game folder");
        }
        var cfgInGame = Path.Combine(GameDir, "doorstop_config.ini");
        if (!File.Exists(cfgInGame))
            File.Copy(Path.Combine(ProfileDir, "doorstop_config.ini"), cfgInGame);

        // Runs before the downloads, so any planned manifest file that this also imports is then
        // replaced by the server copy.
        ImportExistingConfigs();

        if (plan.ToDownload.Count > 0)
        {
            Log($"Downloading {plan.ToDownload.Count} files ({plan.ToDownload.Sum(f => f.size) / 1_048_576.0:F1} MB)...");
            // The semaphore lets at most four downloads run at once; n counts finished files for
            // the log.
            int n = 0; var gate = new SemaphoreSlim(4);
            await Task.WhenAll(plan.ToDownload.Select(async f =>
            {
                await gate.WaitAsync();
                try
                {
                    var dest = ProfilePath(f.path);
                    await Download(FileUrl(f.path), dest, f.sha256, f.size, b =>
                    {
                        Interlocked.Add(ref done, b);
                        OnProgress?.Invoke(Math.Min(1, (double)done / total), Path.GetFileName(f.path));
                    });
                    Log($"  [{Interlocked.Increment(ref n)}/{plan.ToDownload.Count}] {f.path}");
                }
                finally { gate.Release(); }
            }));
        }
        // Runs after the downloads and removes files under the manifest's prune folders that the
        // manifest doesn't list.
        Prune();
        OnProgress?.Invoke(1, "");
    }

    /// Copy config files into the managed profile from the most recently written r2modman profile
    /// that has any to add, falling back to the game folder's BepInEx/config. Files already present
    /// in the managed profile are never overwritten.
    private void ImportExistingConfigs()
    {
        var cfg = Path.Combine(ProfileDir, "BepInEx", "config");
        var sources = new List<string>();
        var r2mmRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "r2modmanPlus-local", "Valheim", "profiles");
        // Candidate config folders are ordered newest first by last write time; the game folder's
        // config always comes last.
        if (Directory.Exists(r2mmRoot))
            sources.AddRange(Directory.GetDirectories(r2mmRoot)
                .Select(d => Path.Combine(d, "BepInEx", "config")).Where(Directory.Exists)
                .OrderByDescending(Directory.GetLastWriteTimeUtc));
        var gameCfg = Path.Combine(GameDir!, "BepInEx", "config");
        if (Directory.Exists(gameCfg)) sources.Add(gameCfg);

        foreach (var src in sources)
        {
            int imported = 0;
            foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(src, file);
                var dst = Path.Combine(cfg, rel);
                if (File.Exists(dst)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.Copy(file, dst);
                imported++;
            }
            // Stops at the first source that adds anything. A source whose files are all already
            // present doesn't end the search.
            if (imported > 0)
            {
                Log($"Imported {imported} existing config files from {src}");
                return;
            }
        }
    }

    private async Task Download(string url, string dest, string sha, long size, Action<long> onBytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // Data goes to a .part file and is moved over dest only after the size and hash checks, so
        // dest never holds a partial or unverified file.
        var part = dest + ".part";
        // The exception filter allows three attempts; a failure on the third attempt propagates to
        // the caller.
        for (int attempt = 1; ; attempt++)
        {
            long counted = 0;
            try
            {
                using var res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                if (!res.IsSuccessStatusCode) throw new Exception($"HTTP {(int)res.StatusCode} for {url}");
                using (var src = await res.Content.ReadAsStreamAsync())
                using (var dst = File.Create(part))
                {
                    var buf = new byte[65536]; int r;
                    while ((r = await src.ReadAsync(buf)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, r));
                        counted += r; onBytes(r);
                    }
                }
                if (new FileInfo(part).Length != size) throw new Exception("size mismatch for " + url);
                if (!Sha256(part).Equals(sha, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("checksum mismatch for " + url);
                File.Move(part, dest, true);
                return;
            }
            catch (Exception e) when (attempt < 3)
            {
                // Takes this attempt's bytes back out of the shared progress total so a retry
                // doesn't count them twice.
                onBytes(-counted);
                Log($"  retry {attempt}: {e.Message}");
                // Waits longer before each retry: 1.5 s after the first failure and 3 s after the
                // second.
                await Task.Delay(1500 * attempt);
            }
        }
    }

    private void Prune()
    {
        // Manifest paths use forward slashes, and the set ignores case, so the relative path below
        // is normalized the same way before lookup.
        var want = new HashSet<string>(Manifest!.files.Select(f => f.path), StringComparer.OrdinalIgnoreCase);
        int removed = 0;
        foreach (var p in Manifest.prune)
        {
            var dir = ProfilePath(p);
            if (!Directory.Exists(dir)) continue;
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).ToList())
            {
                var rel = Path.GetRelativePath(ProfileDir, file).Replace('\\', '/');
                // Keeps .keep placeholders and any .part files from unfinished downloads.
                if (!want.Contains(rel) && !rel.EndsWith("/.keep") && !rel.EndsWith(".part"))
                {
                    File.Delete(file); removed++;
                    Log("  removed " + rel + " (no longer on the server)");
                }
            }
            // drop now-empty directories
            foreach (var d in Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length))
                if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d);
        }
        if (removed > 0) Log($"Removed {removed} stale files.");
    }

    /// Precondition: CheckAsync must have run.
    public void Launch()
    {
        if (GameDir == null) throw new InvalidOperationException("CheckAsync first");
        if (IsElevated())
            throw new Exception(
                "CaldaZa is running as administrator. Steam can't attach to an elevated game, so Valheim would start but never connect. " +
                "Close this and run CaldaZa normally (no \"Run as administrator\"). The SmartScreen prompt only needs More info → Run anyway.");
        // restore steam_appid.txt in the game folder if it's missing
        var appid = Path.Combine(GameDir, "steam_appid.txt");
        // Only written when the file is missing; an existing one is left as it is.
        if (!File.Exists(appid)) { File.WriteAllText(appid, "892970"); Log("Restored steam_appid.txt"); }
        // Steam may not be running or may still be logging in; start it if needed and wait for a logged-in user.
        if (!SteamLoggedIn())
        {
            Log(System.Diagnostics.Process.GetProcessesByName("steam").Length == 0
                ? "Steam is not running, starting it..."
                : "Waiting for Steam to finish logging in...");
            if (System.Diagnostics.Process.GetProcessesByName("steam").Length == 0)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("steam://open/main") { UseShellExecute = true });
            // Polls once a second for up to 120 seconds, blocking the calling thread while it
            // waits.
            for (int i = 0; i < 120 && !SteamLoggedIn(); i++) Thread.Sleep(1000);
            if (!SteamLoggedIn())
                throw new Exception("Steam isn't logged in. Open Steam, sign in, then press Enter the Hall again.");
            Thread.Sleep(4000); // let Steam finish coming up before the game asks for it
        }
        var preloader = Path.Combine(ProfileDir, "BepInEx", "core", "BepInEx.Preloader.dll");
        var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(GameDir, "valheim.exe"))
        { WorkingDirectory = GameDir, UseShellExecute = true };
        // ArgumentList quotes each value, so a preloader path that contains spaces stays a single
        // argument.
        psi.ArgumentList.Add("--doorstop-enabled"); psi.ArgumentList.Add("true");
        psi.ArgumentList.Add("--doorstop-target-assembly"); psi.ArgumentList.Add(preloader);
        Log("Starting Valheim (modded)...");
        System.Diagnostics.Process.Start(psi);
    }

    static bool IsElevated()
    {
        // An elevated launcher makes the game inherit elevation, and Steam won't attach to it.
        try
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// Counts as logged in only when a steam process exists and the registry's ActiveProcess key
    /// has a non-zero pid and ActiveUser. If reading the registry throws, it falls back to whether
    /// the process exists.
    /// </summary>
    public static bool SteamLoggedIn()
    {
        try
        {
            if (System.Diagnostics.Process.GetProcessesByName("steam").Length == 0) return false;
            using var ap = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess");
            var pid = ap?.GetValue("pid") is int p ? p : 0;
            var user = ap?.GetValue("ActiveUser") is int u ? u : 0;
            return pid != 0 && user != 0;
        }
        catch { return System.Diagnostics.Process.GetProcessesByName("steam").Length != 0; }
    }

    static string? FindValheim(string? overrideDir)
    {
        // An override is used only if it contains the executable; no search happens in that case.
        if (overrideDir != null)
            return File.Exists(Path.Combine(overrideDir, "valheim.exe")) ? overrideDir : null;
        // Candidate Steam roots come from the registry plus the default install path. Each root
        // and the library folders listed in its libraryfolders.vdf are then checked in order, and
        // the first one that holds the game wins.
        var roots = new List<string>();
        void TryKey(Microsoft.Win32.RegistryKey hive, string sub, string name)
        {
            try { using var k = hive.OpenSubKey(sub); if (k?.GetValue(name) is string s && s.Length > 0) roots.Add(s.Replace('/', '\\')); }
            catch { }
        }
        TryKey(Microsoft.Win32.Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath");
        TryKey(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
        TryKey(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath");
        roots.Add(@"C:\Program Files (x86)\Steam");
        var libs = new List<string>();
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            libs.Add(root);
            var vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(vdf)) continue;
            // Captures each quoted "path" value. The file escapes backslashes by doubling them, so
            // D:\\Games becomes D:\Games.
            foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                libs.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
        }
        foreach (var lib in libs.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var p = Path.Combine(lib, "steamapps", "common", "Valheim");
            if (File.Exists(Path.Combine(p, "valheim.exe"))) return p;
        }
        return null;
    }

    static async Task<Manifest> GetManifest(string url)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Asks caches not to serve a stored copy, so a new publish is seen right away.
        req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        using var res = await Http.SendAsync(req);
        res.EnsureSuccessStatusCode();
        var json = await res.Content.ReadAsStringAsync();
        var m = JsonSerializer.Deserialize<Manifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new Exception("manifest is empty");
        // Without a baseUrl, files are fetched relative to the manifest's own folder;
        // a/b/manifest.json gives a/b/.
        if (string.IsNullOrEmpty(m.baseUrl)) m.baseUrl = url[..(url.LastIndexOf('/') + 1)];
        // Guarantees the trailing slash that FileUrl relies on when it appends paths.
        if (!m.baseUrl.EndsWith('/')) m.baseUrl += "/";
        return m;
    }

    /// <summary>
    /// Escapes each segment separately and keeps the slashes, so BepInEx/plugins/My Mod.dll becomes
    /// BepInEx/plugins/My%20Mod.dll.
    /// </summary>
    string FileUrl(string relPath) => Manifest!.baseUrl + string.Join("/", relPath.Split('/').Select(Uri.EscapeDataString));

    /// Resolves a manifest path against the profile folder; it must stay inside it.
    private string ProfilePath(string relPath)
    {
        var root = Path.GetFullPath(ProfileDir);
        // GetFullPath resolves any .. segments before the containment check, so ../x resolves
        // outside the profile and is rejected.
        var full = Path.GetFullPath(Path.Combine(root, relPath.Replace('/', Path.DirectorySeparatorChar)));
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        // Compares against the root plus a separator, so a sibling folder such as profile2 isn't
        // taken as being inside profile.
        if (!full.Equals(root, StringComparison.OrdinalIgnoreCase) && !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new Exception("manifest path is outside the profile: " + relPath);
        return full;
    }

    static string Sha256(string path)
    {
        using var fs = File.OpenRead(path);
        // Lowercase hex of the digest, 64 characters, matching the form the manifest comparisons
        // expect.
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }
}
