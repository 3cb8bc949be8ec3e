/*
 * Reads an M3U playlist line by line and yields one channel entry for each URL line, built from
 * the directives seen since the previous URL line. The #EXTINF, #EXTGRP and #EXTVLCOPT lines set
 * pending per-entry state, which the next URL line uses and then clears. Attributes on the #EXTM3U
 * line are written into the caller's M3uHeader and serve as fallbacks for the catch-up values. All
 * attribute text goes through one regex into a case-insensitive dictionary, and a separate helper
 * splits episode titles into show, season and episode.
 */
using System.Runtime.CompilerServices;
using NorviRia.Player;
using System.Text.RegularExpressions;

namespace NorviRia.Sources;
/// <summary>One channel from an M3U playlist.</summary>
internal sealed class M3uEntry
{
    public required string Name { get; init; }
    public required string Url { get; init; }
    public string? TvgId { get; init; }
    public string? TvgName { get; init; }
    public string? Logo { get; init; }
    public string? Group { get; init; }
    public int? ChannelNumber { get; init; }
    public string? Catchup { get; init; }
    public int CatchupDays { get; init; }
    public string? CatchupSource { get; init; }
    public string? UserAgent { get; init; }
    public string? Referrer { get; init; }
}

/// <summary>The <c>#EXTM3U</c> header line of a playlist.</summary>
internal sealed class M3uHeader
{
    public List<string> EpgUrls { get; } = new();
    public string? Catchup { get; set; }
    public int CatchupDays { get; set; }
    public string? CatchupSource { get; set; }
}

internal static partial class M3uParser
{
    /// <summary>
    /// Group 1 is the key. The value is double-quoted (group 2), single-quoted (group 3) or bare
    /// (group 4), and a bare value stops at whitespace, a comma or a quote.
    /// </summary>
    [GeneratedRegex("([A-Za-z0-9_\\-]+)\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s,\"']+))")]
    private static partial Regex AttrRegex();

