/*
 * Maintains the launcher's own executable. It suggests an install folder and decides whether a
 * newer launcher release should be offered. It swaps in a downloaded launcher, keeps a ".old"
 * backup and restarts, and deletes that backup once the running file matches the recorded hash. It
 * also keeps a copy of the launcher in the game folder for desktop and Start-menu shortcuts.
 * Preferences.LauncherTried links these steps: Upgrade records the downloaded hash before swapping
 * files, ConfirmStartup clears it only after verifying the executable, and UpgradeOffered reads
 * it.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace Galnelia.Windows;

static class Installation
{
    internal static string Self => Environment.ProcessPath ?? throw new IOException("Caminho do launcher indisponível.");
    internal static string Suggested()
    {
        var folder = Path.GetDirectoryName(Self)!;
        // The launcher's own folder is suggested only when it already holds System/l2.exe.
        // Otherwise a fixed default is returned.
        if (File.Exists(Path.Combine(folder, "System", "l2.exe"))) return folder;
        return "C:\\Galnelia";
    }
    internal static bool UpgradeOffered(Release release, ReleaseIdentity identity, Preferences settings)
    {
        // An offer needs a parseable version strictly above the running one and a hash that
        // differs from LauncherTried. While that hash is recorded, the same release is not offered
        // again.
        if (release.Launcher is { } launcher && Version.TryParse(launcher.Version, out var offered) && offered > identity.Version && settings.LauncherTried != launcher.Sha256) return true;
        return false;
    }
    internal static async Task Upgrade(LauncherRelease release, Preferences preferences, Cdn cdn, Action<long> progress, CancellationToken token)
    {
        var path = Self;
        var backup = path + ".old";
        var next = path + ".new";
        GameFolder.CheckParents(next);
        GameFolder.CheckParents(backup);
        await cdn.Download(release.Sha256, release.Size, next, progress, token);
        // Saved before the swap, so that ConfirmStartup on the next start can check the new
        // executable against this hash.
        preferences.LauncherTried = release.Sha256;
        preferences.Save();
        // A leftover backup stops the swap before the running executable is touched, leaving the
        // downloaded ".new" file in place.
        if (File.Exists(backup)) throw new IOException("Ainda existe uma cópia de recuperação do launcher.");
        // The running executable is renamed aside rather than deleted, so the catch below can
        // restore it.
        File.Move(path, backup);
        try
        {
            File.Move(next, path);
            // Opened with FileShare.Read so the file cannot be written while its size and hash are
            // checked after the move.
            await using var locked = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (locked.Length != release.Size || !await Cdn.Check(locked, release.Sha256, token)) throw new IOException("O novo launcher falhou na verificação final.");
            var start = new ProcessStartInfo(path) { UseShellExecute = false };
            foreach (var arg in Environment.GetCommandLineArgs().Skip(1)) start.ArgumentList.Add(arg);
            // The process handle is released at once; this method does not exit the current
            // process.
            using var _ = Process.Start(start) ?? throw new IOException("O novo launcher não iniciou.");
        }
        catch
        {
            // Rollback: whatever landed at the launcher path is removed and the backup moved back.
            // If the first Move failed, only the backup move happens.
            if (File.Exists(path)) File.Delete(path);
            File.Move(backup, path);
            throw;
        }
    }
    internal static async Task ConfirmStartup(Preferences preferences, string executable, CancellationToken token)
    {
        var attempted = preferences.LauncherTried;
        var previous = executable + ".old";
        // Acts only when a 64-character hash is recorded and a backup exists; otherwise no upgrade
        // is pending.
        if (attempted is not { Length: 64 } || !File.Exists(previous)) return;
        try
        {
            GameFolder.CheckParents(executable);
            GameFolder.CheckParents(previous);
            await using var running = File.Open(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
            // On a mismatch, or if LauncherTried changed during the await, both the backup and the
            // recorded hash are kept.
            if (!await Cdn.Check(running, attempted, token) || preferences.LauncherTried != attempted) return;
            token.ThrowIfCancellationRequested();
            GameFolder.CheckParents(previous);
            File.Delete(previous);
            preferences.LauncherTried = "";
            preferences.Save();
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    internal static void InstallShortcut(GameFolder folder, Version current, LauncherRelease? published)
    {
        var gameLauncher = folder.Resolve("NorteVex.exe", false);
        var target = ShortcutTarget(folder, Self, current, published);
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        // Without the WScript.Shell COM class, no shortcuts are made.
        if (shellType is null) return;
        dynamic shell = Activator.CreateInstance(shellType)!;
        var locations = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs)
        };
        foreach (var location in locations)
        {
            if (string.IsNullOrWhiteSpace(location)) continue;
            Directory.CreateDirectory(location);
            var path = Path.Combine(location, "Galnelia.lnk");
            var exists = File.Exists(path);
            // When shortcuts should point at the in-folder copy, existing ones are left as they
            // are.
            if (exists && Release.Paths.Equals(target, gameLauncher))
                continue;
            var shortcut = shell.CreateShortcut(path);
            // An existing shortcut is retargeted only if it matches all three values this method
            // writes; other shortcuts at that path are kept.
            if (exists &&
                (!Release.Paths.Equals((string)shortcut.TargetPath, gameLauncher) ||
                 !Release.Paths.Equals((string)shortcut.WorkingDirectory, folder.Root) ||
                 (string)shortcut.Description != "Galnelia"))
                continue;
            shortcut.TargetPath = target;
            shortcut.WorkingDirectory = folder.Root;
            shortcut.Description = "Galnelia";
            shortcut.Save();
        }
    }

    internal static string ShortcutTarget(GameFolder folder, string source, Version current, LauncherRelease? published)
    {
        var gameLauncher = folder.Resolve("NorteVex.exe", false);
        if (Release.Paths.Equals(source, gameLauncher)) return source;
        GameFolder.CheckParents(source);
        using var file = File.OpenRead(source);
        var sourceHash = Digest(file);
        var exists = File.Exists(gameLauncher);
        if (exists)
        {
            using var installed = File.OpenRead(gameLauncher);
            var installedHash = Digest(installed);
            if (sourceHash == installedHash) return gameLauncher;
            // An installed copy matching a published release that is not older than the current
            // version is kept as well.
            if (published is not null && Version.TryParse(published.Version, out var version) && version >= current &&
                published.Size == installed.Length && published.Sha256 == installedHash) return gameLauncher;
            var statePath = folder.Resolve(".galnelia/launcher.json", true);
            Installed? state;
            try { state = JsonSerializer.Deserialize<Installed>(File.ReadAllBytes(statePath), Release.Json); }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or JsonException) { return source; }
            // Replacement needs launcher.json to record the installed hash with an older version.
            // For example, recorded 1.2 with current 1.3 is replaced, while recorded 1.4 keeps the
            // copy and returns the running launcher.
            if (state is null || state.Sha256 != installedHash || !Version.TryParse(state.Version, out var installedVersion) || installedVersion >= current) return source;
        }
        // Copies to a temporary file first, so a partial copy never lands at NorteVex.exe.
        var temporary = folder.Writable($".galnelia/tmp/{Guid.NewGuid():N}.launcher", true);
        try
        {
            // Rewound because Digest read the stream to its end.
            file.Position = 0;
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) file.CopyTo(output);
            // Overwrite is allowed only when a copy already existed.
            File.Move(temporary, folder.Writable("NorteVex.exe", false), exists);
            File.WriteAllBytes(folder.Writable(".galnelia/launcher.json", true), JsonSerializer.SerializeToUtf8Bytes(new Installed(current.ToString(), sourceHash), Release.Json));
        }
        finally { File.Delete(temporary); }
        return gameLauncher;
    }

    /// <summary>
    /// Lowercase hex, so ordinal comparisons with the stored hashes match.
    /// </summary>
    static string Digest(Stream file) => Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();

    private sealed record Installed(string Version, string Sha256);
}
