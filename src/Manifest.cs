/*
 * Builds a Manifest from an already-parsed dictionary, filling defaults for missing mode, exe and
 * notes. The packs list is read before files, because each file's pack index is checked against
 * it. Delete paths are collected last.
 */
using System;
using System.Collections.Generic;

namespace VelteRo
{
    class FileEntry
    {
        public string Path;
        public string Sha;   // SHA-256 файла
        public string Blob;  // что скачивать
        public long Size, CSize;
        public bool Keep;
        public long Off;     // смещение блока в общем файле
        /// <summary>
        /// -1 means the file is not inside a shared pack.
        /// </summary>
        public int Pack = -1; // индекс в Manifest.Packs, или -1
    }
    class PackEntry
    {
        public string Blob;  // общий файл
        public long Size;
    }

    class Manifest
    {
        public string Version, Mode, Exe, Notes;
        public List<FileEntry> Files = new List<FileEntry>();
        public List<string> Delete = new List<string>();
        public List<PackEntry> Packs = new List<PackEntry>();

        public static Manifest From(Dictionary<string, object> d)
        {
            Manifest m = new Manifest
            {
                Version = J.Str(d, "version"),
                Mode = J.Str(d, "mode") ?? "full",
                Exe = J.Str(d, "exe") ?? "Binaries/Nurien.exe",
                Notes = J.Str(d, "notes") ?? ""
            };
            // Packs must be filled before the files loop, since file pack indexes are checked
            // against Packs.Count.
            foreach (object po in J.Arr(d, "packs"))
            {
                Dictionary<string, object> p = po as Dictionary<string, object>;
                if (p != null) m.Packs.Add(new PackEntry { Blob = J.Str(p, "blob"), Size = J.Long(p, "size") });
            }
            foreach (object o in J.Arr(d, "files"))
            {
                Dictionary<string, object> f = o as Dictionary<string, object>;
                // Entries that are not objects are skipped silently.
                if (f == null) continue;
                FileEntry fe = new FileEntry
                {
                    Path = J.Str(f, "path"), Sha = (J.Str(f, "sha256") ?? "").ToLowerInvariant(),
                    Blob = J.Str(f, "blob"), Size = J.Long(f, "size"),
                    CSize = J.Long(f, "csize"), Keep = J.Bool(f, "keep")
                };
                // Both keys are required. With only one present, Pack stays -1 and Off stays 0.
                if (f.ContainsKey("pack") && f.ContainsKey("off"))
                {
                    fe.Pack = (int)J.Long(f, "pack");
                    fe.Off = J.Long(f, "off");
                    // Example: with 2 packs, a pack of 2 or -3 resets to -1, but Off keeps its
                    // read value.
                    if (fe.Pack < 0 || fe.Pack >= m.Packs.Count || string.IsNullOrEmpty(m.Packs[fe.Pack].Blob)) fe.Pack = -1;
                }
                m.Files.Add(fe);
            }
            // Null entries are dropped, and the rest are stored via ToString.
            foreach (object o in J.Arr(d, "delete")) if (o != null) m.Delete.Add(o.ToString());
            return m;
        }
    }
}
