using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CaldaZa;

// ApplyAsync uses fixed scratch paths under SyncEngine.Root, and the launch test runs a steam process.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CaldaZa.Tests;

/// A mods folder served over HTTP on 127.0.0.1, with a game folder holding a valheim.exe and an empty
/// profile folder beside it, for one test.
sealed class Site : IDisposable
{
    public readonly string Mods, Game, Profile;
    public readonly Manifest Manifest = new();
    readonly string root = Directory.CreateTempSubdirectory("caldaza").FullName;
    readonly HttpListener listener = new();
    readonly string url;

    public Site()
    {
        Mods = Directory.CreateDirectory(Path.Combine(root, "mods")).FullName;
        Game = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
        Profile = Path.Combine(root, "profile");
        File.WriteAllText(Path.Combine(Game, "valheim.exe"), "");
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(url);
        listener.Start();
        _ = Serve();
    }

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext c;
            try { c = await listener.GetContextAsync(); } catch { return; }
            var file = Path.Combine(Mods, Uri.UnescapeDataString(c.Request.Url!.AbsolutePath.TrimStart('/')));
            if (File.Exists(file))
            {
                var bytes = await File.ReadAllBytesAsync(file);
                c.Response.ContentLength64 = bytes.Length;
                await c.Response.OutputStream.WriteAsync(bytes);
            }
            else c.Response.StatusCode = 404;
            c.Response.Close();
        }
    }

    public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// Serves a file and lists it in the manifest.
    public ManifestFile Add(string path, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var dst = Path.Combine(Mods, path);
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        File.WriteAllBytes(dst, bytes);
        var f = new ManifestFile { path = path, sha256 = Sha256(bytes), size = bytes.Length };
        Manifest.files.Add(f);
        return f;
    }

    /// Serves a runtime zip holding each given path (its text is the path) as the bepinex entry.
    public BepPack Runtime(params string[] entries)
    {
        var zip = Path.Combine(Mods, "bepinex.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var e in entries)
                using (var w = new StreamWriter(z.CreateEntry(e).Open())) w.Write(e);
        var bytes = File.ReadAllBytes(zip);
        return Manifest.bepinex = new BepPack { file = "bepinex.zip", sha256 = Sha256(bytes), size = bytes.Length };
    }

    /// Publishes the manifest as it stands now (with no baseUrl) and gives an engine pointed at it.
    public SyncEngine Engine(string? game = null)
    {
        File.WriteAllText(Path.Combine(Mods, "manifest.json"), JsonSerializer.Serialize(Manifest));
        return new SyncEngine { ManifestUrl = url + "manifest.json", GameOverride = game ?? Game, ProfileDir = Profile };
    }

    public void Dispose()
    {
        listener.Close();
        Directory.Delete(root, true);
    }
}
