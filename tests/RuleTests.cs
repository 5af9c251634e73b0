/*
 * Checks the rules the jobs rest on: manifest verification, the validation of relative paths, INI
 * merging that keeps the player's encoding, and the CDN client's refusal of oversized bodies and
 * mismatched ranges. Each manifest case first proves the base manifest verifies. It then applies
 * one textual edit that must make Release.Verify throw InvalidDataException.
 */
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using static Galnelia.Windows.Tests.Stand;

namespace Galnelia.Windows.Tests;

// The rules that the jobs rest on, grouped by the part that holds them.
public class RuleTests
{
    /// <summary>
    /// Each value is 64 lowercase hex characters, the length and case of a SHA-256 digest as the
    /// manifest expects.
    /// </summary>
    static readonly string A = new('a', 64), B = new('b', 64), C = new('c', 64);
    /// <summary>
    /// With three dollar signs, single braces stay literal JSON and only {{{...}}} interpolates.
    /// </summary>
    static readonly string Manifest = $$$"""
        {"product":"galnelia-client","version":"1","executable":"System/game.exe","files":[
        {"path":"System/game.exe","size":10,"sha256":"{{{A}}}"},
        {"path":"User.ini","size":10,"sha256":"{{{B}}}","once":true,"force":"1"}],
        "launcher":{"version":"2.0","path":"objects/cc/{{{C}}}","sha256":"{{{C}}}","size":5}}
        """;

    /// <summary>
    /// The edits are: another product, a path leaving the folder, a path equal to the executable
    /// except for case, an uppercase hash, a forced file that is not once, the executable pointing
    /// at a player file, an added zstd entry, and a launcher object key that does not match its
    /// hash.
    /// </summary>
    [Theory]
    [InlineData("galnelia-client", "outro")]
    [InlineData("\"User.ini\"", "\"../User.ini\"")]
    [InlineData("\"User.ini\"", "\"system/GAME.exe\"")]
    [InlineData("\"sha256\":\"aaaa", "\"sha256\":\"AAAA")]
    [InlineData(",\"once\":true", "")]
    [InlineData("\"executable\":\"System/game.exe\"", "\"executable\":\"User.ini\"")]
    [InlineData("aaaa\"}", "aaaa\",\"zstd\":{\"size\":10,\"sha256\":\"cccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccc\"}}")]
    [InlineData("objects/cc/", "objects/dd/")]
    public void VerifyRefusesAnInvalidManifest(string part, string replacement)
    {
        var key = new Ed25519PrivateKeyParameters(new byte[32]);
        Release Verify(string text)
        {
            var body = Encoding.UTF8.GetBytes(text);
            var signer = new Ed25519Signer();
            signer.Init(true, key);
            signer.BlockUpdate(body, 0, body.Length);
            // Each text is signed exactly as passed, so a refusal comes from the content rules and
            // not from the signature.
            return Release.Verify(body, signer.GenerateSignature(), key.GeneratePublicKey().GetEncoded());
        }
        Verify(Manifest);
        Assert.Throws<InvalidDataException>(() => Verify(Manifest.Replace(part, replacement)));
    }

    /// <summary>
    /// The metadata flag admits ".galnelia/" only as the top segment. Backslashes, empty segments,
    /// "..", trailing spaces, colons and device names, even with an extension or a superscript
    /// digit, are refused.
    /// </summary>
    [Theory]
    [InlineData("System/game.exe", false, true)]
    [InlineData(".galnelia/state.json", true, true)]
    [InlineData(".galnelia/state.json", false, false)]
    [InlineData("System/.galnelia", true, false)]
    [InlineData(".galnelia-x/state.json", true, false)]
    [InlineData(@"System\game.exe", false, false)]
    [InlineData("System//game.exe", false, false)]
    [InlineData("System/..", false, false)]
    [InlineData("System/game.exe ", false, false)]
    [InlineData("System/ga:me.exe", false, false)]
    [InlineData("System/nul.txt", false, false)]
    [InlineData("COM1", false, false)]
    [InlineData("lpt².log", false, false)]
    public void ValidRelativePaths(string path, bool metadata, bool valid) => Assert.Equal(valid, Release.ValidRelative(path, metadata));

    /// <summary>
    /// Latin1 maps every byte to one character and back, so the merge's exact output bytes can be
    /// compared as strings.
    /// </summary>
    static string Merge(string player, string published) =>
        Encoding.Latin1.GetString(IniMerge.AddMissing(Encoding.Latin1.GetBytes(player), Encoding.Latin1.GetBytes(published)));

