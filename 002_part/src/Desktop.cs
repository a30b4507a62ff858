/*
 * Hosts a web-based business panel in a WinForms window using an embedded WebView2 browser,
 * limited to one instance per Windows user. Main parses an optional wait-for-process argument,
 * takes a per-user mutex, and runs the Desktop form. The form builds a toolbar and page area, then
 * on Shown starts WebView2 and confines navigation to Release's origin. The view stays hidden
 * behind a status label until each navigation completes and FitPage has chosen a zoom for the
 * window size. OpenUpdates hands over to a newly installed executable and closes, so that the new
 * process's wait ends.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class Desktop : Form {
    /// <summary>
    /// Stays hidden until FitPage has applied a zoom, so a page is never shown at a stale zoom
    /// level.
    /// </summary>
    private readonly WebView2 view = new WebView2 { Dock = DockStyle.Fill, Visible = false };
    private readonly Label status = new Label {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        Text = "Beauty OS hazırlanıyor…",
        ForeColor = Color.White,
        BackColor = Brand.Ink,
        Font = new Font("Segoe UI", 17)
    };
    private readonly ToolStripButton update = new ToolStripButton("Güncellemeler");
    private readonly ToolStripButton maintenance = new ToolStripButton("Bakım");
    private readonly ToolStripButton fullscreen = new ToolStripButton("Tam ekran");
    /// <summary>
    /// The name of the folder the program runs from serves as the version string, shown in the
    /// toolbar and compared against the update manifest.
    /// </summary>
    private readonly string version = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Name;
    private bool isFullscreen;
    /// <summary>
    /// Saved by ToggleFullscreen on entering fullscreen and used to restore the window on leaving
    /// it.
    /// </summary>
    private FormWindowState restoreState;
    private Rectangle restoreBounds;
    /// <summary>
    /// Debounces resizes: each QueueFit restarts this timer, so FitPage runs only once resizing has
    /// paused for 180 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer fitTimer = new System.Windows.Forms.Timer { Interval = 180 };
    /// <summary>
    /// fitting blocks re-entry into FitPage, navigationPending is true between NavigationStarting
    /// and NavigationCompleted, and pageReady holds only after a successful completion.
    /// </summary>
    private bool fitting, navigationPending, pageReady;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr handle);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr handle, int command);

    [STAThread]
    private static void Main(string[] args) {
        // With "--wait <pid>", the new process waits up to 30 s for the given process to exit and
        // gives up if it doesn't. Any other non-empty argument list exits at once.
        if (args.Length == 2 && args[0] == "--wait") {
            int process;
            if (!int.TryParse(args[1], out process)) return;
            try {
                if (!Process.GetProcessById(process).WaitForExit(30000)) return;
            } catch (ArgumentException) { }
        } else if (args.Length != 0) return;
        // The mutex name includes the user name in the Local namespace, so each user session gets
        // its own single instance.
        using (var single = new Mutex(false, "Local\\MellaFen.BeautyOS." + Environment.UserName)) {
            bool open;
            // WaitOne(0) does not block. An abandoned mutex still counts as acquired, so a crashed
            // earlier instance does not lock the user out.
            try { open = single.WaitOne(0); }
            catch (AbandonedMutexException) { open = true; }
            if (!open) {
                // Another instance holds the mutex: the first matching process with a main window
                // is restored and brought to the front, then this one exits.
                foreach (Process p in Process.GetProcessesByName("BeautyOS"))
                    try {
                        if (p.MainWindowHandle != IntPtr.Zero) {
                            ShowWindow(p.MainWindowHandle, 9);
                            SetForegroundWindow(p.MainWindowHandle);
                            break;
                        }
                    } catch { }
                return;
            }
            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Brand.SetWindowsIdentity("Desktop");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Desktop());
            } finally { single.ReleaseMutex(); }
        }
    }

    private Desktop() {
        Text = "MellaFen Beauty OS";
        Icon = Brand.WindowIcon;
        ShowInTaskbar = true;
        MinimumSize = new Size(640, 480);
        Size = new Size(1280, 860);
        StartPosition = FormStartPosition.CenterScreen;

        var tools = new ToolStrip {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            Padding = new Padding(14, 12, 12, 12),
            BackColor = Brand.Plum,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10),
            RenderMode = ToolStripRenderMode.System
        };
        tools.Items.Add(new ToolStripLabel("MELLAFEN  /  BEAUTY OS") {
            ForeColor = Brand.Rose,
            Margin = new Padding(0, 2, 24, 2)
        });
        // The empty path navigates to the origin root. Navigate does nothing until CoreWebView2
        // exists, so early clicks are ignored.
        tools.Items.Add("İşletme paneli", null, (s, e) => Navigate(string.Empty));
        tools.Items.Add("Yenile", null, (s, e) => { if (view.CoreWebView2 != null) view.Reload(); });
        tools.Items.Add(update);
        tools.Items.Add("Lisans", null, (s, e) => Navigate("beauty-license.php"));
        tools.Items.Add(maintenance);
        tools.Items.Add(fullscreen);
        tools.Items.Add(new ToolStripLabel(version) { Alignment = ToolStripItemAlignment.Right });
        foreach (ToolStripItem item in tools.Items)
            if (item is ToolStripButton) item.ForeColor = Color.White;

        update.Click += (s, e) => OpenUpdates();
        maintenance.Click += (s, e) => Navigate("desktop-maintenance.php");
        fullscreen.Click += (s, e) => ToggleFullscreen();
        // Enabled only at the end of StartWeb, once the browser is ready.
        maintenance.Enabled = false;

        var page = new Panel { Dock = DockStyle.Fill, BackColor = Brand.Ink };
        page.Controls.Add(status);
        page.Controls.Add(view);
        // Two rows: a fixed 54-pixel toolbar row, and the page area taking the remaining height.
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tools.Dock = DockStyle.Fill;
        tools.Margin = Padding.Empty;
        page.Margin = Padding.Empty;
        shell.Controls.Add(tools, 0, 0);
        shell.Controls.Add(page, 0, 1);
        Controls.Add(shell);
        // Load runs before Shown, so the window goes fullscreen from its Normal bounds before
        // WebView2 starts.
        Shown += async (s, e) => await StartWeb();
        Load += (s, e) => ToggleFullscreen();
        fitTimer.Tick += async (s, e) => { fitTimer.Stop(); await FitPage(); };
        view.SizeChanged += (s, e) => QueueFit();
        FormClosed += (s, e) => fitTimer.Dispose();
    }

    private void Navigate(string path) {
        // Relative paths resolve against Release.Origin, so every navigation from the toolbar
        // stays on that origin.
        if (view.CoreWebView2 != null) view.CoreWebView2.Navigate(new Uri(Release.Origin, path).AbsoluteUri);
    }

    private void QueueFit() {
        if (view.CoreWebView2 != null) {
            fitTimer.Stop();
            fitTimer.Start();
        }
    }

    private async Task FitPage() {
        // Skipped while a fit is already running, while a navigation is in flight, before a page
        // has loaded successfully, or after disposal.
        if (fitting || navigationPending || !pageReady || view.CoreWebView2 == null || IsDisposed) return;
        fitting = true;
        try {
            string json = await view.CoreWebView2.ExecuteScriptAsync("JSON.stringify({w:innerWidth,h:innerHeight})");
            // ExecuteScriptAsync returns its result JSON-encoded, and JSON.stringify already
            // returns a string, so the first pass unwraps the string literal and the second parses
            // the object.
            string contents = new JavaScriptSerializer().Deserialize<string>(json);
            var size = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,double>>(contents);
            // innerWidth and innerHeight are in CSS pixels, which shrink as zoom grows.
            // Multiplying by the zoom factor recovers the view's unzoomed size.
            double width = size["w"] * view.ZoomFactor, height = size["h"] * view.ZoomFactor;
            // For example, a 1000x700 view at zoom 1 gives min(1000/1160 = 0.862, 700/740 = 0.946)
            // = 0.862, kept within 0.8 to 1. Views narrower than 700 always use zoom 1.
            double target = width >= 700 ? Math.Max(.8, Math.Min(1, Math.Min(width / 1160, height / 740))) : 1;
            // Changes below 0.015 are skipped, which avoids small zoom adjustments, each of which
            // resizes the page again.
            if (Math.Abs(view.ZoomFactor - target) > .015) view.ZoomFactor = target;
            view.Visible = true;
            status.Visible = false;
        } catch { if (!navigationPending) view.Visible = true; } finally { fitting = false; }
    }

    private async Task CheckInBackground() {
        try {
            // The download and verification run off the UI thread. Any failure is swallowed, so an
            // update check never disturbs the open panel.
            var manifest = await Task.Run(() => Release.Verify(
                Release.Download("windows-updates/pilot/latest.json", 8192),
                Release.Download("windows-updates/pilot/latest.sig", 384)));
            // The button changes only for a strictly newer version. The form may have closed while
            // the check was running.
            if (!IsDisposed && Release.ParseVersion(manifest.version) > Release.ParseVersion(version)) {
                update.Text = "Yeni sürüm: " + manifest.version;
                update.ToolTipText = "İmzalı güncelleme hazır. İşleminiz bitince yükleyebilirsiniz.";
            }
        } catch { }
    }

    protected override bool ProcessCmdKey(ref Message message, Keys keys) {
        if (keys == Keys.F11) {
            ToggleFullscreen();
            return true;
        }
        // Escape is consumed only in fullscreen and otherwise passes on to the page.
        if (keys == Keys.Escape && isFullscreen) {
            ToggleFullscreen();
            return true;
        }
        if (keys == (Keys.Control | Keys.Shift | Keys.F12)) {
            Navigate("desktop-maintenance.php");
            return true;
        }
        return base.ProcessCmdKey(ref message, keys);
    }

    private void ToggleFullscreen() {
        if (!isFullscreen) {
            Screen screen = Screen.FromControl(this);
            restoreState = WindowState;
            // When maximized or minimized, Bounds is not the normal size, so RestoreBounds is
            // saved instead.
            restoreBounds = restoreState == FormWindowState.Normal ? Bounds : RestoreBounds;
            // Set to Normal before removing the border, so the screen bounds assigned next take
            // effect rather than a maximized layout.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = screen.Bounds;
        } else {
            // The border goes back first, then the size, then the saved window state, so a window
            // that was maximized is maximized again.
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = restoreBounds;
            WindowState = restoreState;
        }
        isFullscreen = !isFullscreen;
        fullscreen.Text = isFullscreen ? "Pencereye dön" : "Tam ekran";
    }

    private async Task StartWeb() {
        try {
            Release.CheckPath(Release.Profile);
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Release.Profile);
            await view.EnsureCoreWebView2Async(environment);
            var core = view.CoreWebView2;
            // The device cookie is added before the first navigation, so the first request to
            // Release.Host already carries it. It is HTTPS-only, hidden from page scripts and sent
            // only on same-site requests.
            CoreWebView2Cookie device = core.CookieManager.CreateCookie(
                "ksbeauty_windows_device", DeviceIdentity.Load(),
                Release.Host, "/");
            device.IsSecure = true;
            device.IsHttpOnly = true;
            device.SameSite = CoreWebView2CookieSameSiteKind.Strict;
            core.CookieManager.AddOrUpdateCookie(device);
            core.Settings.AreDevToolsEnabled = false;
            // The shipped desktop UI is self-contained and does not need page-to-host messaging.
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsZoomControlEnabled = false;
            core.NavigationStarting += (s, e) => {
                Uri destination;
                // Navigation is cancelled unless the target is an absolute URI that
                // Release.SameOrigin accepts.
                e.Cancel = !Uri.TryCreate(e.Uri, UriKind.Absolute, out destination) || !Release.SameOrigin(destination);
                if (!e.Cancel) {
                    navigationPending = true;
                    pageReady = false;
                    status.Text = "Beauty OS yükleniyor…";
                    status.Visible = true;
                    view.Visible = false;
                }
            };
            // Popups are always suppressed. Same-origin targets open in the current view, and
            // other targets are dropped.
            core.NewWindowRequested += (s, e) => {
                e.Handled = true;
                Uri destination;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out destination) && Release.SameOrigin(destination))
                    core.Navigate(destination.AbsoluteUri);
            };
            core.NavigationCompleted += async (s, e) => {
                navigationPending = false;
                // Only a successful navigation with a 2xx or 3xx status counts as ready.
                pageReady = e.IsSuccess && e.HttpStatusCode >= 200 && e.HttpStatusCode < 400;
                // A 404 for the maintenance page shows a notice and returns to the panel root
                // instead of showing the error screen.
                if (e.HttpStatusCode == 404 &&
                    core.Source == new Uri(Release.Origin, "desktop-maintenance.php").AbsoluteUri) {
                    MessageBox.Show("Beauty OS bakım sayfası sunucuda henüz yayınlanmadı.", Text);
                    Navigate(string.Empty);
                    return;
                }
                status.Text = pageReady ? string.Empty : "İşletme ekranı açılamadı. Yenile düğmesiyle tekrar deneyin.";
                status.Visible = !pageReady;
                view.Visible = pageReady;
                if (pageReady) {
                    // The view is hidden again so that FitPage reveals it only after the zoom is
                    // set.
                    view.Visible = false;
                    await FitPage();
                }
            };
            core.ProcessFailed += (s, e) => {
                pageReady = false;
                status.Text = "Ekran bağlantısı kesildi. Yenile ile tekrar açabilirsiniz.";
                status.Visible = true;
                view.Visible = false;
            };
            // Handles the same F11, Escape and Ctrl+Shift+F12 shortcuts as ProcessCmdKey when they
            // arrive as key events on the view.
            view.KeyDown += (s, e) => {
                if (e.KeyData == Keys.F11 || (e.KeyData == Keys.Escape && isFullscreen)) {
                    e.SuppressKeyPress = true;
                    ToggleFullscreen();
                    return;
                }
                if (e.KeyData == (Keys.Control | Keys.Shift | Keys.F12)) {
                    e.SuppressKeyPress = true;
                    Navigate("desktop-maintenance.php");
                }
            };
            maintenance.Enabled = true;
            Navigate("beauty-license.php?acilis=1");
            // Runs only after the first navigation has been requested, so the update check does
            // not delay the panel.
            await CheckInBackground();
        } catch (WebView2RuntimeNotFoundException) {
            status.Text = "Microsoft Edge WebView2 Runtime gerekli.";
            if (MessageBox.Show("Microsoft WebView2 indirme sayfası açılsın mı?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true });
        } catch (Exception exception) { status.Text = exception.Message; }
    }

    private void OpenUpdates() {
        using (var form = new UpdateWindow(version)) {
            if (form.ShowDialog(this) != DialogResult.OK) return;
            try {
                // The installed executable is started with this process's id, and the form then
                // closes. The new process waits for this exit, and the per-user mutex is released
                // on the way out. If starting fails, the error is shown and this window stays
                // open.
                Release.Start(form.InstalledExe, "--wait " + Process.GetCurrentProcess().Id);
                Close();
            } catch (Exception exception) {
                MessageBox.Show(exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
