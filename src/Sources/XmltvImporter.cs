using System.Globalization;
using System.IO.Compression;
using System.Xml;
using Microsoft.Data.Sqlite;
using NorviRia.Data;
using static NorviRia.Data.SqlCalls;

namespace NorviRia.Sources;

sealed record EpgImportResult(int Channels, int Programs, int MatchedByName);

// Streams an XMLTV file (optionally gzip) through XmlReader rather than loading it whole.
// Only channels the channel list uses, and programmes inside the requested window, are
// kept; programmes past both the window and their channel's catch-up range are removed.
static partial class XmltvImporter
{
	// Removes programmes that ended before the window and before the widest catch-up
	// window, capped at $max days, of any channel on the same guide id.
	const string DeleteExpired =
		"""
		DELETE FROM programs WHERE stop < $from AND stop < $now - 86400
		  * COALESCE((SELECT MIN(MAX(ch.catchup_days), $max)
		      FROM epg_channels e JOIN channels ch ON ch.epg_key = e.epg_key
		      WHERE e.id = programs.epg_channel), 0)
		""";

	// The earliest stop kept for each guide id: the start of the window, or further back
	// where a channel on that id offers catch-up, capped at MaxCatchupDays.
	static Dictionary<string, long> CatchupWindows(SqliteConnection c, long from, long now)
	{
		// Example: a guide id whose channels offer 3 days of catch-up keeps stops back to now -
		// 259200 when that is earlier than from; any value above 14 days is cut to 1209600
		// seconds.
		var windows = new Dictionary<string, long>(StringComparer.Ordinal);
		foreach ((string key, int days) in c.Query<(string, int)>(
			"SELECT epg_key, MAX(catchup_days) FROM channels WHERE catchup_days > 0 AND epg_key IS NOT NULL AND epg_key <> '' GROUP BY epg_key",
			r => (r.GetString(0), r.GetInt32(1))))
			windows[key] = Math.Min(from, now - Math.Min(days, MaxCatchupDays) * 86400L);
		return windows;
	}

	internal const int MaxCatchupDays = 14;

