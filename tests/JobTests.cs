/*
 * Drives each launcher job end to end through the helpers imported statically from Stand: Source,
 * Put, Folder, Apply, Settings and Token. A Stand built on a source folder serves it, so its Cdn
 * and Server can be queried or altered directly. The tests cover installing, resuming and
 * replacing partial downloads, retiring removed files, repair, merged and forced player
 * configuration with restore, the check before launch, signature refusal, the launcher upgrade
 * handoff, the shortcut and saved preferences.
 */
using System.Security.Cryptography;
using System.Text;
using static Galnelia.Windows.Tests.Stand;

namespace Galnelia.Windows.Tests;

// One test a job, through the launcher's classes joined as MainWindow joins them. The tests of this
// class run one after another, as they share the player's settings file.
public class JobTests
{
    [Fact]
    public async Task InstallUpdateResumeAndRetire()
    {
        var source = Source();
        // "Volume=5\r\n" is 10 bytes, so 2000 copies give 20000 highly repetitive bytes, enough
        // for the release to carry a Zstd entry for this file, as asserted below.
        Put(source, "data.txt", string.Concat(Enumerable.Repeat("Volume=5\r\n", 2000)));
        Put(source, "old.txt", "antigo");
        var folder = new GameFolder(Path.Combine(Folder(), "Jogo"));
        var release = await Apply(source, folder);
        Assert.NotNull(release.Files.Single(file => file.Path == "data.txt").Zstd);
        foreach (var name in new[] { "System/game.exe", "data.txt", "old.txt" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(source, name)), File.ReadAllBytes(folder.Resolve(name)));
        Assert.Equal("1", folder.ReadState().Version);

        using (var stand = new Stand(source))
        {
            var data = File.ReadAllBytes(Path.Combine(source, "data.txt"));
            var part = Path.Combine(Folder(), "data.part");
            // A part holding the first 1000 correct bytes must be resumed, so every offset
            // reported through the callback is at least 1000.
            File.WriteAllBytes(part, data[..1000]);
            var hash = release.Files.Single(file => file.Path == "data.txt").Sha256;
            var offsets = new List<long>();
            await stand.Cdn.Download(hash, data.Length, part, offsets.Add, Token);
            Assert.Equal(data, File.ReadAllBytes(part));
            Assert.DoesNotContain(offsets, offset => offset < 1000);
            // Stale bytes in a part are replaced, not resumed endlessly.
            File.WriteAllBytes(part, new byte[1000]);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(Token);
            // Twenty seconds bounds the run, since a download that kept resuming the stale part
            // would never end on its own.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            await stand.Cdn.Download(hash, data.Length, part, _ => { }, timeout.Token);
            Assert.Equal(data, File.ReadAllBytes(part));
        }

        File.Delete(Path.Combine(source, "old.txt"));
        // The version string in Settings goes from "1" to "2", so a new release without old.txt is
        // published.
        Put(source, "cdn.json", Settings.Replace("\"1\"", "\"2\""));
        await Apply(source, folder);
        Assert.False(File.Exists(folder.Resolve("old.txt")));
        // A retired file leaves both the disk and the recorded state.
        Assert.DoesNotContain("old.txt", folder.ReadState().Files.Keys);
        Assert.Equal("2", folder.ReadState().Version);
    }

    [Fact]
    public async Task RepairPutsBackAChangedFile()
    {
        var source = Source();
        var folder = new GameFolder(Folder());
        await Apply(source, folder);
        var path = folder.Resolve("System/game.exe");
        // The old write time is put back after the edit, and "MZ fogo" has the same 7 bytes as "MZ
        // jogo". A plain apply therefore keeps the change, and only repair restores the published
        // content.
        var written = File.GetLastWriteTimeUtc(path);
        File.WriteAllText(path, "MZ fogo");
        File.SetLastWriteTimeUtc(path, written);

        await Apply(source, folder);
        Assert.Equal("MZ fogo", File.ReadAllText(path));
        await Apply(source, folder, repair: true);
        Assert.Equal("MZ jogo", File.ReadAllText(path));
    }

    [Fact]
    public async Task PlayerConfigIsMergedForcedAndRestored()
    {
        // Both files are once entries: User.ini carries a merge marker and Option.ini a force
        // marker, each raised in the second release.
        var source = Source("""{"version":"1","executable":"System/game.exe","notes":"","files":{"User.ini":{"once":true,"merge":"1"},"Option.ini":{"once":true,"force":"1"}}}""");
        Put(source, "User.ini", "[Game]\r\nA=1\r\n");
        Put(source, "Option.ini", "Video=1\r\n");
        var folder = new GameFolder(Folder());
        await Apply(source, folder);
        File.WriteAllText(folder.Resolve("User.ini"), "[Game]\r\nA=5\r\n");
        File.WriteAllText(folder.Resolve("Option.ini"), "Video=9\r\n");

        Put(source, "cdn.json", """{"version":"2","executable":"System/game.exe","notes":"","files":{"User.ini":{"once":true,"merge":"2"},"Option.ini":{"once":true,"force":"2"}}}""");
        Put(source, "User.ini", "[Game]\r\nA=1\r\nB=2\r\n");
        Put(source, "Option.ini", "Video=2\r\n");
        var release = await Apply(source, folder);
        // The player's A=5 survives and the newly published B=2 is added after it.
        Assert.Equal("[Game]\r\nA=5\r\nB=2\r\n", File.ReadAllText(folder.Resolve("User.ini")));
        // The raised force marker overwrites the player's Video=9, but a backup is kept; Restore
        // below puts it back and clears the backup.
        Assert.Equal("Video=2\r\n", File.ReadAllText(folder.Resolve("Option.ini")));
        Assert.NotNull(folder.ReadState().Player["Option.ini"].Backup);

        using var stand = new Stand(source);
        new GameUpdater(folder, stand.Cdn).Restore("Option.ini", release.Executable);
        Assert.Equal("Video=9\r\n", File.ReadAllText(folder.Resolve("Option.ini")));
        Assert.Null(folder.ReadState().Player["Option.ini"].Backup);
    }

