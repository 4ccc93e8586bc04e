/*
 * Turns changelog markdown into versioned entries, each holding named groups of bullets, with a
 * cap on entry count. Parse walks lines once with local flush helpers that close the current group
 * and entry. FromReleaseNotes builds a single entry from plain notes, and ReadChangelog prefers
 * the game directory's file over the bundled one, reading each with a size cap.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
namespace Conflux.Launcher;

public sealed record FeedBullet(string Subject, string Body);
public sealed record FeedGroup(string Name, IReadOnlyList<FeedBullet> Bullets);
public sealed record FeedEntry(string Version, string Title, IReadOnlyList<FeedGroup> Groups);

/// <summary>Bounded pure parser for the bundled Keep-a-Changelog file.</summary>
public static class ChangelogFeed
{
    public const int MaxFileBytes = 512 * 1024;
    public const int DefaultMaxEntries = 12;
    /// <summary>
    /// Matches "## &lt;version&gt; - &lt;title&gt;", e.g. "## 1.4.0 - Spring update" gives version
    /// "1.4.0" and title "Spring update".
    /// </summary>
    private static readonly Regex Heading = new(@"^##\s+(\S+)\s+-\s+(.+?)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// For "- **Fix:** crash on start", group 1 is "Fix:", trimmed to subject "Fix", and group 2
    /// gives body "crash on start"; without bold text group 1 fails.
    /// </summary>
    private static readonly Regex Bullet = new(@"^[-*]\s+(?:\*\*(.+?)\*\*\s*(.*))?(.*)$", RegexOptions.Compiled);

    public static IReadOnlyList<FeedEntry> Parse(string? markdown, int maxEntries = DefaultMaxEntries)
    {
        var entries = new List<FeedEntry>();
        if (string.IsNullOrWhiteSpace(markdown)) return entries;
        try
        {
        string? version = null, title = null, group = "";
        var groups = new List<FeedGroup>();
        var bullets = new List<FeedBullet>();
        // Adds a group only when it has bullets, so empty headings are dropped.
        void FlushGroup()
        {
            if (bullets.Count > 0) groups.Add(new FeedGroup(group ?? "", bullets.ToArray()));
            bullets = new List<FeedBullet>();
        }
        void FlushEntry()
        {
            FlushGroup();
            if (version != null) entries.Add(new FeedEntry(version, title ?? "", groups.ToArray()));
            groups = new List<FeedGroup>();
        }
        foreach (var raw in markdown.Split('\n'))
        {
            var line = raw.TrimEnd('\r').TrimEnd();
            var h = Heading.Match(line);
            if (h.Success)
            {
                FlushEntry();
                // The previous entry has just been flushed; nulling version stops the final flush
                // adding a partial one. With maxEntries 12, the 13th heading ends parsing, and 0
                // returns nothing.
                if (entries.Count >= maxEntries) { version = null; break; }
                version = h.Groups[1].Value; title = h.Groups[2].Value; group = "";
                continue;
            }
            // Text before the first version heading is ignored.
            if (version == null) continue;
            if (line.StartsWith("### ")) { FlushGroup(); group = line[4..].Trim(); }
            else if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                var m = Bullet.Match(line);
                if (m.Groups[1].Success)
                    bullets.Add(new FeedBullet(m.Groups[1].Value.Trim().TrimEnd(':').Trim(), Clean(m.Groups[2].Value)));
                else bullets.Add(new FeedBullet("", Clean(line[2..])));
            }
            else if (line.Length > 0 && bullets.Count > 0 && char.IsWhiteSpace(raw[0]))
            {
                var last = bullets[^1]; bullets[^1] = last with { Body = (last.Body + " " + Clean(line)).Trim() };
            }
        }
        if (version != null) FlushEntry();
        }
        catch (System.Exception) { } // malformed markdown degrades to the (possibly empty) entries found so far
        return entries;
    }

    /// <summary>
    /// The first line becomes the title; for "v2\n- a\n\n* b" the bullets are "a" and "b", and
    /// blank lines are dropped.
    /// </summary>
    public static IReadOnlyList<FeedEntry> FromReleaseNotes(string? notes, string version)
    {
        if (string.IsNullOrWhiteSpace(notes)) return System.Array.Empty<FeedEntry>();
        var lines = notes.Replace("\r", "").Trim().Split('\n');
        var bullets = lines.Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0)
            .Select(l => new FeedBullet("", l.TrimStart('-', '*', ' '))).ToArray();
        return new[] { new FeedEntry(version, lines[0].Trim(),
            bullets.Length == 0 ? System.Array.Empty<FeedGroup>() : new[] { new FeedGroup("", bullets) }) };
    }

    /// <summary>
    /// Falls back to the bundled file when there is no game directory or its file is missing, too
    /// large or unreadable.
    /// </summary>
    public static string? ReadChangelog(string? gameDirectory, string bundledDirectory)
    {
        string? text = gameDirectory == null ? null : ReadCapped(System.IO.Path.Combine(gameDirectory, "changelog.md"), MaxFileBytes);
        text ??= ReadCapped(System.IO.Path.Combine(bundledDirectory, "changelog.md"), MaxFileBytes);
        return text;
    }

    /// <summary>
    /// The limit is compared with the file's byte length; missing files, oversized files and IO or
    /// access errors all give null.
    /// </summary>
    public static string? ReadCapped(string path, int limit)
    {
        try
        {
            if (!System.IO.File.Exists(path)) return null;
            var info = new System.IO.FileInfo(path);
            return info.Length <= limit ? System.IO.File.ReadAllText(path) : null;
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Removes bold markers and backticks so bullet text shows plain.
    /// </summary>
    private static string Clean(string s) => s.Replace("**", "").Replace("`", "").Trim();
}