	public static EpgImportResult Import(string file, Db db, long from, long to,
		int shiftMinutes, Action<string>? progress, CancellationToken ct)
	{
		// Opened here so a gzip file can be detected before the reader wraps it.
		using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
		using Stream stream = IsGzip(fs) ? new GZipStream(fs, CompressionMode.Decompress) : fs;
		var xs = new XmlReaderSettings
		{
			DtdProcessing = DtdProcessing.Ignore,
			XmlResolver = null,
			IgnoreComments = true,
			IgnoreWhitespace = true,
			IgnoreProcessingInstructions = true,
			// Real-world guides carry stray control characters, and one bad character
			// would otherwise fail the whole file a long way in.
			CheckCharacters = false,
		};
		using XmlReader reader = XmlReader.Create(stream, xs);
		using SqliteConnection c = db.Open();

		var wanted = new HashSet<string>(StringComparer.Ordinal);
		foreach (string key in c.Query<string>("SELECT DISTINCT epg_key FROM channels WHERE epg_key IS NOT NULL AND epg_key <> ''", r => r.GetString(0)))
			wanted.Add(key);

		// Preloaded so programme lookups reuse known ids instead of running the upsert.
		var epgIds = new Dictionary<string, long>(StringComparer.Ordinal);
		foreach ((string key, long id) in c.Query<(string, long)>("SELECT epg_key, id FROM epg_channels",
			r => (r.GetString(0), r.GetInt64(1))))
			epgIds[key] = id;

		var displayNames = new Dictionary<string, string>(StringComparer.Ordinal);
		long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		var catchupWindows = new Dictionary<string, long>(StringComparer.Ordinal);
		// Guide id to the start below which that id's stored rows have not yet been cleared in
		// this import.
		var cleaned = new Dictionary<long, long>();
		bool matched = false;
		int channels = 0, programs = 0, matchedByName = 0, elements = 0;

		using var tx = new SqlTx(c);
		// Indexing and de-duplicating per programme during an import costs more than doing it
		// once afterwards on a table that is already built.
		Exec(c, "DROP INDEX IF EXISTS ix_programs_title; DELETE FROM epg_titles;");

		using SqliteCommand upsertChannel = Cmd(c,
			"INSERT INTO epg_channels (epg_key, name, icon) VALUES ($k, $n, $i) " +
			"ON CONFLICT(epg_key) DO UPDATE SET name = COALESCE(excluded.name, name), icon = COALESCE(excluded.icon, icon) RETURNING id",
			("$k", ""), ("$n", null), ("$i", null));

		using SqliteCommand deleteWindow = Cmd(c,
			"DELETE FROM programs WHERE epg_channel = $c AND start < $before AND stop > $after",
			("$c", 0L), ("$before", 0L), ("$after", 0L));
		using SqliteCommand insertProgramme = Cmd(c,
			"""
			INSERT OR REPLACE INTO programs (epg_channel, start, stop, title, subtitle, descr, category, episode, icon)
			VALUES ($c, $s, $e, $t, $st, $d, $cat, $ep, $i)
			""",
			("$c", 0L), ("$s", 0L), ("$e", 0L), ("$t", ""), ("$st", null), ("$d", null),
			("$cat", null), ("$ep", null), ("$i", null));

		reader.MoveToContent();
		while (!reader.EOF)
		{
			if (reader.NodeType != XmlNodeType.Element) { Next(reader); continue; }
			// Cancellation is checked once every 1024 elements.
			if ((++elements & 1023) == 0) ct.ThrowIfCancellationRequested();

			if (reader.Name == "channel")
			{
				// Trimmed and lowercased exactly as the programme's channel attribute is, so the
				// two compare equal.
				string id = (reader.GetAttribute("id") ?? "").Trim().ToLowerInvariant();
				string? name = null, logo = null;
				using (XmlReader sub = reader.ReadSubtree())
				{
					// The first read lands on the channel element itself, the second on its first
					// child.
					sub.Read(); sub.Read();
					while (!sub.EOF)
					{
						if (sub.NodeType != XmlNodeType.Element) { Next(sub); continue; }
						// A channel may carry several names in several languages, and any of
						// them may be the one the channel list uses, so every name is kept for
						// matching while the first one is stored.
						if (sub.Name == "display-name")
						{
							string displayName = ReadText(sub);
							name ??= Json.Clean(displayName);
							// Names of a channel without an id can't be linked to anything.
							if (id.Length > 0)
							{
								string normalized = Normalize(displayName);
								if (normalized.Length > 0)
									displayNames.TryAdd(normalized, id);
							}
						}
						else
						{
							if (sub.Name == "icon" && logo == null)
								logo = Json.Clean(sub.GetAttribute("src"));
							sub.Skip();
						}
					}
				}
				// After the subtree is disposed, the reader still sits on this element's end tag,
				// or on the element itself if it was empty; this steps past it.
				reader.Read();

				// Only ids the channel list uses are stored.
				if (id.Length > 0 && wanted.Contains(id)) { EpgChannelId(id, name, logo, epgIds, upsertChannel); channels++; }
			}
			else if (reader.Name == "programme")
			{
				if (!matched)
				{
					// Every channel tag precedes the first programme in the format this is
					// defined in, so the name match sees all of its display names first.
					matchedByName += MatchByName(c, displayNames, wanted);
					// Computed after the name match so newly keyed channels count toward catch-up.
					catchupWindows = CatchupWindows(c, from, now);
					matched = true;
				}

				string cid = (reader.GetAttribute("channel") ?? "").Trim().ToLowerInvariant();
				long? start = ParseTime(reader.GetAttribute("start"), shiftMinutes);
				long? stop = ParseTime(reader.GetAttribute("stop"), shiftMinutes);
				// Kept only when the duration is positive, it ends after the channel's earliest
				// kept stop (from by default), and it starts before to.
				bool keep = wanted.Contains(cid) && start is { } a && stop is { } b
					&& b > a && b > catchupWindows.GetValueOrDefault(cid, from) && a < to;
				if (!keep) { reader.Skip(); continue; }

				string? title = null, subtitle = null, desc = null, cat = null, epNum = null, xmltvNs = null, icon = null;
				using (XmlReader sub = reader.ReadSubtree())
				{
					sub.Read(); sub.Read();
					while (!sub.EOF)
					{
						if (sub.NodeType != XmlNodeType.Element) { Next(sub); continue; }
						// `title` and friends may repeat, once per `lang`; the first one is kept.
						switch (sub.Name)
						{
							case "title":
								if (title == null) title = Json.Clean(ReadText(sub));
								else sub.Skip();
								break;
							case "sub-title":
								if (subtitle == null) subtitle = Json.Clean(ReadText(sub));
								else sub.Skip();
								break;
							case "desc":
								if (desc == null) desc = Json.Clean(ReadText(sub));
								else sub.Skip();
								break;
							case "category":
								if (cat == null) cat = Json.Clean(ReadText(sub));
								else sub.Skip();
								break;
							case "episode-num":
							{
								// An episode-num without a system matches neither branch and is
								// dropped.
								string sys = sub.GetAttribute("system")!;
								string val = ReadText(sub);
								if (sys == "onscreen") { if (epNum == null) epNum = Json.Clean(val); }
								else if (sys == "xmltv_ns") { if (xmltvNs == null) xmltvNs = Json.Clean(val); }
								break;
							}
							case "icon":
								// The attribute is read before the skip, which moves off the
								// element.
								if (icon == null) icon = Json.Clean(sub.GetAttribute("src"));
								sub.Skip();
								break;
							default: sub.Skip(); break;
						}
					}
				}
				reader.Read();

				// Programmes arrive in no particular order, so a channel's stored guide is
				// cleared once from its earliest programme seen so far onward, not once per
				// programme; a channel with catch-up keeps what ended before that.
				long epgId = EpgChannelId(cid, null, null, epgIds, upsertChannel);
				// Without catch-up, the first programme clears the channel's whole stored guide
				// and records long.MinValue, so no later start is lower and it is never cleared
				// again. With catch-up, each earlier start widens the cleared band downward while
				// rows at or after the previous bound, written by this import, stay.
				bool seen = cleaned.TryGetValue(epgId, out long cleanedBefore);
				if (!seen || start < cleanedBefore)
				{
					deleteWindow.Parameters["$c"].Value = epgId;
					deleteWindow.Parameters["$before"].Value = seen ? cleanedBefore : long.MaxValue;
					deleteWindow.Parameters["$after"].Value = catchupWindows.ContainsKey(cid) ? start!.Value : long.MinValue;
					deleteWindow.ExecuteNonQuery();
					cleaned[epgId] = catchupWindows.ContainsKey(cid) ? start!.Value : long.MinValue;
				}

				insertProgramme.Parameters["$c"].Value = epgId;
				insertProgramme.Parameters["$s"].Value = start!.Value;
				insertProgramme.Parameters["$e"].Value = stop!.Value;
				// `title` is NOT NULL; a programme without one still gets a row.
				insertProgramme.Parameters["$t"].Value = title ?? "(untitled)";
				insertProgramme.Parameters["$st"].Value = (object?)subtitle ?? DBNull.Value;
				insertProgramme.Parameters["$d"].Value = (object?)desc ?? DBNull.Value;
				insertProgramme.Parameters["$cat"].Value = (object?)cat ?? DBNull.Value;
				insertProgramme.Parameters["$ep"].Value = (object?)(epNum ?? EpisodeFromXmltvNs(xmltvNs)) ?? DBNull.Value;
				insertProgramme.Parameters["$i"].Value = (object?)icon ?? DBNull.Value;
				insertProgramme.ExecuteNonQuery();
				// Progress is reported once every 20000 programmes.
				if (++programs % 20000 == 0)
				{
					tx.Checkpoint();
					progress?.Invoke($"{programs:N0} programmes");
				}
			}
			// Any other element, such as the root `tv`, is stepped into.
			else Next(reader);
		}

		// A file with channels but no programmes still gets its name match.
		if (!matched) matchedByName = MatchByName(c, displayNames, wanted);

		Exec(c, DeleteExpired, ("$from", from), ("$now", now), ("$max", MaxCatchupDays));
		// Rebuilt inside the same transaction that dropped them, so a cancelled import rolls both
		// back.
		Exec(c, "CREATE INDEX IF NOT EXISTS ix_programs_title ON programs (title); INSERT OR IGNORE INTO epg_titles SELECT DISTINCT title FROM programs;");
		tx.Commit();
		return new EpgImportResult(channels, programs, matchedByName);
	}

