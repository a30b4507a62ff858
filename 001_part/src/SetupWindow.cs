/*
 * A single dialog drives the install. The primary button first runs Setup.InstallForUser on a
 * thread-pool task, then, once a path is stored in installed, launches it and closes the window.
 * The busy flag blocks re-entry and window closing during the install. Both buttons are disabled
 * while it runs and re-enabled in finally, so a failure leaves the primary button as a retry.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class SetupWindow : Form
{
    /// <summary>
    /// These are fields because Advance rewrites their text and state after construction.
    /// </summary>
    readonly Label heading, detail, status;
    readonly Button primary, secondary;
    readonly ProgressBar progress;
    bool busy;
    /// <summary>
    /// Null until an install succeeds. A non-null value switches the primary button from installing
    /// to launching.
    /// </summary>
    string installed;

    internal SetupWindow()
    {
        heading = Brand.Text("Beauty OS'u kur", 25, Brand.Ink, true);
        detail = Brand.Text("İşletme panelinizi kendi Windows pencerenizde açın.", 11, Brand.Muted, false);
        status = Brand.Text("Başlamaya hazır", 9, Brand.Muted, true);
        primary = Brand.Action("Kurulumu başlat", true);
        secondary = Brand.Action("Kapat", false);
        progress = new ProgressBar { Style = ProgressBarStyle.Marquee, Visible = false };
        Text = "MellaFen Beauty OS · Kurulum";
        Icon = Brand.WindowIcon;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(770, 405);
        BackColor = Brand.Paper;
        Font = new Font("Segoe UI", 10);
        var hero = new Brand.Hero { Dock = DockStyle.Left, Width = 265 };
        Place(hero, Brand.Text("MELLAFEN", 10, Brand.Rose, true), 30, 35, 198, 26);
        Place(hero, Brand.Text("Beauty\nOS", 38, Color.White, true), 26, 70, 215, 133);
        Place(hero, Brand.Text("Windows masaüstü", 10, Color.White, false), 30, 350, 205, 26);
        Controls.Add(hero);
        Place(this, heading, 301, 45, 432, 55);
        Place(this, detail, 305, 110, 413, 60);
        Place(this, Brand.Text("Kurulum bu Windows hesabına yapılır. İşletme verilerine mevcut Beauty OS hesabınızla erişirsiniz.", 10, Brand.Muted, false), 305, 177, 420, 62);
        Place(this, status, 305, 252, 420, 46);
        Place(this, progress, 305, 303, 420, 5);
        var actions = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        actions.Controls.Add(primary);
        actions.Controls.Add(secondary);
        Place(this, actions, 300, 336, 432, 54);
        AcceptButton = primary;
        CancelButton = secondary;
        // Advance catches its own install errors, so this async handler mostly just awaits it.
        primary.Click += async (sender, args) => await Advance();
        secondary.Click += (sender, args) => Close();
        // Closing is cancelled while busy is true, including closes through CancelButton or the
        // title bar.
        FormClosing += (sender, args) => args.Cancel = busy;
    }

    static void Place(Control parent, Control child, int x, int y, int width, int height)
    {
        child.SetBounds(x, y, width, height);
        parent.Controls.Add(child);
    }

    async Task Advance()
    {
        if (busy) return;
        if (installed != null)
        {
            // If the launch throws, the window stays open and shows the message in the status
            // label.
            try { Release.Start(installed, ""); Close(); }
            catch (Exception error) { status.Text = error.Message; }
            return;
        }
        busy = true;
        secondary.Enabled = primary.Enabled = false;
        progress.Visible = true;
        heading.Text = "Beauty OS hazırlanıyor";
        status.Text = "Paket imzası ve uygulama dosyaları doğrulanıyor…";
        try
        {
            // The await resumes on the UI thread's synchronization context, so the label updates
            // below run on the thread that owns the controls.
            installed = await Task.Run(() => Setup.InstallForUser());
            heading.Text = "Kurulum tamamlandı";
            detail.Text = "Beauty OS artık masaüstünden ve Başlat menüsünden açılabilir.";
            status.Text = "İmzalı paket doğrulandı.";
            primary.Text = "Beauty OS'u aç";
            status.ForeColor = Color.FromArgb(40, 99, 74);
        }
        catch (Exception error)
        {
            heading.Text = "Kurulum tamamlanamadı";
            status.Text = error.Message;
            primary.Text = "Yeniden dene";
        }
        finally
        {
            progress.Visible = false;
            busy = false;
            secondary.Enabled = primary.Enabled = true;
            // Focus returns to the primary button, which now reads as launch or retry depending on
            // the outcome.
            primary.Focus();
        }
    }
}
