/*
 * Checks a signed JSON feed for a newer installer, asks the user, downloads and verifies it, then
 * runs it; otherwise it opens the game page in an Edge app window or the default browser. Main
 * handles command-line switches first, then calls Update and opens the game whenever Update
 * returns false or throws. Update acts on the feed's url, size and sha256 only after Valid accepts
 * them, and Valid checks field formats, the URL's shape and an RSA signature over the text
 * Canonical builds. Each download goes to a randomly named .part file that is renamed to .exe only
 * after its length and hash match.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Elderen
{
    /// <summary>
    /// Public fields let JavaScriptSerializer fill the object from the feed's JSON by member name.
    /// </summary>
    public sealed class Release
    {
        public string version;
        public string url;
        public string sha256;
        public long size;
        public string signature;        // RSA-SHA256 over this object's canonical UTF-8 fields
    }

    public static class Launcher
    {
        const string Version = "1.0.0";
        const string Game = "https://game.example/game.html";
        const string Feed = "https://game.example/download/windows/launcher.json";
        // Public half of the stand-in release key (stubs/release-key.xml); the real release key's replaces it before release.
        const string PublicKey = "PFJTQUtleVZhbHVlPjxNb2R1bHVzPnZNQll4cER5Y2tyY0owV3NiVW9lenlOKzhlbTNKVGNXaW9KQmR0R3VmcGJBbWVZQ29hRkFscUtUeHRTVDhaZlZGMjNnWUNPRHR2ME9NODY2OC81VDRscndlUjdIMDh0MkV0UFczSEtQM2lkWExqdUk0Y3YyRjFIZmJtd0lLRkN0NU4wcmdNT3NJWnh3U2RiNmxnTDNNOERHcEtGcnBqTm11a0dNM0kyUk9ZS2NBRHpOYkY4R1ZqY3NRZHg1Q0FiaWxNNjhXdWZmVTB4eWtWeTBSMC8rYXRPOU0rVldvM1A5ME5kdlB0UllOaWlXQ2NLWGp0K2tOTG9iUjRVb05xSmVMcjBuY2krNjVTL0hCSU1LOVdOVm1zLzZpWit1VDV6RzJJNlgrNmlvUUVBM2xKdzdLWWxTcEdkOTNIUS9SVnpYSDl3QytUNkxjWTZ0QTBDZ25jQkxPdz09PC9Nb2R1bHVzPjxFeHBvbmVudD5BUUFCPC9FeHBvbmVudD48L1JTQUtleVZhbHVlPg==";

        /// <summary>
        /// Each of the four fields ends with a newline, and size uses the invariant culture so its
        /// digits do not depend on the user's locale; for version 1.2.3 and size 2048 the text is
        /// "1.2.3\n&lt;url&gt;\n&lt;hash&gt;\n2048\n". Null fields become empty text.
        /// </summary>
        public static string Canonical(Release r)
        {
            // No alternate signed fields can exist; unknown JSON fields are never read.
            return r.version + "\n" + r.url + "\n" + r.sha256 + "\n" + r.size.ToString(CultureInfo.InvariantCulture) + "\n";
        }

        public static bool Valid(Release r)
        {
            // Rejects a null object, a version that is not three groups of 1 to 4 digits, a hash
            // that is not 64 lowercase hex characters, and a size outside 1024 to 104857600 bytes.
            if (r == null || !Regex.IsMatch(r.version ?? "", @"^\d{1,4}\.\d{1,4}\.\d{1,4}$") ||
                !Regex.IsMatch(r.sha256 ?? "", "^[a-f0-9]{64}$") || r.size < 1024 || r.size > 100 * 1024 * 1024) return false;
            Uri u;
            // The URL must be absolute https on the expected host and port 443, with no user info,
            // query or fragment, and its path must name a versioned setup .exe.
            if (!Uri.TryCreate(r.url, UriKind.Absolute, out u) || u.Scheme != "https" || u.Host != "game.example" || u.Port != 443 ||
                u.UserInfo != "" || u.Query != "" || u.Fragment != "" || !Regex.IsMatch(u.AbsolutePath, @"^/download/windows/Elderen-Setup-\d+\.\d+\.\d+\.exe$")) return false;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key from being stored in the key container after
                    // disposal.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(Encoding.UTF8.GetString(Convert.FromBase64String(PublicKey)));
                    // Malformed base64, key XML or signature data throws into the catch and
                    // returns false; a null signature becomes an empty array, which fails
                    // verification.
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(Canonical(r)), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(r.signature ?? ""));
                }
            }
            catch { return false; }
        }

        static HttpWebRequest Request(string url)
        {
            var q = (HttpWebRequest)WebRequest.Create(url);
            // Redirects are off, so only the requested URL's own response is used; waiting for the
            // response is capped at 5 s and each read or write at 15 s.
            q.Timeout = 5000; q.ReadWriteTimeout = 15000; q.AllowAutoRedirect = false; q.UserAgent = "ElderenLauncher/" + Version;
            q.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return q;
        }

        static string Edge()
        {
            // The first existing msedge.exe wins, searched in 32-bit Program Files, Program Files,
            // then the per-user local data folder.
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
            {
                var p = Path.Combine(root, @"Microsoft\Edge\Application\msedge.exe");
                if (File.Exists(p)) return p;
            }
            return null;
        }

        static void OpenGame()
        {
            var edge = Edge();
            if (edge != null)
            {
                // The --app switch shows the game page in its own window without browser controls.
                var si = new ProcessStartInfo(edge, "--app=" + Game + " --no-first-run");
                si.UseShellExecute = false; si.CreateNoWindow = true;
                Process.Start(si);
            }
            else Process.Start(new ProcessStartInfo(Game) { UseShellExecute = true });
        }

        /// <summary>
        /// Returns true only when an installer has been started; a false result or an exception
        /// makes Main open the game.
        /// </summary>
        static bool Update()
        {
            // A missing, disabled or hostile update service must never affect the browser fallback.
            Release r;
            using (var response = (HttpWebResponse)Request(Feed).GetResponse())
            {
                // An unknown length of -1 passes this check, so the read loop below enforces the
                // limit.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 16384) return false;
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    // StreamReader is not guaranteed to fill the caller's buffer in one call.
                    char[] buffer = new char[16385];
                    int count = 0, read;
                    while (count < buffer.Length && (read = reader.Read(buffer, count, buffer.Length - count)) > 0) count += read;
                    if (count > 16384) return false;
                    r = new JavaScriptSerializer().Deserialize<Release>(new string(buffer, 0, count));
                }
            }
            // The short-circuit order means the dialog appears only for a valid feed whose version
            // is newer, such as 1.0.10 against 1.0.0; an equal or older version returns false
            // silently.
            if (!Valid(r) || new Version(r.version) <= new Version(Version) || MessageBox.Show("มีตัวเปิดเกม Elderen รุ่น " + r.version + "\nต้องการดาวน์โหลดและติดตั้งตอนนี้หรือไม่?\n\nแพตช์เกมทั่วไปอัปเดตเองโดยไม่ต้องติดตั้งใหม่",
                "Elderen Online", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return false;
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elderen Online", "updates");
            // The GUID name keeps concurrent runs apart, and CreateNew below fails rather than
            // overwrite an existing file.
            Directory.CreateDirectory(dir); string tmp = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".part"), final = Path.ChangeExtension(tmp, ".exe");
            try
            {
                using (var response = (HttpWebResponse)Request(r.url).GetResponse())
                {
                    // The declared length must equal the signed size, so an unknown length of -1
                    // also fails.
                    if (response.StatusCode != HttpStatusCode.OK || response.ContentLength != r.size) throw new IOException("Update size mismatch");
                    using (var input = response.GetResponseStream()) using (var output = new FileStream(tmp, FileMode.CreateNew))
                    {
                        var buffer = new byte[65536]; long total = 0; int n;
                        // Stops as soon as the running total passes the signed size instead of
                        // writing the excess to disk.
                        while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { total += n; if (total > r.size) throw new IOException("Update too large"); output.Write(buffer, 0, n); }
                        if (total != r.size) throw new IOException("Incomplete update");
                    }
                }
                // The hash is formatted as lowercase hex without dashes to match the validated
                // sha256 text.
                using (var sha = SHA256.Create()) using (var input = File.OpenRead(tmp))
                    if (BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant() != r.sha256) throw new IOException("Update verification failed");
                // After the move the .part path no longer exists, so the finally block removes the
                // partial file only when a step above threw.
                File.Move(tmp, final); Process.Start(new ProcessStartInfo(final) { UseShellExecute = true }); return true;
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // --verify-manifest needs a file path and exits 0 for a valid manifest, or 2 when it
            // is invalid or cannot be read or parsed.
            if (args.Length > 0 && args[0] == "--version") { Console.WriteLine(Version); return 0; }
            if (args.Length > 1 && args[0] == "--verify-manifest")
            {
                try
                {
                    bool ok = Valid(new JavaScriptSerializer().Deserialize<Release>(File.ReadAllText(args[1])));
                    Console.WriteLine(ok ? "VALID" : "INVALID"); return ok ? 0 : 2;
                }
                catch { return 2; }
            }
            if (args.Length > 0 && args[0] == "--resolve-browser") { Console.WriteLine(Edge() ?? "system-browser"); return 0; }
            // Restricts requests to TLS 1.2 before any update traffic starts.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            try { if (Update()) return 0; }
            catch { /* update errors intentionally fall back to the game */ }
            // Exit code 1 is returned only when even opening the game fails.
            try { OpenGame(); return 0; }
            catch { MessageBox.Show("เปิดเกมไม่ได้ กรุณาลองเข้า " + Game + " ผ่าน Microsoft Edge", "Elderen Online", MessageBoxButtons.OK, MessageBoxIcon.Information); return 1; }
        }
    }
}