	static int MatchByName(SqliteConnection c, Dictionary<string, string> displayNames, HashSet<string> wanted)
	{
		if (displayNames.Count == 0) return 0;
		// Only channels without a guide key are matched, so an existing key is never overwritten.
		var missing = c.Query<(long, string)>(
			"SELECT id, name FROM channels WHERE epg_key IS NULL OR epg_key = ''",
			r => (r.GetInt64(0), r.GetString(1)));
		int matched = 0;
		using SqliteCommand setKey = Cmd(c, "UPDATE channels SET epg_key = $k WHERE id = $id", ("$k", ""), ("$id", 0L));
		foreach ((long id, string name) in missing)
		{
			if (!displayNames.TryGetValue(Normalize(name), out string? epgKey)) continue;
			setKey.Parameters["$k"].Value = epgKey;
			setKey.Parameters["$id"].Value = id;
			setKey.ExecuteNonQuery();
			// Added so programmes for the newly matched channel are kept from here on.
			wanted.Add(epgKey);
			matched++;
		}
		return matched;
	}

	// An element that can't be read as plain text is skipped and reads as empty, unless
	// the reader itself has failed.
	static string ReadText(XmlReader r)
	{
		// A failed reader is rethrown, since skipping past it can't recover the file.
		try { return r.ReadElementContentAsString(); }
		catch (XmlException) when (r.ReadState == ReadState.Error) { throw; }
		catch (XmlException) { r.Skip(); return ""; }
	}

