/*
 * Confines installation file access to one local folder: the constructor rejects unsuitable roots,
 * Resolve turns relative names into full paths kept inside it, and Writable also creates parent
 * folders. CheckParents refuses any junction or link on those paths. ReadState and Save keep
 * installation state in .galnelia/state.json.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Galnelia.Windows;

internal sealed class GameFolder
{
    internal string Root { get; }

    internal GameFolder(string root)
    {
        // UNC shares pass the fully-qualified test, so a leading double backslash is rejected
        // separately.
        if (!Path.IsPathFullyQualified(root) || root.StartsWith(@"\\")) throw new IOException("Escolha uma pasta local para instalar o jogo.");
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // A drive root such as C:\ equals its own path root.
        if (Root == Path.GetPathRoot(Root)) throw new IOException("Escolha uma pasta dentro da unidade.");
        string windows = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        // The added backslash keeps C:\WindowsApps from matching C:\Windows.
        if (Release.Paths.Equals(windows, Root) || Root.StartsWith(windows + @"\", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Escolha uma pasta fora do diretório do Windows.");
        CheckParents(Root);
    }

    internal string Resolve(string relative, bool metadata = false)
    {
        if (!Release.ValidRelative(relative, metadata)) throw new IOException("Caminho de atualização inválido.");
        string result = Path.GetFullPath(Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The separator stops C:\Game2\x from matching root C:\Game, and it also refuses the root
        // itself.
        if (!result.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Caminho fora da pasta do jogo.");
        CheckParents(result);
        return result;
    }

    internal string Writable(string relative, bool metadata = false)
    {
        // Resolving again lets CheckParents inspect the folders just created, which it skipped
        // while they were missing.
        Directory.CreateDirectory(Path.GetDirectoryName(Resolve(relative, metadata))!);
        return Resolve(relative, metadata);
    }

    internal GameState ReadState()
    {
        try
        {
            // A JSON null body yields an empty state, and malformed JSON becomes an IOException.
            return JsonSerializer.Deserialize<GameState>(File.ReadAllBytes(Resolve(".galnelia/state.json", true)), Release.Json) ?? new GameState();
        }
        catch (FileNotFoundException) { return new GameState(); }
        catch (DirectoryNotFoundException) { return new GameState(); }
        catch (JsonException) { throw new IOException("O estado da instalação está ilegível."); }
    }

    internal void Save(GameState state)
    {
        string file = Writable(".galnelia/state.json", true);
        string temp = Writable($".galnelia/state-{Guid.NewGuid():N}.tmp", true);
        try
        {
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(state, Release.Json));
            // After a successful move the temp name is gone, so the final delete only clears
            // leftovers from a failed write or move.
            File.Move(temp, file, true);
        }
        finally { File.Delete(temp); }
    }

    internal static void CheckParents(string fullPath)
    {
        // Walks upward, for example C:\Games\a.txt, then C:\Games, then C:\, until
        // GetDirectoryName returns null. Missing entries are skipped, so paths that are not yet
        // created still pass.
        for (string current = fullPath; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)!)
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("O caminho passa por uma junção ou um link do Windows.");
        }
    }
}

internal sealed class GameState
{
    public string Version { get; set; } = "";
    public Dictionary<string, FileState> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, PlayerState> Player { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
internal sealed record FileState(long Size, long ModTime, string Sha256);
internal sealed record PlayerState(string Force, string Merge, string Backup);
