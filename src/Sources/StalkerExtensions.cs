/*
 * Adds a check that a command string resolves to a non-placeholder stream URL.
 */
namespace NorviRia.Sources;

static class StalkerExtensions
{
	public static bool IsPlayable(this string cmd)
	{
		string? url = StalkerClient.StreamUrl(cmd);
		return url != null && !StalkerClient.IsPlaceholder(url);
	}
}
