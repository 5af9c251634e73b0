/*
 * Brings an installed game in line with a release manifest, starts it, and restores player files.
 * Apply first checks each listed file, either by a cached stamp or by a full hash. It then checks
 * free disk space and downloads the files that differ, in parallel, into staged part files. Once
 * the game's process has exited, it moves each staged file into place, deletes files the release
 * no longer lists, and saves the state. Files flagged Once are player files: a per-file action
 * keeps them, overwrites them after a backup, or merges in missing entries. Restore uses the
 * player records to copy a backup back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace Galnelia.Windows;

internal sealed class GameUpdater {
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(
        SafeProcessHandle process, int flags, StringBuilder name, ref int size);

    private GameFolder folder;
    private Cdn cdn;
    /// <summary>
    /// The same count limits the space check. It reserves room for the largest Zstd sizes that this
    /// many jobs could hold together.
    /// </summary>
    private const int ParallelDownloads = 6;

    public GameUpdater(GameFolder folder, Cdn cdn) => (this.folder, this.cdn) = (folder, cdn);

    internal async Task Apply(
        Release release, bool repair, IProgress<UpdateProgress> progress, CancellationToken token) {
        Directory.CreateDirectory(folder.Root);
        var state = folder.ReadState();
        var plan = new List<GameFile>();
        GameFile[] files = release.Files;
        for (var index = 0; index < files.Length; index++) {
            token.ThrowIfCancellationRequested();
            GameFile file = files[index];
            if (!await Current(state, file, repair, token)) {
                plan.Add(file);
            }
            // Reports every sixteenth file and the last one. With 40 files, counts 1, 17, 33 and
            // 40 are reported.
            if (index % 16 == 0 || index + 1 == files.Length) {
                progress.Report(new UpdateProgress("verify", index + 1, files.Length, 0, 0, file.Path));
            }
        }

        long total = plan.Sum(file => file.Size);
        if (plan.Count > 0) {
            // A part file counts as progress unless it belongs to a Zstd file and its length
            // differs from the final size. A plain 100-byte file with a 30-byte part needs 70
            // bytes; a Zstd file in the same case needs 100.
            long required = plan.Sum(file => {
                var part = new FileInfo(folder.Resolve(Part(file), true));
                return file.Zstd != null && part.Exists && part.Length != file.Size
                    ? file.Size : Math.Max(0, file.Size - (part.Exists ? part.Length : 0));
            });
            long extraction = plan.Select(file => file.Zstd?.Size ?? 0)
                .OrderByDescending(size => size).Take(ParallelDownloads).Sum();
            long free = new DriveInfo(Path.GetPathRoot(folder.Root)!).AvailableFreeSpace;
            // The extraction reserve must fit in what is left after the download bytes. A drive
            // with 500 free, 300 required and a 250 reserve fails.
            if (free < required || free - required < extraction) {
                throw new IOException("Espaço insuficiente na unidade escolhida.");
            }
        }

        // Holds the latest transferred count for each path, so the total is a sum across parallel
        // jobs rather than a sum of increments.
        var bytes = new ConcurrentDictionary<string, long>(Release.Paths);
        var done = 0;
        var lastReport = 0L;
        await Parallel.ForEachAsync(plan, new ParallelOptions {
            MaxDegreeOfParallelism = ParallelDownloads,
            CancellationToken = token
        }, async (file, jobToken) => {
            await cdn.Download(file, folder.Writable(Part(file), true), transferred => {
                bytes[file.Path] = transferred;
                var now = Environment.TickCount64;
                // Allows at most one report per 180 ms. When several threads read the same
                // timestamp, only the one whose CompareExchange wins reports.
                var previous = Interlocked.Read(ref lastReport);
                if (now - previous >= 180 && Interlocked.CompareExchange(
                    ref lastReport, now, previous) == previous) {
                    progress.Report(new UpdateProgress(
                        "download",
                        Volatile.Read(ref done),
                        plan.Count,
                        bytes.Values.Sum(),
                        total,
                        file.Path));
                }
            }, jobToken);
            Interlocked.Increment(ref done);
        });

        try {
            // Waits only when something on disk will change: files to install, or stored entries
            // the release no longer lists, which Retire would delete.
            if (plan.Count > 0 || state.Files.Keys.Except(release.Files.Select(file => file.Path), Release.Paths).Any()) {
                await WaitForGame(release.Executable, progress, plan.Count, total, token);
            }
            for (var index = 0; index < plan.Count; index++) {
                token.ThrowIfCancellationRequested();
                GameFile file = plan[index];
                // The game may be started again during installation, so the check is repeated
                // before each file.
                if (IsGameRunning(release.Executable)) {
                    await WaitForGame(release.Executable, progress, plan.Count, total, token);
                }
                await Install(state, file, token);
                progress.Report(new UpdateProgress("install", index + 1, plan.Count, total, total, file.Path));
            }
            Retire(state, release);
            state.Version = release.Version;
        } finally {
            folder.Save(state);
        }
        progress.Report(new UpdateProgress("done", plan.Count, plan.Count, total, total, null));
    }

    internal async Task Launch(Release release, CancellationToken token) {
        // Throws unless exactly one file matches the executable name.
        GameFile entry = release.Files.Single(file => Release.Paths.Equals(file.Path, release.Executable));
        string exe = folder.Resolve(entry.Path);
        // The read-only share stays open until the method ends, so no writer can change the file
        // between the hash check and the start.
        await using var locked = File.Open(exe, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (locked.Length != entry.Size || !await Cdn.Check(locked, entry.Sha256, token)) {
            throw new IOException("O arquivo do jogo foi alterado. Use Reparar antes de jogar.");
        }
        folder.Resolve(entry.Path);
        // Disposing the Process object only releases the handle; the started game keeps running.
        using var proc = Process.Start(new ProcessStartInfo(exe) {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(exe)!
        }) ?? throw new IOException("Não foi possível abrir o jogo.");
    }

    internal void Restore(string relative, string executable) {
        if (IsGameRunning(executable)) {
            throw new IOException("Feche o jogo para restaurar a configuração.");
        }
        var state = folder.ReadState();
        // The backup name must pass SafePath before it is resolved under the metadata folder.
        if (!state.Player.TryGetValue(relative, out PlayerState? player) || string.IsNullOrEmpty(player.Backup)
            || !Release.SafePath(player.Backup)) {
            throw new IOException("Não há uma cópia para restaurar.");
        }
        CopyAtomic(folder.Resolve(".galnelia/" + player.Backup, true), relative, false, true);
        // Clearing Backup makes a second Restore of the same file throw instead of copying again.
        state.Player[relative] = player with { Backup = null };
        folder.Save(state);
    }

    /// <summary>
    /// Returns true when the file needs no download. A missing file or a size mismatch fails. A
    /// Once file whose action is Keep passes whatever its content, so player edits survive.
    /// </summary>
    private async Task<bool> Current(
        GameState state, GameFile file, bool repair, CancellationToken token) {
        string path = folder.Resolve(file.Path);
        if (!File.Exists(path)) {
            return false;
        }
        var info = new FileInfo(path);
        if (file.Once && Action(state, file) == FileAction.Keep) {
            return true;
        }
        if (info.Length != file.Size) {
            return false;
        }
        var expected = Stamp(info, file.Sha256);
        // A matching stamp of length, write time and hash skips hashing. Repair and Once files
        // always rehash.
        if (!file.Once && !repair && state.Files.TryGetValue(file.Path, out FileState cached) && cached == expected) {
            return true;
        }
        if (!await Cdn.Check(path, file.Size, file.Sha256, token)) {
            return false;
        }
        // A verified Once file records its current Force and Merge values, so the next run treats
        // them as already applied.
        if (file.Once) {
            Mark(state, file, null);
        } else {
            state.Files[file.Path] = expected;
        }
        return true;
    }

    /// <summary>
    /// Rehashes the part before using it, so a corrupt download never replaces a good file.
    /// </summary>
    private async Task Install(GameState state, GameFile file, CancellationToken token) {
        string part = folder.Resolve(Part(file), true);
        if (!await Cdn.Check(part, file.Size, file.Sha256, token)) {
            throw new IOException("O arquivo preparado falhou na validação.");
        }

        string target = folder.Writable(file.Path);
        if (file.Once && File.Exists(target)) {
            switch (Action(state, file)) {
                case FileAction.Force:
                    string variant = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(file.Force!)))
                        .ToLowerInvariant();
                    // One backup is kept for each Force value, in a folder named by that value's
                    // hash. An existing backup for that value is not overwritten.
                    string backup = "backup/" + variant + "/" + file.Path;
                    if (!File.Exists(folder.Resolve(".galnelia/" + backup, true))) {
                        CopyAtomic(target, ".galnelia/" + backup, true, false);
                    }
                    File.Move(part, folder.Resolve(file.Path), true);
                    Mark(state, file, backup);
                    break;
                case FileAction.Merge:
                    byte[]? merged;
                    try {
                        byte[] current = await File.ReadAllBytesAsync(target, token);
                        byte[] desired = await File.ReadAllBytesAsync(part, token);
                        merged = IniMerge.AddMissing(current, desired);
                    } catch (InvalidDataException) {
                        merged = null;
                    }
                    if (merged != null) {
                        WriteAtomic(file.Path, merged);
                    }
                    Mark(state, file, null);
                    break;
            }
            File.Delete(part);
            return;
        }

        File.Move(part, folder.Resolve(file.Path), true);
        if (file.Once) {
            Mark(state, file, null);
        }
        // The stamp is taken after the move, so its write time matches the installed file.
        state.Files[file.Path] = Stamp(new FileInfo(target), file.Sha256);
    }

    private void Retire(GameState state, Release release) {
        var present = new HashSet<string>(release.Files.Select(file => file.Path), Release.Paths);
        foreach (string path in state.Files.Keys.Where(path => !present.Contains(path)).ToArray()) {
            // Skips names that fail SafePath and files that have player records.
            if (!Release.SafePath(path) || state.Player.ContainsKey(path)) continue;
            try {
                File.Delete(folder.Resolve(path));
                state.Files.Remove(path);
            } catch (DirectoryNotFoundException) {
                state.Files.Remove(path);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
    }

    /// <summary>
    /// Copies to a unique temp name, then moves it into place, so the target never holds a partial
    /// copy. After a successful move the temp name no longer exists and the delete does nothing.
    /// </summary>
    private void CopyAtomic(string source, string relative, bool metadata, bool overwrite) {
        string copy = folder.Writable($".galnelia/tmp/{Guid.NewGuid():N}.copy", true);
        try {
            File.Copy(source, copy);
            File.Move(copy, folder.Writable(relative, metadata), overwrite);
        } finally {
            File.Delete(copy);
        }
    }

    private void WriteAtomic(string relative, byte[] bytes) {
        string staged = folder.Writable($".galnelia/tmp/{Guid.NewGuid():N}.write", true);
        try {
            File.WriteAllBytes(staged, bytes);
            File.Move(staged, folder.Writable(relative), true);
        } finally {
            File.Delete(staged);
        }
    }

    private async Task WaitForGame(
        string executable, IProgress<UpdateProgress> progress, int count, long bytes, CancellationToken token) {
        while (IsGameRunning(executable)) {
            progress.Report(new UpdateProgress("waiting", count, count, bytes, bytes, null));
            await Task.Delay(500, token);
        }
    }

    /// <summary>
    /// Matches by process name, then compares full image paths. A same-named executable in another
    /// folder does not count as the game.
    /// </summary>
    private bool IsGameRunning(string executable) {
        string expected = folder.Resolve(executable);
        Process[] processes = Process.GetProcessesByName(
            Path.GetFileNameWithoutExtension(expected));
        try {
            foreach (Process process in processes) {
                using SafeProcessHandle handle = OpenProcess(
                    0x1000, false, process.Id);
                // The buffer size also serves as the in/out length that QueryFullProcessImageName
                // updates.
                var capacity = 32768;
                StringBuilder name = new(capacity);
                if (!handle.IsInvalid
                    && QueryFullProcessImageName(handle, 0, name, ref capacity)
                    && Release.Paths.Equals(name.ToString(), expected)) {
                    return true;
                }
            }
            return false;
        } finally {
            // Every Process from the lookup is disposed, including those after an early return.
            foreach (Process process in processes) {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Combines the expected hash with 12 hex digits of the path hash. Two paths with identical
    /// content get separate parts, and a new release hash starts a fresh part.
    /// </summary>
    private static string Part(GameFile file) {
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(file.Path))).ToLowerInvariant();
        return $".galnelia/tmp/{file.Sha256}-{key[..12]}.part";
    }

    /// <summary>
    /// Ticks are 100 ns, so multiplying by 100 gives nanoseconds since the Unix epoch. A write one
    /// second after the epoch gives 10,000,000 ticks, or 1,000,000,000.
    /// </summary>
    private static FileState Stamp(FileInfo file, string hash) => new(
        file.Length, (file.LastWriteTimeUtc.Ticks - DateTime.UnixEpoch.Ticks) * 100L, hash);

    private enum FileAction { Keep, Force, Merge }
    /// <summary>
    /// An action applies when the manifest value is set and differs from the value recorded at the
    /// last install; Force is checked before Merge. Recorded Force "a" with manifest "b" gives
    /// Force; equal values fall through to Merge.
    /// </summary>
    private static FileAction Action(GameState state, GameFile file) {
        state.Player.TryGetValue(file.Path, out PlayerState? previous);
        if (!string.IsNullOrEmpty(file.Force) && file.Force != previous?.Force) return FileAction.Force;
        if (!string.IsNullOrEmpty(file.Merge) && file.Merge != previous?.Merge) return FileAction.Merge;
        return FileAction.Keep;
    }

    private static void Mark(GameState state, GameFile file, string? backup) {
        state.Player.TryGetValue(file.Path, out PlayerState? previous);
        // Keeps the earlier backup when none is given, so a Merge or plain install does not lose
        // the path that Restore needs.
        state.Player[file.Path] = new PlayerState(file.Force, file.Merge, backup ?? previous?.Backup);
    }
}