    [Fact]
    public void MergeAddsMissingKeysToTheirSections()
    {
        // B=2 joins [Game] after A, and [Sound] is appended as a new section, while the comment
        // line and the empty [Vazia] are not copied.
        Assert.Equal("[Game]\r\nA=5\r\nB=2\r\n\r\n[Video]\r\nW=1\r\n\r\n[Sound]\r\nV=3\r\n",
            Merge("[Game]\r\nA=5\r\n\r\n[Video]\r\nW=1\r\n", "[Game]\r\nA=1\r\nB=2\r\n; nota\r\n[Sound]\r\nV=3\r\n[Vazia]\r\n"));
        // The player's LF line endings are kept even though the published file uses CRLF.
        Assert.Equal("[Game]\nA=5\nB=2\n", Merge("[Game]\nA=5\n", "[Game]\r\nA=1\r\nB=2\r\n"));
        // Null means nothing to add: sections and keys match regardless of case and surrounding
        // spaces.
        Assert.Null(IniMerge.AddMissing("[Game]\r\nA=5\r\n"u8.ToArray(), "[game]\r\n a = 1\r\n"u8.ToArray()));
    }

    [Fact]
    public void MergeKeepsThePlayersEncoding()
    {
        byte[] Utf16(string text) => [0xff, 0xfe, .. Encoding.Unicode.GetBytes(text)];
        byte[] Utf8(string text) => [0xef, 0xbb, 0xbf, .. Encoding.UTF8.GetBytes(text)];
        // A UTF-16 player file stays UTF-16 with its byte order mark.
        Assert.Equal(Utf16("[Jogo]\r\nA=5\r\nÉ=2\r\n"), IniMerge.AddMissing(Utf16("[Jogo]\r\nA=5\r\n"), Utf16("[Jogo]\r\nÉ=2\r\n")));
        // A UTF-8 published file is merged into a Latin1 player file, and the result is written
        // back as Latin1 bytes.
        Assert.Equal(Encoding.Latin1.GetBytes("[Jogo]\r\nÉ=5\r\nB=2\r\n"), IniMerge.AddMissing(Encoding.Latin1.GetBytes("[Jogo]\r\nÉ=5\r\n"), Utf8("[Jogo]\r\nB=2\r\n")));
        Assert.Throws<InvalidDataException>(() => IniMerge.AddMissing(Encoding.Latin1.GetBytes("[Jogo]\r\n"), Utf8("[Jogo]\r\nÉ=2\r\n")));
        // A byte order mark followed by a lone 0xc3 is incomplete UTF-8 and is refused, as is a
        // NUL byte below.
        Assert.Throws<InvalidDataException>(() => IniMerge.AddMissing([0xef, 0xbb, 0xbf, 0xc3], Utf8("[Jogo]\r\nB=2\r\n")));
        Assert.Throws<InvalidDataException>(() => IniMerge.AddMissing("[Jogo]\0"u8.ToArray(), "[Jogo]\r\nB=2\r\n"u8.ToArray()));
    }

    [Fact]
    public async Task CdnRefusesALongerDownloadAndAWrongRange()
    {
        using var stand = new Stand(Source());
        // The default source publishes a single file, fetched here from the signed release.
        var file = (await stand.Cdn.Current(Token)).Files.Single();
        var key = Release.ObjectKey(file.Sha256);
        var body = stand.Server.Served[key];
        // A refused answer is retried until the caller gives up.
        async Task Retried(string part)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(2));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => stand.Cdn.Download(file.Sha256, file.Size, part, _ => { }, timeout.Token));
        }

        // The object is served two bytes too long, and the part must never grow past the expected
        // size.
        stand.Server.Served[key] = [.. body, .. "!!"u8];
        var part = Path.Combine(Folder(), "longer.part");
        await Retried(part);
        Assert.True(new FileInfo(part).Length <= file.Size);

        // The object is now served two bytes short while the part already holds 4 bytes, so
        // answers to the resumed request don't match; the part stays at its 4 bytes.
        stand.Server.Served[key] = body[..^2];
        part = Path.Combine(Folder(), "range.part");
        File.WriteAllBytes(part, body[..4]);
        await Retried(part);
        Assert.Equal(4, new FileInfo(part).Length);
    }
}
