/*
 * Reads and writes a small INI file of display and render settings kept in a per-user folder. The
 * readers parse the whole file again on each call through ReadSection, so nothing is cached
 * between calls and an unreadable file reads as empty. Write loads the current text and has
 * ApplySection rewrite or append the known keys of [display] and then [render], using ReplaceValue
 * for existing lines and SettingLine for new ones. It then saves the result with the file's own
 * line ending and final-newline state. Reading and writing use the same rules for comment lines,
 * section headers and trailing ';' or '#' comments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace IrisEngSettings;

internal static class Settings
{
    private const string FileName = "settings.ini";
    private const string GameFolder = "irisEng";
    private const string DisplaySection = "display";
    private const string RenderSection = "render";
    /// <summary>
    /// Appended keys are padded to this width.
    /// </summary>
    private const int KeyColumn = 10;

    public const string VideoAdapter = "adapter";
    public const string Mode = "mode";
    public const string ZBufferDepth = "zbuffer";
    public const string MipMapping = "mipmapping";
    public const string Windowed = "windowed";
    public const string Borderless = "borderless";
    public const string Width = "width";
    public const string Height = "height";
    public const string Refresh = "refresh";
    public const string Backend = "backend";

    /// <summary>
    /// Sets the order in which missing keys are appended by ApplySection; every key here must also
    /// be a key of the dictionary Write passes, because ApplySection indexes it directly.
    /// </summary>
    private static readonly string[] DisplayKeys =
        { VideoAdapter, Mode, ZBufferDepth, MipMapping, Windowed, Borderless, Width, Height, Refresh };
    private static readonly string[] RenderKeys = { Backend };

    /// <summary>
    /// Computed on every access: on Windows it is the Documents folder plus irisEng; elsewhere it
    /// is $XDG_DATA_HOME/irisEng, or ~/.local/share/irisEng when that variable is unset or empty.
    /// </summary>
    public static string FolderPath
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                return Path.Combine(documents, GameFolder);
            }

            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(data))
                data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".local", "share");
            return Path.Combine(data, GameFolder);
        }
    }

    public static string FilePath => Path.Combine(FolderPath, FileName);

    // Null when the key or its value is absent.
    public static int? ReadDisplayValue(string key)
    {
        Dictionary<string, string> values = ReadSection(DisplaySection);
        // Rereads the file on each call; a present value that does not parse, such as "wide" or
        // "08", also gives null.
        return values.TryGetValue(key, out string value) ? ParseNumber(value) : null;
    }

    // Same null-when-absent convention.
    public static string ReadBackend()
    {
        Dictionary<string, string> values = ReadSection(RenderSection);
        // An empty value counts as absent, which matches Write storing a null backend as an empty
        // value.
        return values.TryGetValue(Backend, out string value) && !string.IsNullOrEmpty(value) ? value : null;
    }

    // Entries from the named section, in file order, last value wins.
    // Unreadable file = no entries.
    private static Dictionary<string, string> ReadSection(string wanted)
    {
        // Keys compare case-insensitively, so "Width" and "width" are the same entry.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        string[] lines;
        // Any read failure, including a missing file or folder, yields an empty dictionary instead
        // of an exception.
        try { lines = File.ReadAllLines(FilePath); }
        catch (Exception) { return values; }

        bool inWanted = false;
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                continue;

            if (TrySection(line, out string section))
            {
                // A header for another section ends the match, and a repeated [wanted] header
                // resumes it, so its entries merge with the earlier ones.
                inWanted = string.Equals(section, wanted, StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inWanted)
                continue;

            int eq = line.IndexOf('=');
            if (eq < 0)
                continue;

            // The first ';' or '#' after the '=' starts a trailing comment, as in ReplaceValue.
            string value = line.Substring(eq + 1);
            // The comment is cut before unquoting, so for key = "a;b" the value becomes "a with
            // its opening quote kept.
            int commentAt = value.IndexOfAny(new[] { ';', '#' });
            if (commentAt >= 0)
                value = value.Substring(0, commentAt);

            values[line.Substring(0, eq).Trim()] = Unquote(value.Trim());
        }

        return values;
    }

    /// <summary>
    /// Accepts any line that starts with '[' and has a ']' somewhere; the name is the trimmed text
    /// before the first ']', and anything after it is ignored, so "[ Display ] x" yields "Display".
    /// </summary>
    private static bool TrySection(string line, out string name)
    {
        name = null;
        if (line.Length == 0 || line[0] != '[')
            return false;

        int close = line.IndexOf(']');
        if (close < 0)
            return false;

        name = line.Substring(1, close - 1).Trim();
        return true;
    }

    /// <summary>
    /// Strips one pair of surrounding double quotes; a lone '"' has length 1 and is left as it is.
    /// </summary>
    private static string Unquote(string value)
        => value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"'
            ? value.Substring(1, value.Length - 2)
            : value;

    /// <summary>
    /// Accepts an optional sign, then 0x or 0X for hexadecimal, a leading 0 for octal, or otherwise
    /// decimal. For example, "-0x10" gives -16 and "017" gives 15, while "0x" alone falls into the
    /// octal branch with text "x" and gives null.
    /// </summary>
    private static int? ParseNumber(string value)
    {
        if (string.IsNullOrEmpty(value))
            return null;

        string text = value;
        bool negative = false;
        if (text[0] == '+' || text[0] == '-')
        {
            negative = text[0] == '-';
            text = text.Substring(1);
        }
        if (text.Length == 0)
            return null;

        int numberBase = 10;
        if (text.Length > 2 && text[0] == '0' && (text[1] == 'x' || text[1] == 'X'))
        {
            numberBase = 16;
            text = text.Substring(2);
        }
        else if (text.Length > 1 && text[0] == '0')
        {
            numberBase = 8;
            text = text.Substring(1);
        }

        // Rejects any character outside the chosen base, including spaces and a second sign: "+-5"
        // strips '+' and then fails on '-'.
        foreach (char c in text)
            if (!IsDigit(c, numberBase))
                return null;

        try
        {
            // Convert can still overflow on long input; the catch turns that into null.
            long parsed = Convert.ToInt64(text, numberBase);
            if (negative)
                parsed = -parsed;

            // Values up to uint.MaxValue are kept by wrapping through the int cast, so
            // "0xFFFFFFFF" (4294967295) comes back as -1.
            return parsed >= int.MinValue && parsed <= uint.MaxValue ? (int)parsed : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Letters a to f count as 10 to 15 in either case, so the same check serves bases 8, 10 and
    /// 16.
    /// </summary>
    private static bool IsDigit(char c, int numberBase)
    {
        int value;
        if (c >= '0' && c <= '9')
            value = c - '0';
        else if (c >= 'a' && c <= 'f')
            value = c - 'a' + 10;
        else if (c >= 'A' && c <= 'F')
            value = c - 'A' + 10;
        else
            return false;

        return value < numberBase;
    }

    // Writes the [display] values and render.backend; every other line of the
    // file is preserved as it was.
    public static void Write(
        int adapter, int mode, uint zBufferDepth, bool mipMapping, ShowAs showAs,
        int width, int height, int refresh, string backend)
    {
        // The uint depth is cast to int before formatting, so a depth of 4294967295 is stored as
        // "-1", which ParseNumber reads back as the same int.
        var display = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { VideoAdapter, Text(adapter) },
            { Mode, Text(mode) },
            { ZBufferDepth, Text((int)zBufferDepth) },
            { MipMapping, Text(mipMapping ? 1 : 0) },
            { Windowed, Text(showAs.Windowed) },
            { Borderless, Text(showAs.Borderless) },
            { Width, Text(width) },
            { Height, Text(height) },
            { Refresh, Text(refresh) },
        };
        var render = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { Backend, backend ?? string.Empty },
        };

        string path = FilePath;

        // A missing file leaves contents null, so the output is built from an empty list with the
        // platform line ending and a final newline; a failed read throws before anything is
        // written.
        string contents = null;
        try
        {
            if (File.Exists(path))
                contents = File.ReadAllText(path);
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException($"Could not read {path}.", exception);
        }

        // Keep the file's own line ending.
        string newline = Environment.NewLine;
        bool trailingNewline = true;
        var lines = new List<string>();
        if (contents != null)
        {
            // CRLF is chosen if it appears anywhere, else LF; text with no line break at all keeps
            // Environment.NewLine for the lines added to it.
            if (contents.IndexOf("\r\n", StringComparison.Ordinal) >= 0)
                newline = "\r\n";
            else if (contents.IndexOf('\n') >= 0)
                newline = "\n";

            // An empty existing file counts as ending with a newline.
            trailingNewline = contents.Length == 0 || contents.EndsWith("\n", StringComparison.Ordinal);
            lines.AddRange(contents.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
            // Splitting text that ends in a newline gives one empty last element, e.g. "a\nb\n"
            // gives a, b and ""; it is dropped here and put back by trailingNewline when joining,
            // so the final newline is neither doubled nor lost.
            if (trailingNewline && lines.Count > 0 && lines[lines.Count - 1].Length == 0)
                lines.RemoveAt(lines.Count - 1);
        }

        // [display] is applied first, so when both sections are missing the new display section
        // comes before render.
        ApplySection(lines, DisplaySection, DisplayKeys, display);
        ApplySection(lines, RenderSection, RenderKeys, render);

        string output = string.Join(newline, lines);
        if (trailingNewline)
            output += newline;

        try
        {
            // Creates the settings folder if needed, then replaces the whole file with UTF-8 text
            // without a byte order mark.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, output, new UTF8Encoding(false));
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException($"Could not write {path}.", exception);
        }
    }

    // Rewrite the named keys inside [section], appending a section holding
    // them if it's missing; comments, keys we don't know and the order of
    // unchanged lines all survive.
    private static void ApplySection(
        List<string> lines, string section, string[] order, Dictionary<string, string> values)
    {
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<string>();
        bool inSection = false;
        // Index of the section's last header or setting line, not counting blank and comment
        // lines; missing keys go right after it, so trailing blanks and comments stay below them.
        // With repeated headers it ends in the last occurrence.
        int lastInside = -1;

        for (int i = 0; i < lines.Count; i++)
        {
            string trimmed = lines[i].Trim();
            if (trimmed.Length == 0 || trimmed[0] == ';' || trimmed[0] == '#')
                continue;

            if (TrySection(trimmed, out string name))
            {
                inSection = string.Equals(name, section, StringComparison.OrdinalIgnoreCase);
                if (inSection)
                    lastInside = i;
                continue;
            }

            if (!inSection)
                continue;

            // A line without '=' still counts as section content when placing new keys.
            lastInside = i;

            int eq = lines[i].IndexOf('=');
            if (eq < 0)
                continue;

            string key = lines[i].Substring(0, eq).Trim();
            // Keys not passed in are left untouched, and a key that appears twice in the section
            // gets both lines rewritten.
            if (!values.TryGetValue(key, out string value))
                continue;

            lines[i] = ReplaceValue(lines[i], eq, value);
            written.Add(key);
        }

        foreach (string key in order)
            if (!written.Contains(key))
                missing.Add(SettingLine(key, values[key]));

        // With no header found, nothing was written, so the section is appended at the end with
        // all of its keys.
        if (lastInside < 0)
        {
            // Separate the new section from non-blank preceding content.
            if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length != 0)
                lines.Add(string.Empty);

            lines.Add($"[{section}]");
            lines.AddRange(missing);
            return;
        }

        // Earlier edits only replaced lines, so lastInside still points at the right place and the
        // existing lines keep their order.
        lines.InsertRange(lastInside + 1, missing);
    }

    // Swap a line's value in place, keeping the value's own padding and any
    // trailing comment.
    private static string ReplaceValue(string line, int eq, string value)
    {
        // For "width = 800 ; note" with eq 6, rest is " 800 ; note"; the leading space, the space
        // before the comment and "; note" are all kept, giving "width = 1024 ; note".
        string rest = line.Substring(eq + 1);
        string comment = string.Empty;

        int start = 0;
        while (start < rest.Length && (rest[start] == ' ' || rest[start] == '\t'))
            start++;
        string after = rest.Substring(start);

        int commentAt = after.IndexOfAny(new[] { ';', '#' });
        if (commentAt >= 0)
        {
            comment = after.Substring(commentAt);
            after = after.Substring(0, commentAt);
        }

        int end = after.Length;
        while (end > 0 && (after[end - 1] == ' ' || after[end - 1] == '\t'))
            end--;
        // Whitespace between the old value and its comment moves into comment, so that spacing is
        // kept too.
        comment = after.Substring(end) + comment;

        return line.Substring(0, eq + 1) + rest.Substring(0, start) + value + comment;
    }

    // Key = value, the value aligned after a fixed-width key.
    private static string SettingLine(string key, string value)
        => key.PadRight(KeyColumn) + " = " + value;

    /// <summary>
    /// Invariant culture keeps the digits and minus sign plain under any user locale.
    /// </summary>
    private static string Text(int value)
        => value.ToString(CultureInfo.InvariantCulture);
}
