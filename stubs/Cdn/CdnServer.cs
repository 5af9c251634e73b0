// Stand-in for the update CDN, for development and tests only. It publishes a folder of game files
// as a release signed with the development key in development.key (never a production key) and
// serves it on 127.0.0.1 as the launcher's Cdn class asks for it.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using ZstdSharp;

namespace Galnelia.Stubs;

public sealed class CdnServer : IDisposable
{
    // The stand-in's own file in the release folder; it is not published.
    public const string SettingsFile = "cdn.json";
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    readonly HttpListener listener = new();

    // Every answer, by path: the manifest, its signature and each object. Tests may change an
    // entry to serve a tampered answer.
    public Dictionary<string, byte[]> Served { get; } = new();

    public static void Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[1], out var port))
        {
            Console.Error.WriteLine("Uso: dotnet run --project stubs/Cdn -- <pasta da versão> <porta>");
            Environment.ExitCode = 2;
            return;
        }
        using var server = new CdnServer(args[0], port);
        Console.WriteLine($"CDN de desenvolvimento em http://127.0.0.1:{port}/ ({server.Served.Count} respostas)");
        Thread.Sleep(Timeout.Infinite);
    }

    public CdnServer(string folder, int port)
    {
        Publish(Path.GetFullPath(folder));
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        for (var thread = 0; thread < 8; thread++) new Thread(Serve) { IsBackground = true }.Start();
    }

    void Publish(string folder)
    {
        var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllBytes(Path.Combine(folder, SettingsFile)), Json)
            ?? throw new InvalidDataException(SettingsFile + " está vazio.");
        var files = new List<object>();
        long total = 0;
        foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var relative = Path.GetRelativePath(folder, path).Replace('\\', '/');
            if (relative == SettingsFile || relative == settings.Launcher?.File) continue;
            var bytes = File.ReadAllBytes(path);
            var compressed = Compress(bytes);
            var entry = settings.Files?.GetValueOrDefault(relative);
            files.Add(new
            {
                path = relative,
                size = bytes.LongLength,
                sha256 = Add(bytes),
                once = entry?.Once ?? false,
                force = entry?.Force,
                merge = entry?.Merge,
                zstd = compressed.Length < bytes.Length ? new { size = compressed.LongLength, sha256 = Add(compressed) } : null
            });
            total += bytes.LongLength;
        }
        object? launcher = null;
        if (settings.Launcher is { } offered)
        {
            var bytes = File.ReadAllBytes(Path.Combine(folder, offered.File));
            var hash = Add(bytes);
            launcher = new { version = offered.Version, path = Key(hash), sha256 = hash, size = bytes.LongLength };
        }
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            product = "galnelia-client",
            version = settings.Version,
            executable = settings.Executable,
            createdAt = DateTimeOffset.UtcNow,
            notes = settings.Notes,
            launcher,
            totalSize = total,
            files
        }, Json);
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(Convert.FromBase64String(DevelopmentKey())));
        signer.BlockUpdate(manifest, 0, manifest.Length);
        Served["live/manifest.json"] = manifest;
        Served["live/manifest.json.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(signer.GenerateSignature()) + "\n");
    }

    string Add(byte[] bytes)
    {
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        Served[Key(hash)] = bytes;
        return hash;
    }

    static string Key(string hash) => $"objects/{hash[..2]}/{hash}";

    static byte[] Compress(byte[] bytes)
    {
        using var output = new MemoryStream();
        using (var compressor = new CompressionStream(output)) compressor.Write(bytes);
        return output.ToArray();
    }

    static string DevelopmentKey()
    {
        using var stream = typeof(CdnServer).Assembly.GetManifestResourceStream("development.key")!;
        return new StreamReader(stream).ReadToEnd().Trim();
    }

    // Eight threads each wait in the blocking GetContext and answer what they get. Under Wine the
    // overlapped completion of GetContextAsync corrupts memory, and requests that arrive while no
    // thread waits can be lost.
    void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception failure) when (failure is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            Answer(context);
        }
    }

    void Answer(HttpListenerContext context)
    {
        using var response = context.Response;
        try
        {
            if (context.Request.HttpMethod != "GET")
            {
                response.StatusCode = 405;
                return;
            }
            if (!Served.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body))
            {
                response.StatusCode = 404;
                return;
            }
            // Only the open-ended form "bytes=N-" that the launcher sends is taken; any other
            // Range header is ignored and the whole body is sent.
            var range = context.Request.Headers["Range"];
            var from = 0;
            if (range is not null && range.StartsWith("bytes=") && range.EndsWith('-') && int.TryParse(range[6..^1], out from))
            {
                if (from >= body.Length)
                {
                    response.StatusCode = 416;
                    response.Headers["Content-Range"] = $"bytes */{body.Length}";
                    return;
                }
                response.StatusCode = 206;
                response.Headers["Content-Range"] = $"bytes {from}-{body.Length - 1}/{body.Length}";
            }
            response.ContentLength64 = body.Length - from;
            response.OutputStream.Write(body, from, body.Length - from);
        }
        catch (HttpListenerException) { }
    }

    public void Dispose() => listener.Close();

    sealed record Settings(string Version, string Executable, string Notes, Dictionary<string, Entry>? Files, Launcher? Launcher);
    sealed record Entry(bool Once, string? Force, string? Merge);
    sealed record Launcher(string File, string Version);
}
