/*
 * Stores the launcher's settings as JSON in a per-user application-data folder. Read falls back to
 * defaults when the file or its folder is missing, and Save replaces the file in one step through
 * a temporary file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galnelia.Windows;

sealed class Preferences
{
    /// <summary>
    /// APPDATA takes precedence, and the special-folder lookup is used only when that variable is
    /// unset.
    /// </summary>
    static readonly string Config = Path.Combine(
        Environment.GetEnvironmentVariable("APPDATA")
        ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Galnelia", "launcher.json");

    public string GameDir { get; set; } = "";
    public string Language { get; set; } = "";
    public bool CloseOnPlay { get; set; }
    public string LauncherTried { get; set; } = "";

    internal static Preferences Read()
    {
        try
        {
            // A file holding JSON null also yields defaults. Other read or parse errors propagate.
            return JsonSerializer.Deserialize<Preferences>(File.ReadAllBytes(Config), Release.Json)
                ?? new Preferences();
        }
        catch (FileNotFoundException) { return new Preferences(); }
        catch (DirectoryNotFoundException) { return new Preferences(); }
    }

    internal void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Config)!);
        // A unique temporary name keeps concurrent saves from writing to the same file.
        string temporary = Config + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(this, Release.Json));
            File.Move(temporary, Config, overwrite: true);
        }
        finally
        {
            // After a successful Move the temporary file is gone, and File.Delete does not throw
            // for a missing file, so this only clears leftovers from a failed write.
            File.Delete(temporary);
        }
    }
}
