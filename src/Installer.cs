using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VelteRo
{
    /// <summary>
    /// Копирование игры в новую папку, выбор языка и удаление лаунчера.
    /// </summary>
    static class Installer
    {
        public const string ExeRel = @"Binaries\Nurien.exe";
        public const string LauncherName = "VelteRoLauncher.exe";
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ClubVelteRo";

        /// <summary>Корневые папки игры, которые входят в копию.</summary>
        public static readonly string[] Roots = { "Binaries", "BinariesX64", "Engine", "NurienGame" };

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string existing, string target, int flags);
        const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;

        /* ---------------- проверки ---------------- */

        /// <summary>Папка с игрой: есть Binaries\Nurien.exe.</summary>
        public static bool IsGame(string dir)
        {
            return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, ExeRel));
        }

        /// <summary>
        /// Full path with exactly one trailing separator, so prefix tests compare whole folder
        /// names: "C:\Game\" is not a prefix of "C:\Game2\".
        /// </summary>
        static string Norm(string p) { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; }

        /// <summary>Что можно, а что нельзя. null = ОК.</summary>
        public static string Validate(string src, string dst)
        {
            if (string.IsNullOrEmpty(src) || !IsGame(src))
                return "В папке оригинала нет Binaries\\Nurien.exe. Укажите папку, где установлен Club VelteRo.";
            if (string.IsNullOrEmpty(dst))
                return "Укажите новую папку для игры.";
            string a, b;
            try { a = Norm(src); b = Norm(dst); } catch (Exception) { return "Неверный путь."; }
            if (a.Equals(b, StringComparison.OrdinalIgnoreCase))
                return "Новая папка должна отличаться от оригинала.";
            // Either folder inside the other would make the copy read its own output or overwrite
            // its source.
            if (b.StartsWith(a, StringComparison.OrdinalIgnoreCase))
                return "Новая папка не может лежать внутри оригинала.";
            if (a.StartsWith(b, StringComparison.OrdinalIgnoreCase))
                return "Оригинал не может лежать внутри новой папки.";
            // A non-empty target is allowed only when it already holds a game or an earlier copy
            // (marked by .veltero), so an interrupted copy can be resumed.
            if (Directory.Exists(dst) && Directory.EnumerateFileSystemEntries(dst).Any() && !IsGame(dst) && !Directory.Exists(Path.Combine(dst, ".veltero")))
                return "Новая папка не пустая. Выберите пустую папку (или прежнюю папку установки, чтобы докопировать).";
            return null;
        }

        /* ---------------- состав ---------------- */

        /// <summary>Служебные файлы, не часть игры: логи, дампы памяти, временные.</summary>
        public static bool Skip(string rel)
        {
            string p = rel.Replace('/', '\\');
            string name = Path.GetFileName(p).ToLowerInvariant();
            string ext = Path.GetExtension(name);
            // Extension is taken from the lower-cased name, so ".LOG" matches too; ".veltero-new" is
            // the copy's own temporary suffix and must never be listed as a game file.
            if (ext == ".log" || ext == ".erl" || ext == ".erv" || ext == ".dmp" || ext == ".orig" || ext == ".veltero-new") return true;
            // Contains, not an extension test, so "x.bak", "x.bak1" and "x.bak.ini" are all
            // skipped.
            if (name.Contains(".bak")) return true;
            if (name == "thumbs.db" || name == "desktop.ini") return true;
            if (p.StartsWith(@"NurienGame\Logs\", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Состав копии: файлы корневых папок оригинала без служебных.</summary>
        public static List<string> ListFiles(string src)
        {
            var files = new List<string>();
            foreach (string root in Roots)
            {
                string dir = Path.Combine(src, root);
                if (!Directory.Exists(dir)) continue;
                foreach (string full in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    // Relative path under src, e.g. "C:\Game\" and "C:\Game\Binaries\a.dll" give
                    // "Binaries\a.dll"; trimming first keeps the cut correct whether or not src
                    // ends with a separator.
                    string rel = full.Substring(src.TrimEnd(Path.DirectorySeparatorChar).Length + 1);
                    if (!Skip(rel)) files.Add(rel);
                }
            }
            return files;
        }

        /* ---------------- копия ---------------- */

        /// <summary>Что в копии НЕ затирать, если уже есть: GameGuard,
        /// пользовательские настройки NurienUserConfig.ini и VelteRo.ini.</summary>
        public static bool KeepIfPresent(string rel)
        {
            string p = rel.Replace('/', '\\');
            return p.StartsWith(@"Binaries\GameGuard\", StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(@"BinariesX64\GameGuard\", StringComparison.OrdinalIgnoreCase)
                || p.Equals(@"NurienGame\Config\NurienUserConfig.ini", StringComparison.OrdinalIgnoreCase)
                || p.Equals(@"Binaries\VelteRo.ini", StringComparison.OrdinalIgnoreCase);
        }

        static bool Same(FileInfo a, FileInfo b)
        {
            // Under Mono a copy's write time is set to the microsecond only (10 ticks).
            return b.Exists && a.Length == b.Length && Math.Abs((a.LastWriteTimeUtc - b.LastWriteTimeUtc).Ticks) < 10;
        }

        static string Gb(long n) { return (n / 1073741824.0).ToString("0.0", Invariant) + " ГБ"; }
        static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>Копирует игру в dst; файлы с тем же размером и временем изменения
        /// пропускаются. Возвращает число скопированных файлов.
        /// progress(сообщение, доля 0..1), cancelled() — отмена.</summary>
        public static int Copy(string src, string dst, Action<string, double> progress, Func<bool> cancelled)
        {
            string err = Validate(src, dst);
            if (err != null) throw new ApiException(err, 0);
            src = Path.GetFullPath(src).TrimEnd('\\');
            dst = Path.GetFullPath(dst).TrimEnd('\\');

            progress("Составляю список файлов оригинала…", 0);
            var files = ListFiles(src);
            var todo = new List<Tuple<string, FileInfo>>();
            long bytes = 0;
            foreach (string rel in files)
            {
                var s = new FileInfo(Path.Combine(src, rel));
                var d = new FileInfo(Path.Combine(dst, rel));
                // Files with the same size and UTC write time are treated as unchanged; this
                // relies on the copy loop below restoring the source time after each copy.
                if (Same(s, d)) continue;
                // Existing GameGuard files and user settings in the copy are kept even when they
                // differ from the original.
                if (d.Exists && KeepIfPresent(rel)) continue;
                todo.Add(Tuple.Create(rel, s));
                bytes += s.Length;
            }

            // The marker folder is created before copying, so a copy interrupted partway still
            // passes Validate on the next run.
            Directory.CreateDirectory(Path.Combine(dst, ".veltero"));

            try
            {
                long free = new DriveInfo(Path.GetPathRoot(dst)).AvailableFreeSpace;
                // Requires 1 GiB of headroom on top of the bytes to copy, e.g. 5 GiB pending needs
                // 6.0 ГБ free.
                if (free < bytes + (1 << 30))
                    throw new ApiException("Мало места на диске " + Path.GetPathRoot(dst) + ": нужно " + Gb(bytes + (1 << 30)) + ", свободно " + Gb(free) + ".", 0);
            }
            catch (ArgumentException) { } // сетевой путь без метаданных диска

            long copied = 0;
            int done = 0;
            var buf = new byte[1 << 20];
            foreach (var it in todo)
            {
                if (cancelled()) throw new OperationCanceledException();
                done++;
                string rel = it.Item1;
                FileInfo s = it.Item2;
                string target = Path.Combine(dst, rel);
                // Math.Max keeps the fraction defined when nothing is left to copy (bytes = 0).
                progress("Копирую " + done + "/" + todo.Count + " (" + Gb(copied) + " из " + Gb(bytes) + "): " + Path.GetFileName(rel), (double)copied / Math.Max(1, bytes));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Data goes to a side file first and replaces the target only when complete, so an
                // aborted copy never leaves a truncated game file under its real name.
                string tmp = target + ".veltero-new";
                using (var i = new FileStream(s.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16))
                using (var o = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                {
                    int n;
                    while ((n = i.Read(buf, 0, buf.Length)) > 0)
                    {
                        // The output stream must be closed before the partial file can be deleted.
                        if (cancelled()) { o.Close(); File.Delete(tmp); throw new OperationCanceledException(); }
                        o.Write(buf, 0, n);
                        copied += n;
                        progress(null, (double)copied / Math.Max(1, bytes));
                    }
                }
                // Clearing attributes first lets a read-only target be deleted; File.Move fails if
                // the target still exists.
                if (File.Exists(target)) { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
                File.Move(tmp, target);
                File.SetLastWriteTimeUtc(target, s.LastWriteTimeUtc);
            }

            ForceLanguage(dst, Settings.Load().Language);
            try
            {
                Directory.CreateDirectory(Path.Combine(dst, ".veltero"));
                var rec = new Dictionary<string, object>();
                rec["source"] = src;
                rec["installed_at"] = DateTime.UtcNow.ToString("o");
                // Records the size of the whole file list, not only the files copied on this run.
                rec["files"] = files.Count;
                File.WriteAllText(Path.Combine(dst, ".veltero", "install.json"), J.S.Serialize(rec), Encoding.UTF8);
            }
            catch (Exception) { }
            progress("Игра скопирована: " + dst, 1);
            // Number of files actually copied; 0 when everything was already up to date.
            return todo.Count;
        }

        /* ---------------- язык: NurienUserConfig.ini ---------------- */

        /// <summary>Выбор языка из лаунчера: CurrentLanguage=XXX в NurienUserConfig.ini.</summary>
        public static readonly string[][] Languages =
        {   // код, папка Localization, название
            new[] { "RUS", "RUS", "Русский" },
            new[] { "INT", "ENG", "English" },
            new[] { "JPN", "JPN", "日本語" },
            new[] { "TWN", "TWN", "繁體中文" },
            new[] { "CHI", "CHI", "中文" },
            new[] { "THA", "THA", "ไทย" },
            new[] { "TRK", "TRK", "Türkçe" },
        };

        public static string LanguageName(string code)
        {
            foreach (var l in Languages) if (l[0] == code) return l[2];
            // Unknown codes fall back to the first entry's name.
            return Languages[0][2];
        }

        /// <summary>Записывает язык в NurienUserConfig.ini копии (вызывается до запуска игры),
        /// сохраняя кодировку файла. Возвращает true, если файл изменён.</summary>
        public static bool ForceLanguage(string gameDir, string code = "RUS")
        {
            string folder = null;
            foreach (var l in Languages) if (l[0] == code) folder = l[1];
            string loc = Path.Combine(gameDir, "Binaries", "table", "Localization");
            // A code without its Localization folder in this install falls back to RUS.
            if (folder == null || !Directory.Exists(Path.Combine(loc, folder))) { code = "RUS"; folder = "RUS"; }
            string ini = Path.Combine(gameDir, "NurienGame", "Config", "NurienUserConfig.ini");
            // Returns false without writing when the config is missing or even the RUS folder is
            // absent.
            if (!File.Exists(ini) || !Directory.Exists(Path.Combine(loc, folder))) return false;
            try
            {
                Encoding enc; string text;
                // Detects a BOM if present and otherwise reads in the system ANSI code page; the
                // detected encoding is reused on write so the file keeps its encoding.
                using (var r = new StreamReader(ini, Encoding.Default, true)) { text = r.ReadToEnd(); enc = r.CurrentEncoding; }
                // Splits on '\n' only and keeps each '\r', so CRLF and LF endings both survive the
                // rewrite.
                var lines = text.Split(new[] { '\n' });
                bool changed = false, found = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    string t = lines[i].TrimEnd('\r');
                    if (t.TrimStart().StartsWith("CurrentLanguage=", StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        // Every CurrentLanguage line is rewritten, not just the first.
                        if (!t.Trim().Equals("CurrentLanguage=" + code, StringComparison.OrdinalIgnoreCase))
                        { lines[i] = "CurrentLanguage=" + code + (lines[i].EndsWith("\r") ? "\r" : ""); changed = true; }
                    }
                }
                if (!found)
                {
                    var l = new List<string>(lines);
                    int sec = l.FindIndex(x => x.Trim().Equals("[VelteRoGame.UserConfig]", StringComparison.OrdinalIgnoreCase));
                    // Without the section the key is not added and the file stays as it is.
                    if (sec < 0) return false;
                    l.Insert(sec + 1, "CurrentLanguage=" + code + (l[sec].EndsWith("\r") ? "\r" : ""));
                    lines = l.ToArray(); changed = true;
                }
                if (!changed) return false;
                // The config may be read-only; the write would fail otherwise.
                File.SetAttributes(ini, FileAttributes.Normal);
                File.WriteAllText(ini, string.Join("\n", lines), enc);
                return true;
            }
            catch (Exception) { return false; }
        }

        /* ---------------- папка лаунчера ---------------- */

        public static string InstallDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Club VelteRo"); } }

        /// <summary>Лаунчер запущен из постоянной папки установки.</summary>
        public static bool Installed()
        {
            try { return Norm(Path.GetDirectoryName(Self.ExePath)).Equals(Norm(InstallDir), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        /// <summary>Удаляет ярлыки, регистрацию протокола и запись в «Программы и компоненты», а также папку лаунчера.
        /// Занятые файлы (например, работающий exe) удаляются при следующей загрузке Windows.</summary>
        public static void Uninstall(string gameDir)
        {
            string[] links = { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Club VelteRo.lnk"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Club VelteRo.lnk") };
            foreach (string l in links)
                try { if (File.Exists(l)) File.Delete(l); } catch (Exception) { }
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\veltero", false); } catch (Exception) { }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch (Exception) { }
            try
            {
                if (Directory.Exists(InstallDir))
                {
                    foreach (string f in Directory.GetFiles(InstallDir, "*", SearchOption.AllDirectories))
                        try { File.Delete(f); } catch (Exception) { MoveFileEx(f, null, MOVEFILE_DELAY_UNTIL_REBOOT); }
                    // With a null target MoveFileEx queues deletion; a folder is only removed at
                    // reboot if it is empty by then.
                    try { Directory.Delete(InstallDir, true); } catch (Exception) { MoveFileEx(InstallDir, null, MOVEFILE_DELAY_UNTIL_REBOOT); }
                }
            }
            catch (Exception) { }
        }
    }
}
