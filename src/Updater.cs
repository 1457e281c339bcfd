using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace VelteRo
{
    /// <summary>
    /// Сверка папки игры со списком файлов выпуска и догрузка недостающего: сначала у других
    /// лаунчеров (пиров), потом с сайта. Оборванное скачивание продолжается с места.
    /// </summary>
    internal class Updater
    {
        public Api Api;
        public string GameDir;
        public Action<string, double> Progress;   // текст или null, доля 0..1
        public Func<bool> Cancelled;
        public List<string> Peers = new List<string>();
        public Func<List<string>> RefreshPeers;
        public long PeerBytes;
        public static int StatPeerDown, StatServerDown;

        readonly HashSet<string> dropped = new HashSet<string>();
        int nextPeer;
        long total, done;

        static string VersionFile(string gameDir) { return Path.Combine(gameDir, ".veltero", "version.txt"); }

        /// <summary>Версия, которую поставил последний полный Run; null — не ставилась.</summary>
        public static string InstalledVersion(string gameDir)
        {
            string f = VersionFile(gameDir);
            return File.Exists(f) ? File.ReadAllText(f).Trim() : null;
        }

        /// <summary>Полный путь файла из списка («Binaries/Nurien.exe»); выход из папки игры — ошибка.</summary>
        public static string SafeFull(string gameDir, string rel)
        {
            string root = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, rel));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new BadPartException("Путь вне папки игры: " + rel);
            return full;
        }

        internal static string FileSha(string path)
        {
            using (var sha = SHA256.Create())
            using (var f = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        void Check() { if (Cancelled != null && Cancelled()) throw new OperationCanceledException(); }

        void Count(long n)
        {
            done += n;
            Progress(null, (double)done / Math.Max(1, total));
        }

        /// <summary>Приводит папку игры к списку файлов. Возвращает число скачанных файлов.</summary>
        public int Run(Manifest m, bool full)
        {
            bool hash = full || InstalledVersion(GameDir) != m.Version;
            var todo = new List<FileEntry>();
            Progress("Проверяю файлы…", 0);
            for (int i = 0; i < m.Files.Count; i++)
            {
                Check();
                FileEntry f = m.Files[i];
                var fi = new FileInfo(SafeFull(GameDir, f.Path));
                if (!fi.Exists || !f.Keep && (fi.Length != f.Size || hash && FileSha(fi.FullName) != f.Sha)) todo.Add(f);
                Progress(null, (double)(i + 1) / m.Files.Count);
            }

            // Мелкие файлы лежат в общих блоках: каждый блок качается один раз на все свои файлы.
            var items = todo.Where(f => f.Pack < 0).Select(f => new[] { f })
                .Concat(todo.Where(f => f.Pack >= 0).GroupBy(f => f.Pack).Select(g => g.ToArray())).ToList();
            total = items.Sum(it => it[0].Pack >= 0 ? m.Packs[it[0].Pack].Size : it[0].CSize > 0 ? it[0].CSize : it[0].Size);
            done = 0;
            for (int n = 0; n < items.Count; n++)
            {
                Check();
                FileEntry[] part = items[n];
                bool packed = part[0].Pack >= 0;
                string blob = packed ? m.Packs[part[0].Pack].Blob : part[0].Blob;
                Progress("Скачиваю " + (n + 1) + "/" + items.Count + ": " + (packed ? "мелкие файлы (" + part.Length + ")" : Path.GetFileName(part[0].Path)), (double)done / Math.Max(1, total));
                string tmp = packed ? Path.Combine(GameDir, ".veltero", blob + ".veltero-new")
                    : SafeFull(GameDir, part[0].Path) + (part[0].CSize > 0 ? ".gz" : "") + ".veltero-new";
                Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                Get(blob, tmp, () => part.Where(f => !Place(f, tmp, packed)).Select(f => f.Path).FirstOrDefault());
                File.Delete(tmp);
            }

            foreach (string d in m.Delete)
            {
                string p = SafeFull(GameDir, d);
                if (File.Exists(p)) { File.SetAttributes(p, FileAttributes.Normal); File.Delete(p); }
                else if (Directory.Exists(p)) Directory.Delete(p, true);
            }
            Directory.CreateDirectory(Path.Combine(GameDir, ".veltero"));
            File.WriteAllText(VersionFile(GameDir), m.Version ?? "");
            return todo.Count;
        }

        /// <summary>Качает blob в tmp: у пиров по очереди, затем с сайта. place раскладывает
        /// скачанное и возвращает путь файла, чьи байты не сошлись, или null.</summary>
        void Get(string blob, string tmp, Func<string> place)
        {
            for (;;)
            {
                if (Peers.Count == 0 && RefreshPeers != null) Peers = RefreshPeers().Where(p => !dropped.Contains(p)).ToList();
                if (Peers.Count == 0) break;
                string peer = Peers[nextPeer++ % Peers.Count];
                long got = 0;
                try
                {
                    new Api("http://" + peer).Download("/api/blob/" + blob, tmp, b => { got += b; Count(b); }, Cancelled);
                    if (place() == null) { PeerBytes += got; return; }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { }
                // Пир не отдал или отдал не то — больше его не спрашиваем.
                Count(-got);
                Interlocked.Increment(ref StatPeerDown);
                Peers.Remove(peer);
                dropped.Add(peer);
                File.Delete(tmp);
            }
            try { Api.Download("/api/blob/" + blob, tmp, Count, Cancelled); }
            catch (ApiException) { Interlocked.Increment(ref StatServerDown); throw; }
            string bad = place();
            if (bad != null) throw new BadPartException("Файл повреждён при скачивании: " + bad + ". Нажмите «Играть» ещё раз.");
        }

        /// <summary>Достаёт байты файла из скачанного (смещение в блоке, gzip) и ставит его на место,
        /// если SHA-256 сошёлся.</summary>
        bool Place(FileEntry f, string src, bool packed)
        {
            string target = SafeFull(GameDir, f.Path);
            string tmp = target + ".veltero-new";
            if (src != tmp)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (FileStream i = File.OpenRead(src))
                using (FileStream o = File.Create(tmp))
                {
                    Stream s = i;
                    if (packed)
                    {
                        i.Seek(f.Off, SeekOrigin.Begin);
                        s = new MemoryStream(new BinaryReader(i).ReadBytes((int)(f.CSize > 0 ? f.CSize : f.Size)));
                    }
                    if (f.CSize > 0) s = new GZipStream(s, CompressionMode.Decompress);
                    s.CopyTo(o);
                }
            }
            if (FileSha(tmp) != f.Sha) { File.Delete(tmp); return false; }
            if (File.Exists(target)) { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
            File.Move(tmp, target);
            return true;
        }
    }
}
