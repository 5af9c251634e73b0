using System.Net;
using System.Net.Sockets;
using Galnelia.Stubs;

namespace Galnelia.Windows.Tests;

// The stand-in CDN on a free loopback port, with the launcher's Cdn pointed at it.
sealed class Stand : IDisposable
{
    internal readonly CdnServer Server;
    internal readonly Cdn Cdn;

    internal Stand(string source)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new CdnServer(source, port);
        Cdn = new Cdn(ReleaseIdentity.Read().PublicKey, new Uri($"http://127.0.0.1:{port}/"));
    }

    internal static CancellationToken Token => TestContext.Current.CancellationToken;

    internal static string Folder() => Directory.CreateTempSubdirectory("galnelia-").FullName;

    internal const string Settings = """{"version":"1","executable":"System/game.exe","notes":"Primeira"}""";

    // A release folder with the stand-in's settings and a game executable.
    internal static string Source(string settings = Settings)
    {
        var source = Folder();
        Put(source, "cdn.json", settings);
        Put(source, "System/game.exe", "MZ jogo");
        return source;
    }

    internal static void Put(string folder, string relative, string text)
    {
        var path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    // Publishes the source folder and applies its release to the game folder.
    internal static async Task<Release> Apply(string source, GameFolder folder, bool repair = false)
    {
        using var stand = new Stand(source);
        var release = await stand.Cdn.Current(Token);
        await new GameUpdater(folder, stand.Cdn).Apply(release, repair, new Progress<UpdateProgress>(), Token);
        return release;
    }

    public void Dispose()
    {
        Cdn.Dispose();
        Server.Dispose();
    }
}
