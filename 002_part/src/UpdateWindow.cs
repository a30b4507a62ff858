/*
 * Shows a fixed dialog that compares the installed version string with a manifest from the pilot
 * channel and installs the matching package; it also has a static helper that returns a per-user
 * device key as hex. The Shown event and the re-check button both run CheckRelease, which fetches
 * the manifest on a worker thread and keeps its raw bytes in fields. InstallRelease later passes
 * those same bytes to Release.Apply, together with the package. SetBusy is where the busy flag and
 * the buttons change.
 */
using System;
using System.Drawing;
using System.IO; using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class UpdateWindow : Form {
  private readonly Label current; private readonly Label published; private readonly Label status;
  private readonly Button check; private readonly Button install; private readonly ProgressBar progress;
  /// <summary>
  /// FetchManifest fills raw and signature, and InstallPackage reads them, so an install applies
  /// the bytes from the latest check.
  /// </summary>
  private readonly string version; private byte[] raw; private byte[] signature; private Release.Manifest release;
  /// <summary>
  /// InstalledExe is set by a successful install or rollback, just before the dialog ends with OK.
  /// </summary>
  private bool busy; internal string InstalledExe { get; private set; }

  internal UpdateWindow(string version) {
    this.version = version;
    current = Brand.Text("", 12, Brand.Ink, true);
    published = Brand.Text("—", 12, Brand.Ink, true);
    status = Brand.Text("Kanal denetleniyor…", 11, Brand.Muted);
    check = Brand.Action("Tekrar denetle"); install = Brand.Action("Güncellemeyi yükle", true);
    progress = new ProgressBar { Style = ProgressBarStyle.Marquee, Visible = false };
    Text = "Beauty OS · Güncelleme Merkezi"; Icon = Brand.WindowIcon; BackColor = Brand.Paper;
    AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new Size(650, 370);
    FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
    ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
    var hero = new Brand.Hero { Dock = DockStyle.Top, Height = 112 };
    Place(hero, Brand.Text("MELLAFEN  /  BEAUTY OS", 10F, Brand.Rose, true), 25, 20, 550, 25);
    Place(hero, Brand.Text("Güncelleme Merkezi", 23F, Color.White, true), 23, 48, 575, 48);
    Controls.Add(hero);
    current.Text = version; Place(this, Brand.Text("KURULU SÜRÜM", 9F, Brand.Muted, true), 25, 134, 252, 21);
    Place(this, current, 25, 157, 252, 31);
    Place(this, Brand.Text("YAYIMDAKİ SÜRÜM", 9F, Brand.Muted, true), 320, 134, 290, 21);
    Place(this, published, 320, 157, 290, 31); Place(this, status, 25, 200, 596, 76);
    Place(this, progress, 25, 280, 597, 5);
    var close = Brand.Action("Kapat"); close.Click += (s,e) => Close();
    var actions = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
    actions.Controls.Add(install); actions.Controls.Add(check); actions.Controls.Add(close);
    Place(this, actions, 20, 306, 606, 50);
    var rollback = new LinkLabel { Text = "Önceki masaüstü sürümüne dön", AutoSize = true, Location = new Point(25, 286) };
    // Rollback is refused while work is running, and answering no leaves everything unchanged.
    rollback.LinkClicked += (s,e) => { if (busy) return;
      if (MessageBox.Show("Önceki imzalı masaüstü sürümü açılsın mı? İşletme verileriniz korunur.",
          Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
      try { InstalledExe = Release.Rollback(Release.Root); DialogResult = DialogResult.OK; }
      catch (Exception x) { status.Text = "Önceki sürüm açılamadı. " + x.Message; } };
    Controls.Add(rollback);
    check.Click += async (s,e) => await CheckRelease();
    install.Click += async (s,e) => await InstallRelease();
    Shown += async (s,e) => await CheckRelease();
    // Blocks closing mid-task, so busy must be cleared before any DialogResult assignment or that
    // close is cancelled.
    FormClosing += (s,e) => e.Cancel = busy;
    install.Enabled = false;
  }

  static void Place(Control parent, Control child, int x, int y, int width, int height) {
    child.SetBounds(x, y, width, height); parent.Controls.Add(child);
  }
  Release.Manifest FetchManifest() {
    // Runs through Task.Run on a pool thread, so it touches no controls.
    raw = Release.Download("windows-updates/pilot/latest.json", 8192);
    signature = Release.Download("windows-updates/pilot/latest.sig", 384);
    return Release.Verify(raw, signature);
  }
  async Task CheckRelease() {
    // Clearing release first keeps install disabled if this check throws.
    release = null; published.Text = "—"; status.Text = "İmzalı Beauty OS yayın kanalı denetleniyor…"; SetBusy(true);
    try {
      release = await Task.Run<Release.Manifest>(FetchManifest); published.Text = release.version;
      // Only a strictly higher parsed version counts as new; an equal or older one reports that
      // the latest is installed.
      status.Text = Release.ParseVersion(release.version) > Release.ParseVersion(version)
        ? "Yeni sürüm hazır. Yükleme tamamlanınca Beauty OS yeniden açılır."
        : "En güncel yayımlanmış sürüm kurulu.";
      if (!String.IsNullOrWhiteSpace(release.notes)) status.Text += "\n" + release.notes;
    } catch (Exception x) { status.Text = "Güncelleme denetlenemedi. " + x.Message; }
    finally { SetBusy(false); }
  }
  void InstallPackage() {
    byte[] package = Release.Download(
      "windows-updates/packages/beauty-os-" + release.version + ".zip", release.packageBytes);
    InstalledExe = Release.Apply(Release.Root, raw, signature, package);
  }
  async Task InstallRelease() {
    if (release == null || busy) return;
    SetBusy(true); status.Text = "Paket indiriliyor, imza ve dosya özetleri doğrulanıyor…";
    // SetBusy(false) comes before setting DialogResult, because that assignment closes the form
    // and FormClosing would cancel the close while busy is still true.
    try { await Task.Run(InstallPackage); SetBusy(false); DialogResult = DialogResult.OK; }
    catch (Exception x) { status.Text = "Kurulum tamamlanamadı. " + x.Message; }
    finally { SetBusy(false); }
  }
  void SetBusy(bool working) {
    busy = working; progress.Visible = working; check.Enabled = !working;
    // Install is enabled only when idle, when a manifest exists, and when its version parses
    // higher than the installed one.
    install.Enabled = !working && release != null && Release.ParseVersion(release.version) > Release.ParseVersion(version);
  }
}

internal static class DeviceIdentity {
  // Aynı Windows kullanıcısına bağlı, DPAPI ile korunan 256 bit cihaz anahtarı.
  internal static string Load() {
    string folder = Path.GetDirectoryName(Release.Profile), file = Path.Combine(folder, "windows-device.dpapi");
    Release.CheckPath(file); Directory.CreateDirectory(folder);
    // On first use, 32 random bytes are encrypted for the current user, and the plain copy is
    // wiped before anything is written.
    if (!File.Exists(file)) { byte[] device = new byte[32];
      using (var random = RandomNumberGenerator.Create()) random.GetBytes(device);
      byte[] protectedKey = ProtectedData.Protect(device, null, DataProtectionScope.CurrentUser);
      // Writing to a uniquely named temp file and then moving it means the target name never holds
      // a partly written file.
      Array.Clear(device, 0, device.Length); string temp = file + "." + Guid.NewGuid().ToString("N");
      try { File.WriteAllBytes(temp, protectedKey);
        // If another process created the file first, its key wins and this one is dropped; any
        // other move failure is rethrown, and the finally removes the leftover temp file.
        try { File.Move(temp, file); } catch (IOException) { if (!File.Exists(file)) throw; }
      } finally { if (File.Exists(temp)) File.Delete(temp); } }
    Release.CheckPath(file);
    byte[] key = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
    // A decrypted key of any length other than 32 is rejected, and the finally wipes it even then.
    try { if (key.Length != 32) throw new InvalidDataException("Beauty OS cihaz kaydı geçersiz.");
      // Yields 64 lowercase hex digits; bytes 0xAB, 0x01 give AB-01, which becomes ab01.
      return BitConverter.ToString(key).Replace("-", "").ToLowerInvariant(); }
    finally { Array.Clear(key, 0, key.Length); }
  }
}
