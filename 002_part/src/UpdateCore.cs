/*
 * Checks and installs signed application releases into a per-user folder, and supplies the window
 * branding. Download fetches bytes only from the fixed https origin. Apply checks a manifest's
 * signature and fields through Verify and the package's size and SHA-256 against it. It then
 * unpacks the package into a pending folder, re-checks it with VerifyFolder, moves it to
 * versions\<version> and switches active.txt while recording previous.txt. Rollback swaps those
 * two pointers. Apply and Rollback hold the same exclusive update.lock, and CheckPath rejects
 * reparse points on each path they touch. Brand holds colours, the icon, a painted header panel
 * and label and button factories.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

// Sürüm imzası, özet denetimi ve yerel güncelleme kurallarıdır.
internal static class Release
{
    /// <summary>
    /// Base address that Download resolves relative paths against; any resolved URL must still pass
    /// SameOrigin.
    /// </summary>
    internal static readonly Uri Origin = new Uri("https://beauty-demo.example/");
    internal static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "MellaFen", "BeautyOS");
    /// <summary>
    /// Lies outside Root, so creating or deleting folders under Root never touches this folder.
    /// </summary>
    internal static readonly string Profile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MellaFen", "BeautyOS", "WebView2");
    /// <summary>
    /// The exact set of files that every package must contain and every manifest must hash; the
    /// checks compare names as a set, so order does not matter.
    /// </summary>
    internal static readonly string[] Files = {
        "BeautyOS.exe", "Microsoft.Web.WebView2.Core.dll",
        "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll"
    };
    internal const string Product = "MellaFen.BeautyOS.Windows";
    internal const string Host = "beauty-demo.example";
    /// <summary>
    /// 25 × 1024 × 1024 bytes; caps the manifest's declared package size, each zip entry's declared
    /// size and the bytes read from each entry.
    /// </summary>
    internal const int MaxPackage = 26214400;

    internal static bool SameOrigin(Uri address)
    {
        return address != null && address.IsAbsoluteUri
            && address.Scheme == "https" && address.IdnHost == Host
            && address.Port == 443 && address.UserInfo.Length == 0;
    }

    /// <summary>
    /// Accepts only uppercase hex because Digest produces uppercase, so a lowercase hash in a
    /// manifest is rejected rather than compared.
    /// </summary>
    internal static bool IsHash(string value)
    {
        return value != null && value.Length == 64 && value.All(
            c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'));
    }

    /// <summary>
    /// Hashes from the stream's current position to its end; BitConverter yields "AB-CD-..." and
    /// stripping the dashes leaves 64 uppercase hex characters, the form IsHash expects.
    /// </summary>
    internal static string Digest(Stream data)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

    internal static string Digest(string path)
    {
        using (FileStream file = File.OpenRead(path)) return Digest(file);
    }

    internal static Version ParseVersion(string value)
    {
        Version parsed;
        if (!Version.TryParse(value, out parsed) || parsed.Build < 0
            || parsed.Revision >= 0 || parsed.ToString(3) != value)
            throw new InvalidDataException("Sürüm numarası geçersiz.");
        return parsed;
    }

    internal sealed class Manifest
    {
        public string product { get; set; }
        public string version { get; set; }
        public string channel { get; set; }
        public string notes { get; set; }
        public string packageSha256 { get; set; }
        public int packageBytes { get; set; }
        public Dictionary<string, string> files { get; set; }
    }

    /// <summary>
    /// Size limits are checked before any crypto, and the signature is checked over the raw bytes
    /// before deserializing, so the JSON parser only sees signed input. A 384-byte signature
    /// matches a 3072-bit RSA modulus.
    /// </summary>
    internal static Manifest Verify(byte[] raw, byte[] signature)
    {
        if (raw.Length > 8192 || signature.Length != 384)
            throw new InvalidDataException("Sürüm belgesi geçersiz.");
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            // Keeps the imported key from being saved into a key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(BeautyTrust.PublicKey);
            // Verifies a PKCS#1 v1.5 signature over the SHA-256 hash of the raw bytes.
            if (!rsa.VerifyData(raw, CryptoConfig.MapNameToOID("SHA256"), signature))
                throw new InvalidDataException("Beauty OS sürüm imzası doğrulanamadı.");
        }
        Manifest manifest = new JavaScriptSerializer()
            .Deserialize<Manifest>(Encoding.UTF8.GetString(raw));
        // Requiring Count to equal Files.Length and every name in Files to be present means the
        // manifest lists exactly those files, with no extra ones.
        if (manifest == null || manifest.product != Product || manifest.channel != "pilot"
            || manifest.packageBytes < 1 || manifest.packageBytes > MaxPackage
            || !IsHash(manifest.packageSha256) || manifest.files == null
            || manifest.files.Count != Files.Length
            || Files.Any(f => !manifest.files.ContainsKey(f) || !IsHash(manifest.files[f])))
            throw new InvalidDataException("Beauty OS paket bilgileri geçersiz.");
        // Called only for its exception; the parsed value is not needed here.
        ParseVersion(manifest.version);
        return manifest;
    }

    /// <summary>
    /// A relative value such as "//other.host/x" would change the host once resolved, which
    /// SameOrigin catches. Redirects are not followed, so only the checked URL answers, and any
    /// status other than 200 is refused. ContentLength is -1 when unknown and passes this check, so
    /// Read enforces the limit on the actual bytes.
    /// </summary>
    internal static byte[] Download(string relative, int limit)
    {
        Uri url = new Uri(Origin, relative);
        if (!SameOrigin(url)) throw new InvalidDataException("Güncelleme adresi geçersiz.");
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.AllowAutoRedirect = false;
        request.Timeout = 12000;
        request.ReadWriteTimeout = 12000;
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (Stream stream = response.GetResponseStream())
        {
            if (response.StatusCode != HttpStatusCode.OK
                || response.ContentLength > limit)
                throw new IOException("Güncelleme sunucusu geçerli dosya döndürmedi.");
            return Read(stream, limit);
        }
    }

    /// <summary>
    /// Reads in 64 KiB chunks and checks before writing, so exactly limit bytes is allowed: with
    /// limit 40, 40 bytes return and a 41st throws.
    /// </summary>
    internal static byte[] Read(Stream stream, int limit)
    {
        using (MemoryStream output = new MemoryStream())
        {
            byte[] buffer = new byte[1 << 16];
            int round;
            while ((round = stream.Read(buffer, 0, buffer.Length)) != 0)
            {
                if (output.Length + round > limit)
                    throw new InvalidDataException("Dosya boyutu sınırı aşıldı.");
                output.Write(buffer, 0, round);
            }
            return output.ToArray();
        }
    }

    /// <summary>
    /// Walks from the full path up to the drive root, where GetDirectoryName returns null, e.g.
    /// C:\a\b → C:\a → C:\ → null. Parts that do not exist yet are skipped, so a path can be
    /// checked before it is created.
    /// </summary>
    internal static void CheckPath(string path)
    {
        string full = Path.GetFullPath(path);
        for (string part = full; part != null; part = Path.GetDirectoryName(part))
            if ((Directory.Exists(part) || File.Exists(part))
                && (File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Bağlantılı kurulum yolu kullanılamaz.");
    }

    /// <summary>
    /// Checks every expected path for reparse points, then re-verifies the stored manifest's
    /// signature, its version and each file's digest before returning the executable path. A
    /// missing file makes File.OpenRead throw, and an oversized release.json or release.sig makes
    /// Read throw.
    /// </summary>
    internal static string VerifyFolder(string folder, string version)
    {
        CheckPath(folder);
        foreach (string f in Files.Concat(new[] { "release.json", "release.sig" }))
            CheckPath(Path.Combine(folder, f));
        Manifest manifest;
        using (FileStream file = File.OpenRead(Path.Combine(folder, "release.json")))
        using (FileStream sig = File.OpenRead(Path.Combine(folder, "release.sig")))
            manifest = Verify(Read(file, 8192), Read(sig, 384));
        if (manifest.version != version
            || Files.Any(f => Digest(Path.Combine(folder, f)) != manifest.files[f]))
            throw new InvalidDataException("Kurulu Beauty OS dosyaları doğrulanamadı.");
        return Path.Combine(folder, "BeautyOS.exe");
    }

    /// <summary>
    /// Returns null when no pointer exists; otherwise the contents must be a valid version, at most
    /// 40 bytes long.
    /// </summary>
    internal static string CurrentVersion(string root)
    {
        string pointer = Path.Combine(root, "active.txt");
        CheckPath(pointer);
        if (!File.Exists(pointer)) return null;
        using (FileStream file = File.OpenRead(pointer))
        {
            string value = Encoding.ASCII.GetString(Read(file, 40)).Trim();
            ParseVersion(value);
            return value;
        }
    }

    /// <summary>
    /// Order matters: the signature, package size and hash are all checked before anything on disk
    /// is written. The lock is opened with FileShare.None, so a concurrent Apply or Rollback fails
    /// to open it instead of interleaving. The downgrade check runs inside the lock so it sees the
    /// pointer that will be replaced.
    /// </summary>
    internal static string Apply(string root, byte[] raw, byte[] signature, byte[] zip)
    {
        Manifest manifest = Verify(raw, signature);
        using (MemoryStream check = new MemoryStream(zip))
            if (zip.Length != manifest.packageBytes
                || Digest(check) != manifest.packageSha256)
                throw new InvalidDataException("Güncelleme dosyası imzalı özetle eşleşmedi.");
        CheckPath(root);
        Directory.CreateDirectory(root);
        string lockPath = Path.Combine(root, "update.lock");
        CheckPath(lockPath);
        using (new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            string current = CurrentVersion(root);
            // An equal version is allowed and takes the existing-folder branch below; for example,
            // current 1.4.0 with manifest 1.3.9 throws here.
            if (current != null && ParseVersion(manifest.version) < ParseVersion(current))
                throw new InvalidDataException("Daha eski Beauty OS sürümü yüklenemez.");
            string versions = Path.Combine(root, "versions");
            string final = Path.Combine(versions, manifest.version);
            // A unique name inside versions keeps the later Directory.Move a rename within one
            // folder.
            string temp = Path.Combine(versions, "pending-" + Guid.NewGuid().ToString("N"));
            CheckPath(final);
            try
            {
                Directory.CreateDirectory(temp);
                using (ZipArchive package = new ZipArchive(
                    new MemoryStream(zip), ZipArchiveMode.Read))
                {
                    // Names are compared ordinally as a set, so "beautyos.exe" or
                    // "bin/BeautyOS.exe" is rejected; this also means e.Name equals FullName and
                    // no subfolders are created.
                    if (package.Entries.Count != Files.Length
                        || !new HashSet<string>(package.Entries.Select(e => e.FullName),
                            StringComparer.Ordinal).SetEquals(Files))
                        throw new InvalidDataException("Pakette beklenmeyen dosya yolu var.");
                    foreach (ZipArchiveEntry e in package.Entries)
                    {
                        // Length is the size declared in the zip entry; Read enforces the limit
                        // again on the bytes actually inflated.
                        if (e.Length < 1 || e.Length > MaxPackage)
                            throw new InvalidDataException("Paket girdisi boyutu geçersiz.");
                        using (Stream input = e.Open())
                        using (FileStream output = File.Create(Path.Combine(temp, e.Name)))
                        {
                            byte[] data = Read(input, MaxPackage);
                            output.Write(data, 0, data.Length);
                        }
                    }
                }
                File.WriteAllBytes(Path.Combine(temp, "release.json"), raw);
                File.WriteAllBytes(Path.Combine(temp, "release.sig"), signature);
                // Proves that the unpacked files match the signed hashes before the folder is
                // moved into place.
                VerifyFolder(temp, manifest.version);
                // An installed folder of the same version is re-verified and must hold the same
                // file hashes as the new manifest. It is kept, and the new copy is discarded in
                // the finally block.
                if (Directory.Exists(final))
                {
                    VerifyFolder(final, manifest.version);
                    if (Files.Any(f => Digest(Path.Combine(final, f))
                        != manifest.files[f]))
                        throw new InvalidDataException(
                            "Aynı sürüm farklı dosyalarla değiştirilemez.");
                }
                else Directory.Move(temp, final);
                string active = Path.Combine(root, "active.txt");
                // When the version is unchanged, the pointers are left alone, so previous.txt
                // keeps its older value.
                if (current != manifest.version)
                {
                    if (current != null)
                        WritePointer(root, "previous.txt", current);
                    string next = active + "." + Guid.NewGuid().ToString("N");
                    try
                    {
                        File.WriteAllText(next, manifest.version, Encoding.ASCII);
                        // File.Replace needs an existing destination, hence Move for a first
                        // install.
                        if (current == null) File.Move(next, active);
                        else File.Replace(next, active, null);
                    }
                    finally { if (File.Exists(next)) File.Delete(next); }
                }
                return Path.Combine(final, "BeautyOS.exe");
            }
            finally
            {
                // After a successful move the pending folder no longer exists; on any failure the
                // partial folder is removed.
                if (Directory.Exists(temp)) Directory.Delete(temp, true);
            }
        }
    }

    internal static void Start(string exe, string arguments)
    {
        // UseShellExecute false runs the file directly as a process, with its own folder as the
        // working directory.
        Process.Start(new ProcessStartInfo(exe, arguments)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe)
        });
    }

    /// <summary>
    /// Writes to a unique sibling file and then renames or replaces it, so the pointer holds either
    /// its old or its new full content; a leftover temporary file is deleted.
    /// </summary>
    private static void WritePointer(string root, string name, string value)
    {
        string path = Path.Combine(root, name);
        CheckPath(path);
        string next = path + "." + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(next, value, Encoding.ASCII);
            if (File.Exists(path)) File.Replace(next, path, null);
            else File.Move(next, path);
        }
        finally { if (File.Exists(next)) File.Delete(next); }
    }

    /// <summary>
    /// Swaps active.txt and previous.txt after verifying both version folders, so for active 1.4.0
    /// and previous 1.3.9 the result is active 1.3.9 and previous 1.4.0, and calling again swaps
    /// back. A missing previous.txt throws from OpenRead, and no current or an equal version throws
    /// below.
    /// </summary>
    internal static string Rollback(string root)
    {
        CheckPath(root);
        string lockPath = Path.Combine(root, "update.lock");
        CheckPath(lockPath);
        using (new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            string pointer = Path.Combine(root, "previous.txt");
            CheckPath(pointer);
            string target;
            using (FileStream file = File.OpenRead(pointer))
                target = Encoding.ASCII.GetString(Read(file, 40)).Trim();
            ParseVersion(target);
            string exe = VerifyFolder(Path.Combine(root, "versions", target), target);
            string current = CurrentVersion(root);
            if (current == null || current == target)
                throw new IOException("Dönülebilecek farklı sürüm bulunamadı.");
            VerifyFolder(Path.Combine(root, "versions", current), current);
            WritePointer(root, "active.txt", target);
            WritePointer(root, "previous.txt", current);
            return exe;
        }
    }
}

/// <summary>
/// Shared colours, icon and control factories for the application's windows.
/// </summary>
internal static class Brand
{
    [System.Runtime.InteropServices.DllImport("shell32.dll",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    internal static void SetWindowsIdentity(string id)
    {
        // Sets the process's explicit taskbar identity, which is the given suffix under a fixed
        // prefix.
        SetCurrentProcessExplicitAppUserModelID("MellaFen.BeautyOS." + id);
    }
    internal static readonly System.Drawing.Color Ink = System.Drawing.Color.FromArgb(36, 24, 42);
    internal static readonly System.Drawing.Color Plum = System.Drawing.Color.FromArgb(58, 32, 62);
    internal static readonly System.Drawing.Color Paper = System.Drawing.Color.FromArgb(252, 248, 246);
    internal static readonly System.Drawing.Color Muted = System.Drawing.Color.FromArgb(101, 81, 104);
    internal static readonly System.Drawing.Color Accent = System.Drawing.Color.FromArgb(115, 58, 94);
    internal static readonly System.Drawing.Color Rose = System.Drawing.Color.FromArgb(254, 201, 196);
    /// <summary>
    /// Loaded once when the class is first used, from the embedded resource "beauty-icon" at 32×32.
    /// </summary>
    private static readonly System.Drawing.Icon ProductIcon = LoadIcon();

    private static System.Drawing.Icon LoadIcon()
    {
        // The clone lets the returned icon outlive the stream and the source icon, which are
        // disposed here.
        using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("beauty-icon"))
        using (System.Drawing.Icon source = new System.Drawing.Icon(stream, 32, 32))
            return (System.Drawing.Icon)source.Clone();
    }

    internal static System.Drawing.Icon WindowIcon { get { return ProductIcon; } }

    internal sealed class Hero : System.Windows.Forms.Panel
    {
        internal Hero()
        {
            DoubleBuffered = true;
            BackColor = Brand.Ink;
        }

        protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e)
        {
            // Skips painting at zero width or height, because LinearGradientBrush cannot be built
            // for an empty rectangle.
            if (ClientRectangle.Width == 0 || ClientRectangle.Height == 0) return;
            using (System.Drawing.Drawing2D.LinearGradientBrush background =
                new System.Drawing.Drawing2D.LinearGradientBrush(
                    ClientRectangle, Brand.Ink, Brand.Plum, 35.0f))
                e.Graphics.FillRectangle(background, ClientRectangle);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (System.Drawing.Pen pen = new System.Drawing.Pen(
                System.Drawing.Color.FromArgb(85, Brand.Rose), 1.3f))
            {
                System.Drawing.Drawing2D.GraphicsState state = e.Graphics.Save();
                e.Graphics.TranslateTransform(Width * .71f, Height * .65f);
                // Fifteen ellipses, each turned a further 24 degrees, complete 360 degrees around
                // a centre at 71% of the width and 65% of the height; Save and Restore keep this
                // transform from affecting later painting.
                for (int i = 0; i < 15; i++)
                {
                    e.Graphics.RotateTransform(24);
                    e.Graphics.DrawEllipse(pen, -30, -56, 60, 112);
                }
                e.Graphics.Restore(state);
            }
        }
    }

    /// <summary>
    /// AutoSize is off, so the caller must set the label's size or dock it; each label gets its own
    /// Segoe UI font.
    /// </summary>
    internal static System.Windows.Forms.Label Text(
        string value, float size, System.Drawing.Color color, bool bold = false)
    {
        return new System.Windows.Forms.Label
        {
            Text = value,
            ForeColor = color,
            BackColor = System.Drawing.Color.Transparent,
            Font = new System.Drawing.Font("Segoe UI", size,
                bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular),
            AutoSize = false
        };
    }

    /// <summary>
    /// Primary buttons use Accent with white text and a matching border; the others use Paper with
    /// Ink text and a light border. Each is at least 120×40 and grows to fit its text.
    /// </summary>
    internal static System.Windows.Forms.Button Action(string text, bool primary = false)
    {
        System.Windows.Forms.Button button = new System.Windows.Forms.Button
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new System.Drawing.Size(120, 40),
            Padding = new System.Windows.Forms.Padding(12, 0, 12, 0),
            Font = new System.Drawing.Font("Segoe UI", 9f,
                System.Drawing.FontStyle.Bold),
            FlatStyle = System.Windows.Forms.FlatStyle.Flat,
            BackColor = primary ? Accent : Paper,
            ForeColor = primary ? System.Drawing.Color.White : Ink,
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderColor = primary
            ? Accent : System.Drawing.Color.FromArgb(221, 206, 218);
        return button;
    }
}
