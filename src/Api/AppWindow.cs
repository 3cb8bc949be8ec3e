#if WINDOWS
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace NorviRia.Api;

/// <summary>The app window: the UI in WebView2 over the main player's panel, with the multiview panels placed over the UI.</summary>
internal static class AppWindow
{
    /// <summary>Shows the window on its own UI thread and returns when it is closed.</summary>
    public static void Run(Program.Started started, string ui)
    {
        var thread = new Thread(() =>
        {
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            using var window = new Window(started, ui);
            Application.Run(window);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
    }

    private sealed class Window : Form, IWindowHost
    {
        private static readonly System.Drawing.Color Background = System.Drawing.Color.FromArgb(0x0B, 0x0D, 0x12);
        private readonly Program.Started _started;
        private readonly string _url;
        private readonly WebView2 _web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = System.Drawing.Color.Transparent };
        private readonly Panel _video = new() { Dock = DockStyle.Fill, BackColor = Background };
        private readonly Dictionary<IntPtr, Panel> _panels = [];

        public Window(Program.Started started, string ui)
        {
            _started = started;
            // A dev URL gets the same query (token, video) as the embedded UI.
            _url = started.Options.DevUrl is { } dev ? dev + ui[started.Url.Length..] : ui;
            Text = "TvPal";
            BackColor = Background;
            ClientSize = new System.Drawing.Size(1280, 760);
            Controls.Add(_web);
            Controls.Add(_video); // behind the UI, which leaves the picture's place transparent
        }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Program.AttachPlayer(_started.Player, _started.Settings, _video.Handle, headless: false);
            _started.UseWindow(this);
            _started.Recorder.PickFolder = () => Invoke(() =>
            {
                using var dialog = new FolderBrowserDialog();
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
            });

            string data = _started.Options.DataDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorviRia");
            await _web.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "WebView2")));
            // Off, this also takes Inspect out of the context menu and F12 away.
            _web.CoreWebView2.Settings.AreDevToolsEnabled = _started.Options.DevTools;
            _web.CoreWebView2.Navigate(_url);
        }

        public IntPtr AddVideoPanel() => Invoke(() =>
        {
            var panel = new Panel { Visible = false, BackColor = Background };
            Controls.Add(panel);
            panel.BringToFront();
            _panels[panel.Handle] = panel;
            return panel.Handle;
        });

        public void RemoveVideoPanel(IntPtr panel) => Invoke(() =>
        {
            if (_panels.Remove(panel, out var p)) p.Dispose();
        });

        public void PlaceVideoPanel(IntPtr panel, double x, double y, double w, double h, double vw, double vh) => Invoke(() =>
        {
            if (!_panels.TryGetValue(panel, out var p)) return;
            var size = ClientSize;
            p.SetBounds((int)(x / vw * size.Width), (int)(y / vh * size.Height), (int)(w / vw * size.Width), (int)(h / vh * size.Height));
            p.Visible = w > 0 && h > 0;
        });
    }
}
#endif