    /// <summary>
    /// Streams entries from a playlist reader. Throws <see cref="SourceException"/> when the text is
    /// not an M3U document at all - callers should treat that as "try another format".
    /// </summary>
    public static async IAsyncEnumerable<M3uEntry> ParseAsync(TextReader reader, M3uHeader header,
                                                              [EnumeratorCancellation] CancellationToken ct)
    {
        var sawHeader = false;
        Dictionary<string, string>? attrs = null;
        string? titleAfterComma = null;
        string? group = null;
        string? userAgent = null;
        string? referrer = null;
        var lineNo = 0;

        while (await reader.ReadLineAsync(ct) is { } line)
        {
            var text = line.Trim();
            if (text.Length == 0) continue;
            // Only non-blank lines are counted, so leading blank lines do not hide the first real
            // line from the not-an-M3U check.
            lineNo++;

            if (text.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
            {
                sawHeader = true;
                // Skips the 7 characters of "#EXTM3U".
                var headerAttrs = ParseAttributes(text.AsSpan(7));
                // Each of the three keys is read, and each value may be a comma list, so
                // url-tvg="a,b" x-tvg-url="b" adds [a, b]. Duplicates are skipped, including
                // across repeated header lines.
                foreach (var key in new[] { "url-tvg", "x-tvg-url", "tvg-url" })
                    if (headerAttrs.TryGetValue(key, out var epg))
                        foreach (var url in epg.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                            if (!header.EpgUrls.Contains(url)) header.EpgUrls.Add(url);
                // Header values are replaced only when the attribute is present. A missing or
                // non-numeric catchup-days keeps the earlier value.
                header.Catchup = headerAttrs.GetValueOrDefault("catchup") ?? header.Catchup;
                if (int.TryParse(headerAttrs.GetValueOrDefault("catchup-days"), out var days)) header.CatchupDays = days;
                header.CatchupSource = headerAttrs.GetValueOrDefault("catchup-source") ?? header.CatchupSource;
                continue;
            }

            if (text.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                (attrs, titleAfterComma) = ParseExtInf(text);
                continue;
            }
            if (text.StartsWith("#EXTGRP:", StringComparison.OrdinalIgnoreCase))
            {
                // 8 is the length of "#EXTGRP:".
                group = text[8..].Trim();
                continue;
            }
            if (text.StartsWith("#EXTVLCOPT:", StringComparison.OrdinalIgnoreCase))
            {
                // 11 is the length of "#EXTVLCOPT:", and 16 and 14 are the lengths of the two
                // option prefixes. Any other option is ignored.
                var opt = text[11..].Trim();
                if (opt.StartsWith("http-user-agent=", StringComparison.OrdinalIgnoreCase))
                    userAgent = opt[16..].Trim();
                else if (opt.StartsWith("http-referrer=", StringComparison.OrdinalIgnoreCase))
                    referrer = opt[14..].Trim();
                continue;
            }
            // Comments and unknown directives are skipped, and the pending entry state is kept.
            if (text[0] == '#') continue;

            // A URL line.
            if (!sawHeader && lineNo == 1 && !text.Contains("://", StringComparison.Ordinal))
                throw new SourceException("This is not an M3U playlist.");

            // A URL line with no preceding #EXTINF still gets an empty dictionary, so the lookups
            // below return null.
            attrs ??= new Dictionary<string, string>();
            // The name is the text after the comma, then tvg-name, then the URL itself. The next
            // candidate is used whenever Json.Clean yields null.
            var name = Json.Clean(titleAfterComma) ?? Json.Clean(attrs.GetValueOrDefault("tvg-name")) ?? text;
            // tvg-chno wins over channel-number and is parsed invariantly. A non-numeric value
            // gives null.
            var number = int.TryParse(attrs.GetValueOrDefault("tvg-chno") ?? attrs.GetValueOrDefault("channel-number"),
                                      System.Globalization.NumberStyles.Integer,
                                      System.Globalization.CultureInfo.InvariantCulture, out var chno) ? chno : (int?)null;
            // Only the first present key among catchup-days, timeshift and tvg-rec is parsed. If
            // catchup-days="x", then timeshift is never tried and shift becomes 0.
            var shift = int.TryParse(attrs.GetValueOrDefault("catchup-days") ?? attrs.GetValueOrDefault("timeshift")
                                     ?? attrs.GetValueOrDefault("tvg-rec"), out var n) ? n : 0;

            // Header fallbacks apply unevenly. With a header of catchup="default" catchup-days=7,
            // an entry with tvg-rec="3" gets Catchup "default" and 3 days. An entry with
            // catchup="shift" and no day count gets 7 days. Values from #EXTVLCOPT take priority
            // over the attributes.
            yield return new M3uEntry
            {
                Name = name,
                Url = text,
                TvgId = Json.Clean(attrs.GetValueOrDefault("tvg-id")),
                TvgName = Json.Clean(attrs.GetValueOrDefault("tvg-name")),
                Logo = Json.Clean(attrs.GetValueOrDefault("tvg-logo")) ?? Json.Clean(attrs.GetValueOrDefault("logo")),
                Group = Json.Clean(group) ?? Json.Clean(attrs.GetValueOrDefault("group-title")),
                ChannelNumber = number,
                Catchup = Json.Clean(attrs.GetValueOrDefault("catchup")) ?? (shift > 0 ? header.Catchup : null),
                CatchupDays = shift > 0 ? shift : (attrs.ContainsKey("catchup") ? header.CatchupDays : 0),
                CatchupSource = Json.Clean(attrs.GetValueOrDefault("catchup-source")) ?? header.CatchupSource,
                UserAgent = userAgent ?? Json.Clean(attrs.GetValueOrDefault("user-agent"))
                                      ?? Json.Clean(attrs.GetValueOrDefault("http-user-agent")),
                Referrer = referrer ?? Json.Clean(attrs.GetValueOrDefault("http-referrer")),
            };

            // Clears the pending state so that a group or user agent does not carry over to the
            // next channel. The header fallbacks persist.
            attrs = null;
            titleAfterComma = group = userAgent = referrer = null;
        }
    }

    /// <summary>
    /// <c>#EXTINF:-1 tvg-id="x" tvg-logo="y",Display name</c>. Attributes may contain a comma
    /// inside quotes, so the display name is whatever follows the first comma that is not inside one.
    /// </summary>
    private static (Dictionary<string, string> Attrs, string? Title) ParseExtInf(string line)
    {
        // Skips the 8 characters of "#EXTINF:".
        ReadOnlySpan<char> s = line.AsSpan(8);
        var quoted = false;
        var split = -1;
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // Only double quotes toggle the quoted state, so a comma inside a single-quoted value
            // still ends the attributes.
            if (c == '"') { quoted = !quoted; continue; }
            if (c == ',' && !quoted) { split = i; break; }
        }
        var attrText = split >= 0 ? s[..split] : s;
        // With no unquoted comma the title is null, and the entry name then falls back to tvg-name
        // or the URL.
        var title = split >= 0 ? s[(split + 1)..].ToString().Trim() : null;
        return (ParseAttributes(attrText), title);
    }

    private static Dictionary<string, string> ParseAttributes(ReadOnlySpan<char> text)
    {
        // Keys compare case-insensitively, and TryAdd keeps the first occurrence of a repeated
        // key.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        //   key="value"   key='value'   key=value
        foreach (Match m in AttrRegex().Matches(text.ToString()))
        {
            // Exactly one of the value groups matches. An empty quoted value "" gives an empty
            // string from group 2.
            var value = m.Groups[2].Success ? m.Groups[2].Value
                      : m.Groups[3].Success ? m.Groups[3].Value
                      : m.Groups[4].Value;
            result.TryAdd(m.Groups[1].Value, value);
        }
        return result;
    }

    // ---------------------------------------------------------------- episode naming

    [GeneratedRegex(@"^(?<name>.*?)[\s._\-]*[Ss](?<s>\d{1,3})[\s._\-]*[Ee](?<e>\d{1,4})\b")]
    private static partial Regex EpisodeRegex();

    /// <summary>
    /// Splits "Show Name S01E14 Episode title" into (show, season, episode) so detail pages can
    /// build a real series page instead of listing thirty separate films.
    /// </summary>
    public static (string Show, int Season, int Episode)? ParseEpisode(string name)
    {
        // The name is matched lazily, so it stops at the first S/E pair after optional separators.
        // "Show Name S01E14 Episode title" gives ("Show Name", 1, 14).
        var m = EpisodeRegex().Match(name);
        if (!m.Success) return null;
        var show = m.Groups["name"].Value.Trim(' ', '-', '.', '_', '|');
        // A title that starts with the marker, such as "S01E02 Pilot", has no show name and
        // returns null.
        if (show.Length == 0) return null;
        return (show,
                int.Parse(m.Groups["s"].Value, System.Globalization.CultureInfo.InvariantCulture),
                int.Parse(m.Groups["e"].Value, System.Globalization.CultureInfo.InvariantCulture));
    }
}
