/*
 * Starts the launcher and persists its settings. Main sets process-wide HTTP defaults, hands --cli
 * and --uninstall to their handlers, and then allows one window per user session through a named
 * mutex. A second start only sets the first instance's play or show event and exits. J wraps one
 * shared JavaScriptSerializer with lookups that return null, 0, false or an empty list for missing
 * keys. Settings loads and saves a JSON file under AppData and keeps the login token encrypted
 * with DPAPI as a base64 blob.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace VelteRo
{
    internal static class Program
    {
        public const string MutexName = "MelreRen.Single";
        public const string PlayEvent = "MelreRen.Play";
        public const string ShowEvent = "MelreRen.Show";
        public const string DefaultSite = "https://site.example";

        [STAThread]
        private static int Main(string[] args)
        {
            // Flags combine, so both TLS 1.0 and TLS 1.2 remain allowed for every request in the
            // process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 32;
            // Without this, POST requests first send Expect: 100-continue and wait for the
            // server's answer before sending the body.
            ServicePointManager.Expect100Continue = false;

            // The CLI path returns its own exit code and skips the single-instance check.
            if (args.Length >= 1 && args[0] == "--cli")
                return Cli.Run(args);

            if (args.Length >= 1 && args[0] == "--uninstall")
            {
                var settings = Settings.Load();
                bool hasGame = !string.IsNullOrEmpty(settings.GameDir);
                string ask = "Удалить лаунчер Club VelteRo?"
                           + (hasGame ? "\n\nПапка игры останется: " + settings.GameDir + "\nЕё можно удалить вручную." : "");
                // Declining returns 1 and leaves everything in place; the game folder is only
                // named in the prompt and is not passed to deletion by this code.
                if (MessageBox.Show(ask, "Club VelteRo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return 1;
                Installer.Uninstall(settings.GameDir);
                return 0;
            }

            // Runs on every normal start, including a second instance that exits right after
            // signalling.
            Self.CleanupOld();

            // Any argument starting with the URL scheme prefix turns this start into a play
            // request.
            bool play = args.Any(a => a.StartsWith("veltero:", StringComparison.OrdinalIgnoreCase));

            bool created;
            using (var mutex = new Mutex(true, MutexName, out created))
            {
                // created is false when another process already owns the mutex, so this start only
                // forwards its request.
                if (!created)
                {
                    Signal(play ? PlayEvent : ShowEvent);
                    return 0;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(play));

                // Release can throw if the mutex is no longer owned by this thread; the error is
                // ignored because the process is exiting anyway.
                try { mutex.ReleaseMutex(); } catch { }
            }
            return 0;
        }

        private static void Signal(string name)
        {
            try
            {
                // OpenExisting throws when the first instance has not yet created the event; the
                // signal is then lost and the exit code stays 0.
                using (var ev = EventWaitHandle.OpenExisting(name))
                    ev.Set();
            }
            catch { }
        }
    }

    internal static class J
    {
        /// <summary>
        /// Shared by every caller; MaxJsonLength raised to int.MaxValue lets large replies
        /// deserialize.
        /// </summary>
        public static readonly JavaScriptSerializer S = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };

        public static Dictionary<string, object> Parse(string text)
        {
            return S.Deserialize<Dictionary<string, object>>(text);
        }

        public static string Str(IDictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return null;
            // Non-string values are formatted with the invariant culture, e.g. the number 1.5
            // becomes "1.5".
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static long Long(IDictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            // Missing or null keys give 0; numeric strings are parsed, e.g. "12" becomes 12.
            return Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        public static bool Bool(IDictionary<string, object> d, string k)
        {
            object v;
            // Only a real boolean true counts; the string "true" gives false.
            return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v;
        }

        public static Dictionary<string, object> Obj(IDictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v)) return null;
            return v as Dictionary<string, object>;
        }

        public static List<object> Arr(IDictionary<string, object> d, string k)
        {
            object v;
            var list = new List<object>();
            if (d == null || !d.TryGetValue(k, out v) || v == null) return list;
            var en = v as System.Collections.IEnumerable;
            // Strings are excluded because a string is itself an enumerable of characters.
            if (en != null && !(v is string))
                foreach (var o in en) list.Add(o);
            return list;
        }
    }

    internal class Settings
    {
        public string Site;
        public string GameDir;
        public string Login;
        public string TokenBlob;
        public bool CloseOnPlay = true;
        public string Language = "RUS";
        public bool Seed;
        public const bool SeedingAllowed = false;
        public int SeedPort = 46610;
        public string SeedId;
        public double SeedMaxMBps;
        public double SeedGameMBps = 3;
        public int SeedRev;
        public const int SeedRevNow = 2;
        public static bool NoSave;

        /// <summary>
        /// The same entropy bytes must be supplied to Unprotect, or decryption fails.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MelreRen.token.v1");

        private static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelreRen"); }
        }
        private static string FilePath
        {
            get { return Path.Combine(Dir, "settings.json"); }
        }

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (File.Exists(FilePath))
                {
                    var d = J.Parse(File.ReadAllText(FilePath, Encoding.UTF8));
                    s.Site = J.Str(d, "site");
                    s.GameDir = J.Str(d, "gameDir");
                    s.Login = J.Str(d, "login");
                    s.TokenBlob = J.Str(d, "token");
                    // The key is checked first so that the default true survives when closeOnPlay
                    // is absent.
                    if (d.ContainsKey("closeOnPlay")) s.CloseOnPlay = J.Bool(d, "closeOnPlay");
                    if (!string.IsNullOrEmpty(J.Str(d, "language"))) s.Language = J.Str(d, "language");
                    if (d.ContainsKey("seed")) s.Seed = J.Bool(d, "seed");
                    long sp = J.Long(d, "seedPort");
                    // Ports outside 1024–65535, or a missing key read as 0, keep the default
                    // 46610.
                    if (sp >= 1024 && sp <= 65535) s.SeedPort = (int)sp;
                    s.SeedId = J.Str(d, "seedId");
                    object om, og;
                    if (d.TryGetValue("seedGameMBps", out og) && og != null)
                        try { s.SeedGameMBps = Math.Max(0, Convert.ToDouble(og, CultureInfo.InvariantCulture)); } catch { }
                    if (d.TryGetValue("seedMaxMBps", out om) && om != null)
                        try { s.SeedMaxMBps = Math.Max(0, Convert.ToDouble(om, CultureInfo.InvariantCulture)); } catch { }
                    s.SeedRev = (int)J.Long(d, "seedRev");
                }
            }
            catch { }
            // A stored true seed flag is reset and written back at once, so Load always returns
            // Seed as false.
            if (s.Seed) { s.Seed = false; s.Save(); }
            // launcher.json рядом с лаунчером перебивает сохранённый адрес сайта.
            try
            {
                // A launcher.json next to the executable takes precedence over the saved site; an
                // empty or unreadable file leaves the saved value.
                string sitePath = Path.Combine(Path.GetDirectoryName(Self.ExePath), "launcher.json");
                if (File.Exists(sitePath))
                {
                    string ss = J.Str(J.Parse(File.ReadAllText(sitePath, Encoding.UTF8)), "site");
                    if (!string.IsNullOrEmpty(ss)) s.Site = ss;
                }
            }
            catch { }
            // The default site is used when neither file supplies one.
            if (string.IsNullOrEmpty(s.Site)) s.Site = Program.DefaultSite;
            return s;
        }

        public void Save()
        {
            // With NoSave set, nothing is written; write failures are also ignored.
            if (NoSave) return;
            try
            {
                Directory.CreateDirectory(Dir);
                var d = new Dictionary<string, object>();
                d["site"] = Site;
                d["gameDir"] = GameDir;
                d["login"] = Login;
                d["token"] = TokenBlob;
                d["closeOnPlay"] = CloseOnPlay;
                d["language"] = Language;
                d["seed"] = Seed;
                d["seedPort"] = SeedPort;
                d["seedId"] = SeedId;
                d["seedMaxMBps"] = SeedMaxMBps;
                d["seedGameMBps"] = SeedGameMBps;
                d["seedRev"] = SeedRev;
                File.WriteAllText(FilePath, J.S.Serialize(d), Encoding.UTF8);
            }
            catch { }
        }

        public string GetToken()
        {
            if (string.IsNullOrEmpty(TokenBlob)) return null;
            try
            {
                byte[] enc = Convert.FromBase64String(TokenBlob);
                // CurrentUser scope ties the blob to the Windows account, so a settings file
                // copied from another account decrypts to nothing and null is returned.
                byte[] raw = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(raw);
            }
            catch { return null; }
        }

        public void SetToken(string token)
        {
            // An empty token clears the blob; the file changes only after a later Save.
            if (string.IsNullOrEmpty(token))
            {
                TokenBlob = null;
                return;
            }
            byte[] raw = Encoding.UTF8.GetBytes(token);
            byte[] enc = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
            TokenBlob = Convert.ToBase64String(enc);
        }
    }
}