	// Advances the reader; stopping short of the end means the file is broken.
	static void Next(XmlReader r)
	{
		// Read returning false before EOF means the reader stopped on an error.
		if (!r.Read() && !r.EOF)
			throw new XmlException("The file is not well-formed XML.");
	}

	static bool IsGzip(FileStream fs)
	{
		Span<byte> magic = stackalloc byte[2];
		int read = fs.Read(magic);
		// Rewound so the reader, or the gzip stream, starts at byte 0; a file under 2 bytes reads
		// as plain XML.
		fs.Position = 0;
		return read == 2 && magic[0] == 0x1F && magic[1] == 0x8B;
	}

	internal static long? ParseTime(string? s, int shiftMinutes)
	{
		if (s == null) return null;
		s = s.Trim();
		if (s.Length < 12) return null; // YYYYMMDDHHMM is the minimum
		if (!Int(s, 0, 4, out int y) || !Int(s, 4, 2, out int mo) || !Int(s, 6, 2, out int d)
			|| !Int(s, 8, 2, out int h) || !Int(s, 10, 2, out int mi)) return null;
		int sec = s.Length >= 14 && Int(s, 12, 2, out int ss) ? ss : 0;

		int offMin = 0;
		// Only a sign after the 12 date-time digits is an offset; colons are dropped, so "-05:30"
		// and "-0530" both give -330 minutes.
		int sign = s.LastIndexOfAny(['+', '-']);
		if (sign >= 12)
		{
			string tz = s[(sign + 1)..].Replace(":", "");
			if (tz.Length >= 4 && Int(tz, 0, 2, out int th) && Int(tz, 2, 2, out int tm))
				offMin = (th * 60 + tm) * (s[sign] == '-' ? -1 : 1);
		}
		try
		{
			// A leap second of 60 is clamped to 59; an impossible date such as month 13 returns
			// null below.
			var instant = new DateTimeOffset(y, mo, d, h, mi, Math.Min(sec, 59), TimeSpan.FromMinutes(offMin));
			// The shift is applied after conversion to UTC.
			return instant.ToUnixTimeSeconds() + shiftMinutes * 60L;
		}
		catch (ArgumentOutOfRangeException) { return null; }
	}

