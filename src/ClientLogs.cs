/*
 * Finds the client's Launch*.log files, picks those not yet sent, and uploads each one
 * gzip-compressed, then posts a separate report of the whole inspection. LogDirs collects
 * candidate folders from the game folder, the folders of running client processes, their
 * VirtualStore copies and a documents subfolder. Send skips files that are empty, still being
 * written, or whose fingerprint is already in a registry text file. Oversized files are cut to
 * their tail, and each successful upload appends its fingerprint to the registry. Gate serializes
 * whole Send runs, including the background ones started by SendAsync and AfterExit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace VelteRo
{
    /// <summary>Журналы клиентской игры Launch*.log: сжатыми уходят на сервер после
    /// запуска игры и после её выхода, вместе с отчётом об осмотре.</summary>
    internal static class ClientLogs
    {
        /// <summary>
        /// Held for the full scan and upload in Send, so two sends never overlap and never read and
        /// append the registry at the same time.
        /// </summary>
        static readonly object Gate = new object();
        const long MaxRaw = 150L * 1024 * 1024;     // длиннее — только хвост
        /// <summary>
        /// Number of bytes read from the end of files longer than MaxRaw.
        /// </summary>
        const long TailRaw = 16L * 1024 * 1024;
        const long TailSmall = 4L * 1024 * 1024;
        /// <summary>
        /// If the full data still compresses to more than MaxGz, only its last TailSmall raw bytes
        /// are compressed; a result still above MaxGz is skipped.
        /// </summary>
        const long MaxGz = 11L * 1024 * 1024;
        const int FreshSec = 120;                   // моложе — может ещё писаться играющим клиентом

        /// <summary>
        /// The environment variable, when set, replaces the default registry file under AppData;
        /// the file holds one fingerprint per line.
        /// </summary>
        static string Registry
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("VELTERO_SENTLOGS");
                if (!string.IsNullOrEmpty(env)) return env;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "MelreRen", "sentlogs.txt");
            }
        }

        /// <summary>Фоновая отправка после запуска клиента.</summary>
        public static void SendAsync(Api api, string gameDir, string stage)
        {
            // Nothing is sent without a token, and the background thread swallows every exception
            // and does not keep the process alive.
            if (api == null || string.IsNullOrEmpty(api.Token)) return;
            new Thread(delegate()
            {
                try { Send(api, gameDir, stage); } catch { }
            }) { IsBackground = true }.Start();
        }

        static string Norm(string dir)
        {
            // A bare drive such as "D:" gets a backslash first, because GetFullPath of "D:"
            // resolves to the current directory on that drive.
            string n = Path.GetFullPath(dir.EndsWith(":") ? dir + "\\" : dir);
            // корень диска сохраняет завершающий «\»
            string root = Path.GetPathRoot(n);
            // Example: "D:\Games\" becomes "D:\Games", while "D:\" stays as is because it equals
            // its root.
            if (n.Length > root.Length) n = n.TrimEnd('\\');
            return n;
        }
        static void AddDir(List<string> dirs, string d)
        {
            // Invalid paths make Norm throw and are skipped; duplicates are dropped ignoring case.
            try { d = Norm(d); if (!dirs.Any(x => string.Equals(x, d, StringComparison.OrdinalIgnoreCase))) dirs.Add(d); }
            catch { }
        }

        // Любой подкаталог Logs с журналами Launch*.log (до глубины depth).
        static void FindLogs(List<string> dirs, string top, int depth)
        {
            // Depth counts down per level: a call with depth 2 examines the children of top and
            // the next two levels below them, and the call at -1 returns at once.
            if (depth < 0 || string.IsNullOrEmpty(top) || !Directory.Exists(top)) return;
            string[] subs;
            try { subs = Directory.GetDirectories(top); } catch { return; }
            foreach (string sub in subs)
            {
                try
                {
                    // A Logs folder that holds logs is taken and not searched further; any other
                    // folder, including a Logs folder without logs, is searched one level deeper.
                    if (string.Equals(Path.GetFileName(sub), "Logs", StringComparison.OrdinalIgnoreCase) &&
                        Directory.GetFiles(sub, "Launch*.log").Length > 0) AddDir(dirs, sub);
                    else FindLogs(dirs, sub, depth - 1);
                }
                catch { }
            }
        }

        /// <summary>Кандидатные папки журналов: gameDir\NurienGame\Logs, парные в VirtualStore
        /// и найденные обходом корней клиента и папки My Games.</summary>
        public static List<string> LogDirs(string gameDir, IEnumerable<string> exes = null)
        {
            var dirs = new List<string>();
            var roots = new List<string>();                 // корни клиента: папка игры и папки запущенных процессов
            if (!string.IsNullOrEmpty(gameDir)) roots.Add(gameDir);
            if (exes != null)
                foreach (string exe in exes)
                    try { if (!string.IsNullOrEmpty(exe) && !exe.StartsWith("?")) roots.Add(Path.GetDirectoryName(Path.GetDirectoryName(exe))); }
                    catch { }
            string vs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VirtualStore");
            foreach (string r in roots)
            {
                string root;
                try { root = Norm(r); } catch { continue; }
                // Added whether or not it exists; Send records the existence of each folder in the
                // report.
                AddDir(dirs, Path.Combine(root, "NurienGame", "Logs"));
                string vr = Path.GetPathRoot(root);
                // Example: root "C:\Games\X" yields VirtualStore\Games\X\...\Logs; a drive root
                // itself has nothing to mirror and is skipped.
                if (!string.IsNullOrEmpty(vr) && root.Length > vr.Length)
                    AddDir(dirs, Path.Combine(vs, root.Substring(vr.Length), "NurienGame", "Logs"));
                if (Directory.Exists(Path.Combine(root, "NurienGame"))) FindLogs(dirs, Path.Combine(root, "NurienGame"), 2);
                if (Directory.Exists(Path.Combine(root, "Binaries"))) FindLogs(dirs, Path.Combine(root, "Binaries"), 2);
            }
            string docs = null;
            try { docs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "My Games"); }
            catch { }
            if (docs != null && Directory.Exists(docs))
                try
                {
                    foreach (string d in Directory.GetDirectories(docs))
                    {
                        string n = Path.GetFileName(d);
                        // Only subfolders whose names contain one of the two name fragments are
                        // searched, three levels deep.
                        if (n.IndexOf("Nurien", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            n.IndexOf("VelteRo", StringComparison.OrdinalIgnoreCase) >= 0) FindLogs(dirs, d, 3);
                    }
                }
                catch { }
            return dirs;
        }

        /// <summary>Чтение файла с позиции from, не мешая пишущему клиенту.</summary>
        static byte[] ReadRange(string f, long from)
        {
            // The share flags allow opening a file that the client still has open for writing or
            // deletion.
            using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var mem = new MemoryStream())
            {
                // Reading runs to the current end of file, so a file that grew after it was
                // measured yields more bytes than expected.
                if (from > 0) fs.Seek(from, SeekOrigin.Begin);
                fs.CopyTo(mem);
                return mem.ToArray();
            }
        }

        static byte[] Tail(byte[] data, long n)
        {
            // A short enough array is returned as is, without copying.
            if (data.Length <= n) return data;
            var t = new byte[n];
            Array.Copy(data, data.Length - n, t, 0, n);
            return t;
        }

        static byte[] Pack(byte[] data)
        {
            string txt = Encoding.UTF8.GetString(data);
            // Everything after the marker up to whitespace or a quote is masked before
            // compression; bytes that are not valid UTF-8 become replacement characters.
            txt = Regex.Replace(txt, "fromVLauncher::[^\\s\"]*", "fromVLauncher::***");
            using (var outMem = new MemoryStream())
            {
                // leaveOpen keeps outMem usable, and disposing the gzip stream writes its final
                // block before ToArray reads it.
                using (var g = new GZipStream(outMem, CompressionMode.Compress, true))
                {
                    byte[] b = Encoding.UTF8.GetBytes(txt);
                    g.Write(b, 0, b.Length);
                }
                return outMem.ToArray();
            }
        }

        // Сообщения об ошибках в отчёте обрезаются до 300 символов.
        static string Short(string s)
        {
            return s == null ? "" : (s.Length <= 300 ? s : s.Substring(0, 300));
        }

        /// <summary>Осмотр и отправка. Возвращает число отправленных файлов.</summary>
        public static int Send(Api api, string gameDir, string stage)
        {
            if (api == null || string.IsNullOrEmpty(api.Token)) return 0;
            var report = new Dictionary<string, object>();
            var dirs = new List<object>();
            var files = new List<object>();
            var errors = new List<string>();
            report["stage"] = stage ?? "";
            report["gameDir"] = gameDir ?? "";
            int sent = 0;
            lock (Gate)
            {
            try
            {
                // The report holds the first 12 characters of Self.Sha(); a failure only leaves
                // the field out.
                try { report["launcher"] = Self.Sha().Substring(0, 12); } catch { }

                var pst = new Dictionary<string, object>();
                // Exchange returns each counter and resets it to zero, so each report carries the
                // counts since the previous report.
                pst["peer_down"] = Interlocked.Exchange(ref Updater.StatPeerDown, 0);
                pst["server_down"] = Interlocked.Exchange(ref Updater.StatServerDown, 0);
                report["p2p"] = pst;

                report["os"] = Environment.OSVersion.VersionString;
                try { report["admin"] = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
                catch { }

                // Реестр уже отправленных журналов.
                var seen = new HashSet<string>();
                try
                {
                    if (File.Exists(Registry))
                        foreach (string ln in File.ReadAllLines(Registry)) seen.Add(ln.Trim());
                }
                catch (Exception ex) { errors.Add("registry: " + Short(ex.Message)); }
                report["registry"] = seen.Count;

                // Запущенные процессы клиента.
                var nur = new List<object>();
                foreach (Process pr in Process.GetProcessesByName("Nurien"))
                using (pr)
                {
                    var pd = new Dictionary<string, object>();
                    pd["pid"] = pr.Id;
                    // A path that cannot be read is stored as "? " plus the exception type, which
                    // LogDirs later ignores.
                    try { pd["path"] = pr.MainModule.FileName; } catch (Exception ex) { pd["path"] = "? " + ex.GetType().Name; }
                    try { pd["start"] = pr.StartTime.ToUniversalTime().ToString("s"); } catch { }
                    nur.Add(pd);
                }
                report["nurien"] = nur;
                bool gameRunning = nur.Count > 0;

                if (string.IsNullOrEmpty(gameDir)) errors.Add("папка игры не задана");
                else
                {
                    var probe = new Dictionary<string, object>();
                    try { probe["NurienGame"] = Directory.Exists(Path.Combine(Norm(gameDir), "NurienGame")); } catch { }
                    try { probe["Nurien.exe"] = File.Exists(Path.Combine(Norm(gameDir), "Binaries", "Nurien.exe")); } catch { }
                    report["probe"] = probe;
                }
                // Collects every process path, including the "?" markers, as extra roots for
                // LogDirs.
                var exes = nur.Select(o => (string)((Dictionary<string, object>)o)["path"]).ToList();
                foreach (string dir in LogDirs(gameDir, exes))
                {
                    var dd = new Dictionary<string, object>();
                    dd["dir"] = dir;
                    dd["exists"] = Directory.Exists(dir);
                    dirs.Add(dd);
                    if (!Directory.Exists(dir)) continue;
                    string[] logs;
                    try { logs = Directory.GetFiles(dir, "Launch*.log"); }
                    catch (Exception ex) { errors.Add("list " + dir + ": " + Short(ex.Message)); continue; }
                    dd["count"] = logs.Length;
                    foreach (string f in logs)
                    {
                        var fd = new Dictionary<string, object>();
                        fd["file"] = f;
                        files.Add(fd);
                        try
                        {
                            var fi = new FileInfo(f);
                            fd["size"] = fi.Length;
                            fd["mtime"] = fi.LastWriteTimeUtc.ToString("s");
                            if (fi.Length == 0) { fd["status"] = "empty"; continue; }
                            // A recently written file is skipped only while a client process is
                            // running; once no process is running, it is sent regardless of age.
                            if (gameRunning && (DateTime.UtcNow - fi.LastWriteTimeUtc).TotalSeconds < FreshSec)
                            { fd["status"] = "game-writing"; continue; }
                            bool tail = fi.Length > MaxRaw;
                            string fp;
                            byte[] raw;
                            if (tail)
                            {
                                // For large files the fingerprint comes from name, size and write
                                // time, not content, so any growth or rewrite gives a new
                                // fingerprint.
                                fp = "tail:" + fi.Name + ":" + fi.Length + ":" + fi.LastWriteTimeUtc.Ticks;
                                if (seen.Contains(fp)) { fd["status"] = "already"; continue; }
                                raw = ReadRange(f, fi.Length - TailRaw);
                            }
                            else
                            {
                                raw = ReadRange(f, 0);
                                using (var sha = SHA256.Create())
                                    fp = BitConverter.ToString(sha.ComputeHash(raw)).Replace("-", "").ToLowerInvariant();
                                if (seen.Contains(fp)) { fd["status"] = "already"; continue; }
                            }
                            byte[] gz = Pack(raw);
                            // Example: a 100 MiB log that compresses to 12 MiB is over the limit,
                            // so its last 4 MiB are compressed instead and the file is marked as a
                            // tail.
                            if (gz.Length > MaxGz)
                            {
                                // сжатый журнал не влезает — отправляется его хвост
                                tail = true;
                                gz = Pack(Tail(raw, TailSmall));
                            }
                            if (gz.Length > MaxGz) { fd["status"] = "too-big-gz " + gz.Length; continue; }
                            string name = tail ? Path.GetFileNameWithoutExtension(f) + "_tail.log" : Path.GetFileName(f);
                            // Write time as whole seconds since the Unix epoch, sent in the upload
                            // header.
                            long mtime = (long)(fi.LastWriteTimeUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                            // A failed upload throws into the per-file catch, so the fingerprint
                            // is not recorded and the file is tried again on the next Send.
                            api.Upload("/api/clientlog", gz, name, mtime);
                            seen.Add(fp);
                            try
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(Registry));
                                // Recorded only after a successful upload; if this write fails,
                                // the file stays known only for the rest of this call.
                                File.AppendAllText(Registry, fp + "\r\n");
                            }
                            catch (Exception ex) { errors.Add("registry write: " + Short(ex.Message)); }
                            fd["status"] = tail ? "sent-tail" : "sent";
                            sent++;
                        }
                        catch (Exception ex) { fd["status"] = "error " + ex.GetType().Name + ": " + Short(ex.Message); }
                    }
                }
            }
            catch (Exception ex) { errors.Add(ex.GetType().Name + ": " + Short(ex.Message)); }
            }
            // The report is assembled and posted outside the lock, even when the scan itself
            // threw.
            report["dirs"] = dirs;
            report["files"] = files;
            report["errors"] = errors;
            report["sent"] = sent;
            // отчёт об осмотре уходит отдельно
            try { api.Call("/api/clientlogreport", report); }
            catch { }
            return sent;
        }

        /// <summary>После выхода клиента — пауза на запись журнала, затем отправка.</summary>
        public static void AfterExit(Process p, Api api, string gameDir)
        {
            if (p == null) return;
            new Thread(delegate()
            {
                // The 3 s pause comes before the scan; any failure, including in WaitForExit, is
                // swallowed.
                try { p.WaitForExit(); Thread.Sleep(3000); Send(api, gameDir, "exit"); }
                catch { }
            }) { IsBackground = true }.Start();
        }
    }
}