    [Fact]
    public async Task PlayRefusesAChangedGameAndStartsAnIntactOne()
    {
        var source = Source();
        // A real system executable is published as the game so that Launch can actually start it.
        var game = File.ReadAllBytes(Path.Combine(Environment.SystemDirectory, "hostname.exe"));
        File.WriteAllBytes(Path.Combine(source, "System/game.exe"), game);
        var folder = new GameFolder(Folder());
        var release = await Apply(source, folder);
        using var stand = new Stand(source);
        var updater = new GameUpdater(folder, stand.Cdn);
        var path = folder.Resolve("System/game.exe");

        // Flipping the lowest bit of the last byte keeps the size but changes the content, and
        // Launch must refuse it with an IOException.
        File.WriteAllBytes(path, [.. game[..^1], (byte)(game[^1] ^ 1)]);
        await Assert.ThrowsAsync<IOException>(() => updater.Launch(release, Token));
        File.WriteAllBytes(path, game);
        await updater.Launch(release, Token);
    }

    [Fact]
    public async Task TamperedManifestOrSignatureIsRefused()
    {
        var source = Source();
        using var stand = new Stand(source);
        var manifest = stand.Server.Served["live/manifest.json"];
        var signature = stand.Server.Served["live/manifest.json.sig"];
        await stand.Cdn.Current(Token);

        // The served arrays are altered in place, so each change reaches the next Current call,
        // and every change is undone before the final check.
        manifest[^2] ^= 1;
        await Assert.ThrowsAsync<InvalidDataException>(() => stand.Cdn.Current(Token));
        manifest[^2] ^= 1;
        // The replacement has the right form and length for a signature but was not made by the
        // key, so verification must fail.
        stand.Server.Served["live/manifest.json.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(new byte[64]));
        await Assert.ThrowsAsync<InvalidDataException>(() => stand.Cdn.Current(Token));
        stand.Server.Served["live/manifest.json.sig"] = signature;
        await stand.Cdn.Current(Token);
    }

    [Fact]
    public async Task LauncherUpdateIsOfferedOnceAndConfirmed()
    {
        var source = Source("""{"version":"1","executable":"System/game.exe","notes":"","launcher":{"file":"NorteVex.exe","version":"2.0.0"}}""");
        Put(source, "NorteVex.exe", "MZ launcher novo");
        using var stand = new Stand(source);
        var release = await stand.Cdn.Current(Token);
        var identity = ReleaseIdentity.Read();
        var preferences = new Preferences();
        // Offered while the published launcher is newer than the running one, withheld when the
        // versions are equal, and withheld once LauncherTried equals its hash.
        Assert.True(Installation.UpgradeOffered(release, identity, preferences));
        Assert.False(Installation.UpgradeOffered(release, identity with { Version = new Version(2, 0, 0) }, preferences));
        preferences.LauncherTried = release.Launcher.Sha256;
        Assert.False(Installation.UpgradeOffered(release, identity, preferences));

        var running = Path.Combine(Folder(), "NorteVex.exe");
        File.WriteAllText(running, "MZ launcher novo");
        File.WriteAllText(running + ".old", "MZ launcher antigo");
        preferences.LauncherTried = Convert.ToHexString(SHA256.HashData("MZ outro"u8)).ToLowerInvariant();
        // The running file's content matches the published launcher, but LauncherTried holds the
        // hash of other bytes, so the .old copy is kept. Once the hashes agree, .old is deleted
        // and LauncherTried is cleared.
        await Installation.ConfirmStartup(preferences, running, Token);
        Assert.True(File.Exists(running + ".old"));
        preferences.LauncherTried = release.Launcher.Sha256;
        await Installation.ConfirmStartup(preferences, running, Token);
        Assert.False(File.Exists(running + ".old"));
        Assert.Equal("", preferences.LauncherTried);
    }

    [Fact]
    public void ShortcutPlacesTheLauncherInTheGameFolder()
    {
        var folder = new GameFolder(Folder());
        Installation.InstallShortcut(folder, ReleaseIdentity.Read().Version, null);
        // The running launcher is copied byte for byte into the game folder, and a shortcut is
        // left on the desktop.
        Assert.Equal(File.ReadAllBytes(Installation.Self), File.ReadAllBytes(folder.Resolve("NorteVex.exe")));
        Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Galnelia.lnk")));
    }

    [Fact]
    public void PreferencesAreKept()
    {
        var saved = new Preferences { GameDir = @"C:\Jogos\Galnelia", Language = "pt-BR", CloseOnPlay = true };
        saved.Save();
        Assert.Equivalent(saved, Preferences.Read());
    }

    /// <summary>
    /// A drive root, a folder under Windows, a network share and a relative path are all refused
    /// with an IOException.
    /// </summary>
    [Theory]
    [InlineData(@"C:\")]
    [InlineData(@"C:\windows\Galnelia")]
    [InlineData(@"\\servidor\jogos\Galnelia")]
    [InlineData(@"Jogos\Galnelia")]
    public void GameFolderRefusesUnsafeChoices(string root) => Assert.Throws<IOException>(() => new GameFolder(root));
}
