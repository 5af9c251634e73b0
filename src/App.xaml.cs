/*
 * Starts the WPF launcher as a single instance and provides the client that fetches a signed
 * release manifest and game files from an update CDN. OnStartup waits for a named local mutex,
 * then opens the main window with ReleaseIdentity.Read() and an optional directory taken from the
 * arguments. Cdn shares one HttpClient, with redirects turned off, across every request. Each
 * request is built by Request, pinned to the base authority and to HTTP/1.1, and closes its
 * connection. File downloads resume from the bytes already on disk and finish only when the part
 * matches the signed SHA-256; zstd entries are decoded to a temporary file before they replace the
 * part.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;

namespace Galnelia.Windows;

public partial class App : Application
{
    /// <summary>
    /// Set only when this process created the mutex, so OnExit releases nothing when startup gave
    /// up.
    /// </summary>
    Mutex? instance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Forty tries at 100 ms apart give a previous instance about four seconds to let go of the
        // name.
        for (var attempt = 0; attempt < 40; attempt++)
        {
            // When the name already exists, created is false and this call does not own the mutex,
            // so the handle is disposed and the loop waits.
            var acquired = new Mutex(true, "Local\\NorteVex", out var created);
            if (created) { instance = acquired; break; }
            acquired.Dispose();
            Thread.Sleep(100);
        }
        if (instance is null)
        {
            Shutdown();
            return;
        }
        try
        {
            // The directory is used only when there are exactly two arguments, "-dir" and then a
            // path; any other arguments leave it null.
            var directory = e.Args.Length == 2 && e.Args[0] == "-dir" ? e.Args[1] : null;
            MainWindow = new MainWindow(ReleaseIdentity.Read(), directory);
            MainWindow.Show();
        }
        catch (Exception failure)
        {
            // Any failure from reading the identity or building the window is shown to the user,
            // and the app exits with code 1.
            MessageBox.Show(failure.Message, "Galnelia", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // ReleaseMutex has to run on the thread that acquired the mutex, which is the thread that
        // ran OnStartup.
        instance?.ReleaseMutex();
        instance?.Dispose();
        base.OnExit(e);
    }
}
internal sealed class Cdn : IDisposable
{
    internal static readonly Uri Production = new("https://cdn.launcher.example/");
    readonly HttpClient client;
    readonly Uri baseAddress;
    readonly byte[] publicKey;

    /// <summary>
    /// Plain HTTP is accepted only for a loopback endpoint. With redirects off, a response cannot
    /// send requests to another host. The infinite client timeout leaves timing to the 30-second
    /// linked tokens set per call.
    /// </summary>
    internal Cdn(byte[] publicKey, Uri? endpoint = null)
    {
        baseAddress = endpoint ?? Production;
        if (baseAddress.Scheme != Uri.UriSchemeHttps && !baseAddress.IsLoopback)
            throw new ArgumentException("O CDN precisa usar HTTPS.", nameof(endpoint));
        this.publicKey = publicKey;
        client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
        {
            BaseAddress = baseAddress,
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    /// <summary>
    /// The manifest may be up to 32 MiB and its signature up to 4096 bytes. The signature is Base64
    /// text, trimmed of surrounding whitespace before it is decoded.
    /// </summary>
    internal async Task<Release> Current(CancellationToken token)
    {
        var body = await Document("live/manifest.json", 32 * 1024 * 1024, token);
        var signature = await Document("live/manifest.json.sig", 4096, token);
        return Release.Verify(body, Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(signature).Trim()), publicKey);
    }

    /// <summary>
    /// The 30-second limit here covers the whole request and body. The size check runs before each
    /// write: with limit 4096 and 4000 bytes held, a 200-byte chunk throws.
    /// </summary>
    internal async Task<byte[]> Document(string relative, int limit, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        using var request = Request(relative, 0);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var destination = new MemoryStream();
        var chunk = new byte[16 * 1024];
        while (true)
        {
            var count = await source.ReadAsync(chunk, timeout.Token);
            if (count == 0) return destination.ToArray();
            if (destination.Length + count > limit) throw new IOException("Resposta do CDN maior que o limite previsto.");
            destination.Write(chunk, 0, count);
        }
    }

    /// <summary>
    /// A file without a Zstd entry is fetched directly. Otherwise an already matching part is
    /// reported complete without any download.
    /// </summary>
    internal async Task Download(GameFile file, string part, Action<long> progress, CancellationToken token)
    {
        if (file.Zstd is null)
        {
            await Download(file.Sha256, file.Size, part, progress, token);
            return;
        }
        if (await Check(part, file.Size, file.Sha256, token))
        {
            progress(file.Size);
            return;
        }
        // The compressed hash is part of the temporary name, so a leftover from a different
        // compressed object is never resumed as this one.
        var compressedPart = part + "." + file.Zstd.Sha256 + ".zst";
        var decodedPart = part + ".decode";
        progress(0);
        try
        {
            // Progress is muted while the compressed bytes arrive and is reported in decoded bytes
            // instead.
            await Download(file.Zstd.Sha256, file.Zstd.Size, compressedPart, _ => { }, token);
            GameFolder.CheckParents(compressedPart);
            GameFolder.CheckParents(decodedPart);
            await using (var source = File.OpenRead(compressedPart))
            using (var decoder = new ZstdSharp.DecompressionStream(source))
            await using (var destination = new FileStream(decodedPart, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
            {
                var buffer = new byte[1 << 16];
                long written = 0;
                int count;
                while ((count = await decoder.ReadAsync(buffer, token)) != 0)
                {
                    // Stops a stream that decodes to more than the signed size: with size 100 and
                    // 90 written, a 20-byte read throws.
                    if (count > file.Size - written) throw new InvalidDataException("A descompactação excedeu o tamanho assinado.");
                    await destination.WriteAsync(buffer.AsMemory(0, count), token);
                    written += count;
                    progress(written);
                }
                if (written != file.Size) throw new InvalidDataException("O arquivo descompactado ficou incompleto.");
            }
            // The decoded bytes must match the signed hash before File.Move overwrites the part.
            if (!await Check(decodedPart, file.Size, file.Sha256, token))
                throw new InvalidDataException("O arquivo descompactado diverge do manifesto assinado.");
            GameFolder.CheckParents(part);
            File.Move(decodedPart, part, true);
        }
        finally
        {
            // Both temporary files are removed whether decoding succeeded or threw.
            File.Delete(decodedPart);
            File.Delete(compressedPart);
        }
    }

    /// <summary>
    /// Retries until the part matches the hash. Per-request timeouts and network, IO and data
    /// errors are swallowed; cancelling the token or any other exception ends the loop.
    /// </summary>
    internal async Task Download(string hash, long size, string part, Action<long> progress, CancellationToken token)
    {
        while (true)
        {
            if (await Check(part, size, hash, token))
            {
                progress(size);
                return;
            }
            // A part at the signed size that fails the hash holds wrong bytes, so it starts over.
            if (Length(part) == size) File.Delete(part);
            var before = Length(part);
            // A part longer than the signed size cannot be resumed with a range.
            if (before > size) throw new IOException("Uma parte maior que o arquivo assinado foi encontrada.");
            progress(before);
            try
            {
                await Transfer(hash, size, part, before, progress, token);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
            }
            catch (Exception failure) when (failure is HttpRequestException or IOException or InvalidDataException)
            {
            }
            // A random pause of 250 to 4000 ms follows only a round that added no bytes; a round
            // that made progress retries at once.
            if (Length(part) == before) await Task.Delay(TimeSpan.FromMilliseconds(Random.Shared.Next(250, 4000)), token);
        }
    }

    /// <summary>
    /// A 206 reply must start at the offset and report a total length equal to size. A 200 reply
    /// means the range was ignored, so the part is rewritten from the start. Any other success code
    /// throws.
    /// </summary>
    async Task Transfer(string hash, long size, string part, long offset, Action<long> progress, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        using var request = Request(Release.ObjectKey(hash), offset);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        if (response.StatusCode == System.Net.HttpStatusCode.PartialContent)
        {
            if (response.Content.Headers.ContentRange?.From != offset || response.Content.Headers.ContentRange?.Length != size)
                throw new IOException("O CDN devolveu uma faixa inválida.");
        }
        else if (response.StatusCode == System.Net.HttpStatusCode.OK) offset = 0;
        else throw new IOException("Resposta inesperada durante o download.");
        GameFolder.CheckParents(part);
        await using var destination = new FileStream(part, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.Read, 65536, FileOptions.Asynchronous);
        await using var source = await response.Content.ReadAsStreamAsync(timeout.Token);
        var buffer = new byte[1 << 16];
        int count;
        progress(offset);
        while (true)
        {
            // Resetting the deadline before each read turns the 30 seconds into an idle limit
            // rather than a total one.
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            if ((count = await source.ReadAsync(buffer, timeout.Token)) == 0) break;
            // With size 1000 and offset 990, a 20-byte read throws instead of growing the part
            // past the signed size.
            if (count > size - offset) throw new InvalidDataException("O download excedeu o tamanho assinado.");
            await destination.WriteAsync(buffer.AsMemory(0, count), token);
            offset += count;
            progress(offset);
        }
        // A body that ends early throws, and the retry loop then resumes from the new length.
        if (offset != size) throw new IOException("Download incompleto.");
    }

    HttpRequestMessage Request(string relative, long offset)
    {
        var target = new Uri(baseAddress, relative);
        // Comparing authorities rejects any relative string that resolves to another scheme, host
        // or port.
        if (target.GetLeftPart(UriPartial.Authority) != baseAddress.GetLeftPart(UriPartial.Authority))
            throw new IOException("O endereço saiu do CDN de atualização.");
        var message = new HttpRequestMessage(HttpMethod.Get, target)
        {
            Version = System.Net.HttpVersion.Version11,
            VersionPolicy = HttpVersionPolicy.RequestVersionExact
        };
        message.Headers.ConnectionClose = true;
        // An open-ended range is sent only when resuming, asking for every byte from the offset
        // onward.
        if (offset > 0) message.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, null);
        return message;
    }

    internal static async Task<bool> Check(string path, long size, string hash, CancellationToken token)
    {
        // A missing file, or one with the wrong length, returns false without being hashed.
        if (!File.Exists(path)) return false;
        GameFolder.CheckParents(path);
        await using var stream = File.OpenRead(path);
        return stream.Length == size && await Check(stream, hash, token);
    }

    internal static async Task<bool> Check(Stream stream, string hash, CancellationToken token) =>
        string.Equals(Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream, token)), hash, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing file counts as length 0, so a download starts from the beginning.
    /// </summary>
    static long Length(string name) => File.Exists(name) ? new FileInfo(name).Length : 0;

    public void Dispose() => client.Dispose();
}
