/*
 * Merges a published INI-style settings file into the player's copy by adding only keys and
 * sections the player lacks, so existing values, comments and order stay untouched. Both byte
 * arrays are decoded with the same BOM-based rules, then the player's lines are indexed by section
 * and key. Missing keys are queued to go right after the last non-blank line of their matching
 * player section. Sections the player lacks are appended at the end, and the result is re-encoded
 * with the player's encoding, BOM and line separator.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace Galnelia.Windows;

// Oferece novos comandos do cliente sem substituir as preferências locais.
static class IniMerge
{
    /// <summary>
    /// Strict decoders (throw on invalid bytes) so bad input surfaces as a DecoderFallbackException
    /// in Decode instead of being replaced silently.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false, true);
    static readonly UnicodeEncoding Utf16 = new(false, false, true);

    /// <summary>
    /// Returns null when nothing is missing, so callers can skip rewriting the file.
    /// </summary>
    internal static byte[] AddMissing(byte[] player, byte[] published)
    {
        (string playerText, Encoding encoding, byte[] playerBom) = Decode(player);
        (string publishedText, Encoding publishedEncoding, byte[] publishedBom) = Decode(published);
        // A mismatch is tolerated only when the published text is pure ASCII, since those
        // characters encode the same way in the player's encoding.
        if (encoding != publishedEncoding || playerBom.Length != publishedBom.Length)
            if (publishedText.Any(character => character > 127))
                throw new InvalidDataException("Os arquivos de configuração usam codificações diferentes.");

        // LF is kept only for files that use bare LF throughout; files with any CRLF, or with no
        // newline at all, get CRLF.
        string separator = playerText.Contains('\n') && !playerText.Contains("\r\n")
            ? "\n"
            : "\r\n";
        string[] playerLines = Lines(playerText);
        // The "" entry collects keys that appear before any heading. Section names compare
        // case-insensitively, so a repeated heading reuses and extends one Section.
        var playerSections = new Dictionary<string, Section>(StringComparer.OrdinalIgnoreCase)
        {
            [""] = new Section(),
        };
        Section current = playerSections[""];
        for (int i = 0; i < playerLines.Length; i++)
        {
            string line = playerLines[i];
            string? title = Heading(line);
            if (title is not null)
            {
                if (!playerSections.TryGetValue(title, out var section))
                    playerSections.Add(title, section = new Section());

                current = section;
            }
            else if (Key(line) is { } key)
            {
                current.Keys.Add(key);
            }

            // End is the index just past the section's last non-blank line, counting its heading.
            // For example, a heading at 3, keys at 4 and 5 and a blank at 6 give End 6, so inserts
            // land before the blank.
            if (!string.IsNullOrWhiteSpace(line))
                current.End = i + 1;
        }

        var inserts = new Dictionary<int, List<string>>();
        var appended = new List<string>();
        foreach (Incoming incoming in Sections(Lines(publishedText)))
        {
            // Skips empty published sections, including the headingless root that Sections always
            // yields first.
            if (incoming.Entries.Count == 0)
                continue;
            if (!playerSections.TryGetValue(incoming.Name, out var existing))
            {
                appended.Add("[" + incoming.Name + "]");
                appended.AddRange(incoming.Entries.Select(entry => entry.Line));
                // Each appended section ends with a blank spacer; the last one is dropped at the
                // Take below.
                appended.Add("");
                continue;
            }
            foreach ((string name, string missingLine) in incoming.Entries)
            {
                if (existing.Keys.Contains(name))
                    continue;
                if (!inserts.TryGetValue(existing.End, out var lines))
                    inserts.Add(existing.End, lines = []);
                lines.Add(missingLine);
            }
        }
        if (inserts.Count == 0 && appended.Count == 0)
            return null;

        var updated = new List<string>();
        // The offset runs up to Length inclusive so inserts whose End equals the line count are
        // written after the last line.
        for (int offset = 0; offset <= playerLines.Length; offset++)
        {
            if (inserts.TryGetValue(offset, out var inserted))
                updated.AddRange(inserted);
            if (offset < playerLines.Length)
                updated.Add(playerLines[offset]);
        }

        if (appended.Count != 0)
        {
            // Trailing blank lines are trimmed so exactly one blank line separates the player's
            // text from the new sections.
            while (updated.Count > 0 && string.IsNullOrWhiteSpace(updated[^1]))
                updated.RemoveAt(updated.Count - 1);
            if (updated.Count > 0) updated.Add("");
            updated.AddRange(appended.Take(appended.Count - 1));
        }

        // The output keeps the player's BOM bytes and ends with one separator.
        return [.. playerBom, .. encoding.GetBytes(string.Join(separator, updated) + separator)];
    }

    static IEnumerable<Incoming> Sections(IEnumerable<string> lines)
    {
        var current = new Incoming("", []);
        foreach (string line in lines)
        {
            if (Heading(line) is { } title)
            {
                yield return current;
                current = new Incoming(title, []);
                continue;
            }
            if (Key(line) is { } name)
                current.Entries.Add((name, line.Trim()));
        }
        yield return current;
    }

    static string[] Lines(string value)
    {
        string normalized = value.Replace("\r\n", "\n");
        if (normalized.EndsWith('\n')) normalized = normalized[..^1];
        return normalized.Length == 0 ? [] : normalized.Split('\n');
    }

    static string? Heading(string value)
    {
        string text = value.Trim();
        return text.Length >= 2 && text[0] == '[' && text[^1] == ']' ? text[1..^1].Trim() : null;
    }

    static string? Key(string value)
    {
        string text = value.Trim();
        int separator = text.IndexOf('=');
        // Lines with no '=', an empty name before '=', or a leading //, # or ; are not keys. For
        // example, "  Volume = 5 " yields "Volume".
        return separator <= 0 || text.StartsWith("//") || text[0] is '#' or ';'
            ? null : text[..separator].Trim();
    }

    static (string Text, Encoding Encoding, byte[] Bom) Decode(byte[] value)
    {
        byte[] utf16 = [0xff, 0xfe], utf8 = [0xef, 0xbb, 0xbf];
        // Only the UTF-16 little-endian and UTF-8 BOMs are recognised; any other input is read as
        // Latin-1, which accepts every byte.
        byte[] bom = value.AsSpan().StartsWith(utf16) ? utf16
            : value.AsSpan().StartsWith(utf8) ? utf8
            : [];
        Encoding encoding = bom.Length == 2 ? Utf16
            : bom.Length == 3 ? Utf8 : Encoding.Latin1;
        try
        {
            string text = encoding.GetString(value, bom.Length, value.Length - bom.Length);
            // NUL characters or a fixed leading marker show the file is not plain text, so it is
            // rejected rather than merged.
            if (text.Contains('\0') || text.StartsWith("Lineage2Ver", StringComparison.Ordinal))
                throw new InvalidDataException("O arquivo de configuração não está em texto simples.");
            return (text, encoding, bom);
        }
        catch (DecoderFallbackException error)
        {
            throw new InvalidDataException("Codificação inválida no arquivo de configuração.", error);
        }
    }

    sealed class Section
    {
        internal int End { get; set; }
        internal HashSet<string> Keys { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    sealed record Incoming(string Name, List<(string Name, string Line)> Entries);
}