	static string? EpisodeFromXmltvNs(string? ns)
	{
		// `season.episode.part`, each zero-based and possibly of the form `m/n`.
		if (ns == null) return null;
		// Example: "2.4/10." gives "S3 E5", and ".3." gives "E4", since an empty part fails to
		// parse.
		string[] p = ns.Split('.');
		// Season and episode, either of which a guide may omit, are shown 1-based.
		int? First(string s) => int.TryParse(s.Split('/')[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
			? v + 1 : null;
		int? season = p.Length > 0 ? First(p[0]) : null;
		int? episode = p.Length > 1 ? First(p[1]) : null;
		if (season == null && episode == null) return null;
		return season != null ? episode != null ? $"S{season} E{episode}" : $"S{season}" : $"E{episode}";
	}

	[System.Text.RegularExpressions.GeneratedRegex(
		@"^\s*(\[[^\]]*\]|\([^)]*\)|[a-z]{2,3}\s*[:|]+)\s*",
		System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
	private static partial System.Text.RegularExpressions.Regex PrefixRegex();

	[System.Text.RegularExpressions.GeneratedRegex(
		@"\b(hd|fhd|uhd|sd|4k|8k|hevc|h265|h\.265|1080p|720p|50fps|60fps|backup|raw)\b",
		System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
	private static partial System.Text.RegularExpressions.Regex QualityRegex();

	internal static string Normalize(string name)
	{
		// Channel names are written like "UK: BBC One HD" while the guide calls the same
		// broadcaster "BBC One" — compare on what's left once that prefixing and the quality
		// suffix are gone.
		string s = PrefixRegex().Replace(name, "");
		// Example: "UK: BBC One HD" loses "UK:" and "HD", then keeps only lowercase letters and
		// digits, giving "bbcone"; only one leading prefix is removed.
		s = QualityRegex().Replace(s, "");
		var b = new System.Text.StringBuilder(s.Length);
		foreach (char ch in s.ToLowerInvariant())
			if (char.IsLetterOrDigit(ch)) b.Append(ch);
		return b.ToString();
	}

	static long EpgChannelId(string key, string? name, string? icon, Dictionary<string, long> epgIds, SqliteCommand upsertChannel)
	{
		// A cached id is returned without a query only when there is nothing to update; the
		// upsert's COALESCE keeps a stored name or icon when the new one is null.
		if (epgIds.TryGetValue(key, out long id) && name == null && icon == null) return id;
		upsertChannel.Parameters["$k"].Value = key;
		upsertChannel.Parameters["$n"].Value = (object?)name ?? DBNull.Value;
		upsertChannel.Parameters["$i"].Value = (object?)icon ?? DBNull.Value;
		id = (long)upsertChannel.ExecuteScalar()!;
		epgIds[key] = id;
		return id;
	}

	/// <summary>
	/// NumberStyles.None rejects signs and whitespace, so "+1" or " 1" fails.
	/// </summary>
	internal static bool Int(string s, int at, int len, out int v) =>
		int.TryParse(s.AsSpan(at, len), NumberStyles.None, CultureInfo.InvariantCulture, out v);
}

sealed class SourceException(string message) : Exception(message);
