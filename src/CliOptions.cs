namespace NorviRia;

/// <summary>
/// Parses the command-line flags we care about. Kept dependency-free (no CommandLine
/// package) — the surface is small and this is more comfortable on a minimal PC.
///
///   --server        Run the local web server and open the app UI in the system browser.
///   --video         Start straight on the local video-server screen (movies + TV tabs).
///   --port &lt;n&gt;      Web-server port (0 / omitted = pick a free one).
///   --token &lt;t&gt;     Web-server API token (omitted = generate one and print it).
///   --data &lt;dir&gt;    Override the data folder.
///   --devtools      Enable the WebView2 developer tools (right-click → Inspect, and
///                   "Open devtools" in the top bar).
///   --dev-url &lt;u&gt;   Load this URL in the app window instead of the embedded UI —
///                   point it at http://127.0.0.1:5173 (Vite) for hot reload.
/// </summary>
internal sealed class CliOptions
{
    public bool Server { get; private set; }

    public bool Video { get; private set; }

    public int? Port { get; private set; }

    public string? Token { get; private set; }

    public string? DataDir { get; private set; }

    public bool DevTools { get; private set; }

    public string? DevUrl { get; private set; }

    public static CliOptions Parse(string[] args)
    {
        var o = new CliOptions();
        for (var i = 0; i < args.Length; i++)
        {
            string? Next() => i + 1 < args.Length ? args[++i] : null;
            switch (args[i])
            {
                case "--server":
                    o.Server = true;
                    break;
                case "--video":
                    o.Video = true;
                    break;
                case "--port":
                    o.Port = int.TryParse(Next(), out var p) ? p : null;
                    break;
                case "--token":
                    o.Token = Next();
                    break;
                case "--data":
                    o.DataDir = Next();
                    break;
                case "--devtools":
                    o.DevTools = true;
                    break;
                case "--dev-url":
                    o.DevUrl = Next()?.TrimEnd('/');
                    o.DevTools = true; // always on alongside a dev URL
                    break;
            }
        }

        return o;
    }
}
