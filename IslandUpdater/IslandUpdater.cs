/*
 * Checks for, verifies and downloads signed releases of Island, as a command-line tool whose first
 * argument picks the mode. A version document is fetched over HTTPS with a 64 KiB cap, and Verify
 * checks its RSA signature before any release field is used. Fetch then downloads the installer
 * into a per-user cache and checks its length and SHA-256 against those signed fields. Install
 * joins these steps behind a confirmation prompt, while Monitor polls in the background for as
 * long as an owner process lives and shows a tray prompt through Notify.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Verified updater for Island. It never overwrites a running executable:
// it downloads the Inno installer and launches it.
internal class IslandUpdater {
    public const string Current = "1.2.10.17";
    /// <summary>
    /// Root is the parent of the executable's folder; it is passed to the installer as the target
    /// directory and is where Notify looks for the icon.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
    private static readonly string Cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IslandWork", "updates");
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private const string Host = "updates.islandwork.example";
    /// <summary>
    /// A file named disabled in the cache folder turns checks off; only Monitor's polling and the
    /// --check output read this flag, so --install still works.
    /// </summary>
    private static bool Enabled { get { return !File.Exists(Path.Combine(Cache, "disabled")); } }

    private static HttpWebRequest Request(string url) {
        Uri uri = new Uri(url);
        // Only https on port 443 of the fixed host, with no user info, is accepted, so a signed
        // release cannot point a download anywhere else.
        if (uri.Scheme != "https" || uri.Host != Host || uri.Port != 443 || !string.IsNullOrEmpty(uri.UserInfo))
            throw new Exception("Недопустимый адрес обновления");
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
        // Redirects are off so that a response cannot move the request to a host the check above
        // never saw.
        request.AllowAutoRedirect = false;
        request.Timeout = 15000;
        request.ReadWriteTimeout = 15000;
        request.UserAgent = "IslandWork/" + Current;
        return request;
    }

    /// <summary>
    /// Returns the release fields only after every check passes and throws on any failure; only the
    /// signed base64 payload is parsed for release data, never the outer JSON.
    /// </summary>
    public static Dictionary<string, object> Verify(byte[] data) {
        if (data.Length > 65536) throw new Exception("Слишком большой файл версии");
        Dictionary<string, string> outer = Json.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(data));
        byte[] payload = Convert.FromBase64String(outer["payload"]);
        byte[] sig = Convert.FromBase64String(outer["signature"]);
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(IslandUpdateKey.PublicXml);
            // VerifyData hashes the payload with SHA-256 and checks the PKCS#1 signature against
            // the embedded public key.
            if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new Exception("Неверная подпись обновления");
        }
        Dictionary<string, object> release = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
        // Parsing the version here makes a malformed version string fail verification rather than
        // fail later in Newer.
        Version v = new Version((string)release["version"]);
        long size = Convert.ToInt64(release["size"]);
        string sha = (string)release["sha256"];
        // Size must lie between 1 byte and 150 MiB (157286400 bytes), and the hash must be exactly
        // 64 lowercase hex digits, the same form Fetch computes.
        if (size <= 0 || size > 150L * 1024 * 1024 || !Regex.IsMatch(sha, "^[0-9a-f]{64}$")) throw new Exception("Неверные параметры обновления");
        // This request is built only to reuse Request's URL checks and read its path; it is never
        // sent.
        HttpWebRequest test = Request((string)release["url"]);
        if (!test.RequestUri.AbsolutePath.StartsWith("/releases/", StringComparison.Ordinal)) throw new Exception("Неверный путь обновления");
        return release;
    }

    public static Dictionary<string, object> Check() {
        HttpWebRequest req = Request("https://updates.islandwork.example/stable.json");
        using (WebResponse resp = req.GetResponse())
        using (Stream s = resp.GetResponseStream())
        using (MemoryStream ms = new MemoryStream()) {
            byte[] b = new byte[4096]; int n;
            // Checking inside the loop stops an oversized response at most one 4096-byte chunk
            // past 65536 bytes instead of buffering all of it.
            while ((n = s.Read(b, 0, b.Length)) > 0) { ms.Write(b, 0, n); if (ms.Length > 65536) throw new Exception("Слишком большой файл версии"); }
            return Verify(ms.ToArray());
        }
    }
    private static bool Newer(Dictionary<string, object> release) {
        return new Version((string)release["version"]) > new Version(Current);
    }
    private static string Fetch(Dictionary<string, object> release) {
        Directory.CreateDirectory(Cache);
        // A random GUID in the name together with FileMode.CreateNew gives each download a fresh
        // file and never reopens an existing one.
        string path = Path.Combine(Cache, "Island-Setup-" + release["version"] + "-" + Guid.NewGuid().ToString("N") + ".exe");
        long expected = Convert.ToInt64(release["size"]);
        long total = 0;
        try {
            using (WebResponse resp = Request((string)release["url"]).GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (FileStream f = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                byte[] b = new byte[65536]; int n;
                while ((n = s.Read(b, 0, b.Length)) > 0) {
                    // Counting before writing stops a stream longer than the signed size as soon
                    // as it goes past it.
                    total += n; if (total > expected) throw new Exception("Размер загрузки не совпадает");
                    f.Write(b, 0, n);
                }
            }
            // A short stream fails here, for example 999 bytes received when the signed size is
            // 1000.
            if (total != expected) throw new Exception("Загрузка обновления не завершена");
            using (SHA256 sha = SHA256.Create())
            using (FileStream f = File.OpenRead(path)) {
                // The hash is taken from the file as written to disk, formatted as lowercase hex
                // without dashes to match the signed value.
                string hex = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
                if (hex != (string)release["sha256"]) throw new Exception("Контрольная сумма обновления не совпадает");
            }
            return path;
        } catch {
            // Any failure, including a hash mismatch, deletes the partial or unverified file
            // before the exception is rethrown.
            if (File.Exists(path)) File.Delete(path);
            throw;
        }
    }
    private static void Install() {
        Dictionary<string, object> release = Check();
        if (!Newer(release)) {
            MessageBox.Show("Установлена последняя версия Island (" + Current + ").", "Island");
            return;
        }
        // Any answer other than Yes abandons the update without downloading.
        if (MessageBox.Show("Доступна версия " + release["version"] + ".\n\n" + release["notes"] + "\n\nСкачать и открыть установщик? Перед установкой закройте Island через трей. Настройки сохранятся.", "Обновление Island", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
        string path = Fetch(release);
        // The installer gets Root through /DIR and is started through the shell; Process.Start
        // returns at once, so the updater does not wait for the installer.
        ProcessStartInfo si = new ProcessStartInfo(path, "/DIR=\"" + Root + "\"");
        si.UseShellExecute = true; si.WorkingDirectory = Cache;
        Process.Start(si);
    }
    /// <summary>
    /// No message loop runs in this process, so the wait below pumps messages itself.
    /// </summary>
    private static void Notify(Dictionary<string, object> release, int owner) {
        using (NotifyIcon tray = new NotifyIcon()) {
            string exe = Path.Combine(Root, "Island-Media.exe");
            tray.Icon = File.Exists(exe) ? Icon.ExtractAssociatedIcon(exe) : SystemIcons.Information;
            tray.Text = "Обновление Island"; tray.Visible = true;
            bool done = false;
            // The done flag keeps the balloon click, double-click and menu item from starting
            // Install more than once; errors go to a message box because this runs inside
            // DoEvents.
            EventHandler action = delegate { if (done) return; done = true; try { Install(); } catch (Exception e) { MessageBox.Show(e.Message, "Island"); } };
            tray.BalloonTipClicked += action;
            tray.DoubleClick += action;
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Скачать обновление", null, action);
            // Later only ends the wait; Monitor's next check comes six hours after the previous
            // one.
            menu.Items.Add("Позже", null, delegate { done = true; });
            tray.ContextMenuStrip = menu;
            tray.ShowBalloonTip(15000, "Island: доступно обновление", "Версия " + release["version"] + ". Нажмите, чтобы скачать.", ToolTipIcon.Info);
            DateTime limit = DateTime.UtcNow.AddMinutes(3);
            // The wait ends after three minutes, when the user acts, or when the owner exits;
            // DoEvents every 200 ms delivers the tray events that set done.
            while (!done && DateTime.UtcNow < limit && OwnerAlive(owner)) { Application.DoEvents(); Thread.Sleep(200); }
            tray.Visible = false; menu.Dispose();
        }
    }

    private static bool OwnerAlive(int id) {
        // An unknown process id makes GetProcessById throw, which counts as not alive.
        try { return !Process.GetProcessById(id).HasExited; }
        catch { return false; }
    }
    private static void Monitor(int owner) {
        // The named mutex in the session's Local namespace lets one monitor run per session; any
        // other returns at once.
        using (Mutex mutex = new Mutex(false, "Local\\IslandWork-Updater-v1")) {
            bool mine = false;
            try {
                try { mine = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { mine = true; }
                if (!mine) return;
                // The first check runs 25 seconds after start and later ones every six hours,
                // while the loop wakes every 2 seconds to see if the owner has exited.
                DateTime next = DateTime.UtcNow.AddSeconds(25);
                while (OwnerAlive(owner)) {
                    if (DateTime.UtcNow >= next) {
                        next = DateTime.UtcNow.AddHours(6);
                        if (Enabled) {
                            // Errors in a background check are swallowed so the monitor keeps
                            // running until the next interval.
                            try { Dictionary<string, object> release = Check(); if (Newer(release)) Notify(release, owner); }
                            catch { }
                        }
                    }
                    Thread.Sleep(2000);
                }
            } finally {
                if (mine) mutex.ReleaseMutex();
            }
        }
    }
    [STAThread]
    static int Main(string[] args) {
        Console.OutputEncoding = new UTF8Encoding(false);
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        try {
            // Each mode needs an exact argument count; anything else reaches the unknown-command
            // exception.
            if (args.Length == 2 && args[0] == "--monitor") {
                Monitor(Int32.Parse(args[1]));
                return 0;
            }
            if (args.Length == 1 && args[0] == "--check") {
                Dictionary<string, object> release = Check();
                Console.WriteLine(Json.Serialize(new { available = true, current = Current, newer = Newer(release), release = release, enabled = Enabled }));
                return 0;
            }
            if (args.Length == 1 && args[0] == "--test-download") {
                Dictionary<string, object> release = Check();
                // The verified installer is deleted without ever being run.
                string f = Fetch(release); File.Delete(f);
                Console.WriteLine("PASS verified download, signature, size and SHA-256; no installer executed");
                return 0;
            }
            if (args.Length == 2 && args[0] == "--verify") {
                Dictionary<string, object> release = Verify(File.ReadAllBytes(args[1]));
                Console.WriteLine(Json.Serialize(new { ok = true, release = release }));
                return 0;
            }
            if (args.Length == 1 && args[0] == "--install") {
                Install();
                return 0;
            }
            throw new Exception("Неизвестная команда");
        } catch (Exception e) {
            // Only --install reports failure in a message box; the other modes print a JSON object
            // with ok set to false, and every failure exits with code 1.
            if (args.Length > 0 && args[0] == "--install")
                MessageBox.Show("Не удалось обновить Island: " + e.Message, "Island", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            else
                Console.WriteLine(Json.Serialize(new { ok = false, error = e.Message }));
            return 1;
        }
    }
}
