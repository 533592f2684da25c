/*
 * Installs and removes a Vietnamese translation by rewriting the game's hash-indexed .dat archives
 * and a fixed region of its executable. AutoDetectGameDirectory and NormalizeGameDir locate a
 * folder that holds both the executable and catalog.dat, and InspectGameState classifies it.
 * ApplyPatch loads a verified PatchPayload through LoadPayload, backs up the originals when none
 * exist, and rebuilds each listed archive with ParseDat and BuildDat. It takes its input from the
 * backup whenever one exists, so a repeat run starts again from the originals.
 * RestoreOriginalEnglish copies the backup back over the game files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace ConflictDesertStormVietHoa
{
    internal static class PatchEngine
    {
        /// <summary>
        /// Resolved against the application's base directory; FindPatchDataFile also tries the bare
        /// file name next to the application.
        /// </summary>
        public const string PATCH_REL_PATH = @"data\viethoa_cds.vhp";
        public const string BACKUP_DIR_NAME = "VietHoa_Backup_Goc";
        
        public const string EXE_NAME = "DesertStorm.exe";
        /// <summary>
        /// Exact byte length required of the executable; both the Vietnamese check and the glyph
        /// write rely on fixed offsets that only hold for a file of this size.
        /// </summary>
        public const int EXPECTED_EXE_SIZE = 2696704;
        /// <summary>
        /// File offset where the payload's 1024 glyph-table bytes are written into the executable.
        /// </summary>
        public const int EXE_TABLE_SMALL_RAW = 1997032;

        /// <summary>
        /// Every .dat file starts with a table of contents this many bytes long, and blob data
        /// begins right after it.
        /// </summary>
        public const int DAT_TOC_SIZE = 0x8000;
        /// <summary>
        /// TOC entries are read and written only below this offset. 31200 + 0x620 = 0x8000, so the
        /// tail region fills the TOC exactly to its end.
        /// </summary>
        public const int DAT_TOC_TAIL_OFFSET = 31200;
        public const int DAT_TOC_TAIL_LEN = 0x620;

        /// <summary>
        /// Hash of the catalog.dat entry whose "imgf" blob is swapped for the payload's font image.
        /// </summary>
        public const uint HASH_CDSFONT_IMG = 0x2A0DEDEF;

        /// <summary>
        /// Each archive name is paired with the entry hashes whose SLOC blobs may be replaced in
        /// that file; entries with other hashes are copied unchanged.
        /// </summary>
        public static readonly KeyValuePair<string, uint[]>[] DAT_TARGETS = new KeyValuePair<string, uint[]>[]
        {
            new KeyValuePair<string, uint[]>("catalog.dat", new uint[] { 955835610u, 2459727482u, 2208568812u, 126008683u, 3822164756u }),
            new KeyValuePair<string, uint[]>("training1.dat", new uint[] { 3234323825u }),
            new KeyValuePair<string, uint[]>("training2.dat", new uint[] { 2551337091u }),
            new KeyValuePair<string, uint[]>("training3.dat", new uint[] { 143350239u }),
            new KeyValuePair<string, uint[]>("mission1.dat", new uint[] { 2015697479u }),
            new KeyValuePair<string, uint[]>("mission2.dat", new uint[] { 552638389u }),
            new KeyValuePair<string, uint[]>("mission3.dat", new uint[] { 2959711977u }),
            new KeyValuePair<string, uint[]>("mission4.dat", new uint[] { 211439948u }),
            new KeyValuePair<string, uint[]>("mission5a.dat", new uint[] { 2617464848u }),
            new KeyValuePair<string, uint[]>("mission5b.dat", new uint[] { 3161898879u }),
            new KeyValuePair<string, uint[]>("mission6.dat", new uint[] { 3302413794u }),
            new KeyValuePair<string, uint[]>("mission7.dat", new uint[] { 1414519998u }),
            new KeyValuePair<string, uint[]>("mission8.dat", new uint[] { 447689264u }),
            new KeyValuePair<string, uint[]>("mission9.dat", new uint[] { 2318809964u }),
            new KeyValuePair<string, uint[]>("mission10.dat", new uint[] { 1907707782u }),
            new KeyValuePair<string, uint[]>("mission11a.dat", new uint[] { 3777775322u }),
            new KeyValuePair<string, uint[]>("mission11b.dat", new uint[] { 2473096467u }),
            new KeyValuePair<string, uint[]>("mission12a.dat", new uint[] { 3120155432u }),
            new KeyValuePair<string, uint[]>("mission12b.dat", new uint[] { 1189447616u })
        };

        /// <summary>
        /// Decoded contents of the translation package, built only by LoadPayload after its SHA-256
        /// check passes.
        /// </summary>
        public sealed class PatchPayload
        {
            public byte[] ExeGlyphTables;
            public byte[] FontImgBytes;
            /// <summary>
            /// Hash and blob pairs that are appended to catalog.dat after any existing entries with
            /// the same hashes are dropped.
            /// </summary>
            public List<KeyValuePair<uint, byte[]>> NewFontPngs;
            /// <summary>
            /// Replacement SLOC blobs keyed by entry hash; if the package repeats a hash, the later
            /// blob wins.
            /// </summary>
            public Dictionary<uint, byte[]> SlocByHash;
        }

        public enum GamePatchState { InvalidFolder, EnglishOriginal, VietnameseWithBackup, VietnameseNoBackup }

        /// <summary>
        /// When neither location holds the file, the primary path is still returned, so LoadPayload
        /// reports that path as missing.
        /// </summary>
        public static string FindPatchDataFile()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string p1 = Path.Combine(dir, PATCH_REL_PATH);
            if (File.Exists(p1)) return p1;

            string p2 = Path.Combine(dir, "viethoa_cds.vhp");
            if (File.Exists(p2)) return p2;

            return p1;
        }

        /// <summary>
        /// Accepts the folder itself or its immediate parent, but only where both the executable
        /// and catalog.dat exist. Null means no match. Surrounding whitespace and double quotes are
        /// stripped first, so pasted quoted paths still work.
        /// </summary>
        public static string NormalizeGameDir(string candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate)) return null;
            candidate = candidate.Trim().Trim('"');

            if (!Directory.Exists(candidate)) return null;

            if (File.Exists(Path.Combine(candidate, EXE_NAME)) && File.Exists(Path.Combine(candidate, "catalog.dat")))
            {
                return Path.GetFullPath(candidate);
            }

            var parent = Directory.GetParent(candidate);
            if (parent != null && File.Exists(Path.Combine(parent.FullName, EXE_NAME)) && File.Exists(Path.Combine(parent.FullName, "catalog.dat")))
            {
                return parent.FullName;
            }

            return null;
        }

        /// <summary>
        /// Tries the application folder and the current directory first. It then gathers Steam
        /// roots from the registry and a few fixed paths, expands them with the library folders
        /// listed in libraryfolders.vdf, and probes known game subfolders. The first match wins.
        /// </summary>
        public static string AutoDetectGameDirectory()
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            string found = NormalizeGameDir(appDir);
            if (found != null) return found;

            string curDir = NormalizeGameDir(Environment.CurrentDirectory);
            if (curDir != null) return curDir;

            var roots = new List<string>();

            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    if (key != null)
                    {
                        // SteamExe points at the executable itself, so its directory is taken as
                        // the root below.
                        var val = key.GetValue("SteamPath") ?? key.GetValue("SteamExe");
                        if (val != null)
                        {
                            string p = val.ToString().Replace('/', '\\');
                            if (p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) p = Path.GetDirectoryName(p);
                            if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) roots.Add(p);
                        }
                    }
                }
            }
            catch {}

            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam"))
                {
                    if (key != null)
                    {
                        var val = key.GetValue("InstallPath");
                        if (val != null && Directory.Exists(val.ToString())) roots.Add(val.ToString());
                    }
                }
            }
            catch {}

            string[] standard = { @"C:\Program Files (x86)\Steam", @"C:\Program Files\Steam", @"D:\Steam", @"D:\SteamLibrary", @"E:\SteamLibrary", @"F:\SteamLibrary" };
            foreach (var s in standard)
            {
                if (Directory.Exists(s)) roots.Add(s);
            }

            // The case-insensitive set removes roots that are found by more than one route.
            var allLibs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in roots)
            {
                allLibs.Add(r);
                string vdf = Path.Combine(r, @"steamapps\libraryfolders.vdf");
                if (File.Exists(vdf))
                {
                    try
                    {
                        string content = File.ReadAllText(vdf, Encoding.UTF8);
                        // Captures the value of every "path" key. The VDF format escapes
                        // backslashes, so the following line turns each doubled backslash into a
                        // single one.
                        var matches = Regex.Matches(content, @"""path""\s+""([^""]+)""", RegexOptions.IgnoreCase);
                        foreach (Match m in matches)
                        {
                            string p = m.Groups[1].Value.Replace(@"\\", @"\");
                            if (Directory.Exists(p)) allLibs.Add(p);
                        }
                    }
                    catch {}
                }
            }

            foreach (var lib in allLibs)
            {
                string[] subs = { @"steamapps\common\conflict_desert_storm", @"common\conflict_desert_storm", @"steamapps\common\Conflict Desert Storm" };
                foreach (var sub in subs)
                {
                    string cand = NormalizeGameDir(Path.Combine(lib, sub));
                    if (cand != null) return cand;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the 16-bit little-endian value 256 bytes into the glyph region that ApplyPatch
        /// overwrites (1997032 + 256 = 1997288). Any read error or wrong file size counts as not
        /// Vietnamese.
        /// </summary>
        public static bool IsExeVietnamese(string exePath)
        {
            if (!File.Exists(exePath)) return false;
            try
            {
                // FileShare.ReadWrite lets the check open the file while another process has it
                // open.
                using (var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (fs.Length != EXPECTED_EXE_SIZE) return false;
                    fs.Position = 1997288;
                    var buf = new byte[2];
                    if (fs.Read(buf, 0, 2) != 2) return false;
                    ushort w = BitConverter.ToUInt16(buf, 0);
                    return w >= 391;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Prefers the primary backup folder, then an alternate one, and each counts only if it
        /// contains catalog.dat. If neither does, the primary path is returned even though it does
        /// not exist, so callers must check for the files themselves.
        /// </summary>
        public static string ResolveBackupDir(string gameDir)
        {
            string d1 = Path.Combine(gameDir, BACKUP_DIR_NAME);
            if (Directory.Exists(d1) && File.Exists(Path.Combine(d1, "catalog.dat"))) return d1;

            string d2 = Path.Combine(gameDir, @"VietHoa_Text\backup_original");
            if (Directory.Exists(d2) && File.Exists(Path.Combine(d2, "catalog.dat"))) return d2;

            return d1;
        }

        public static GamePatchState InspectGameState(string gameDir)
        {
            string d = NormalizeGameDir(gameDir);
            if (d == null) return GamePatchState.InvalidFolder;

            bool isVn = IsExeVietnamese(Path.Combine(d, EXE_NAME));
            string b = ResolveBackupDir(d);
            // A backup counts only when it holds both the executable and catalog.dat.
            bool hasB = Directory.Exists(b) && File.Exists(Path.Combine(b, EXE_NAME)) && File.Exists(Path.Combine(b, "catalog.dat"));

            // State depends only on the executable check; the .dat files are not inspected.
            if (isVn) return hasB ? GamePatchState.VietnameseWithBackup : GamePatchState.VietnameseNoBackup;
            return GamePatchState.EnglishOriginal;
        }

        public static bool IsGameRunning()
        {
            var procs = Process.GetProcessesByName("DesertStorm");
            return procs != null && procs.Length > 0;
        }

        public static void CloseRunningGame()
        {
            var procs = Process.GetProcessesByName("DesertStorm");
            if (procs == null) return;
            foreach (var p in procs)
            {
                // Each process gets up to 3 seconds to exit, and failures are ignored, so callers
                // should check IsGameRunning again afterwards.
                try { p.Kill(); p.WaitForExit(3000); } catch {}
            }
        }

        /// <summary>
        /// Package layout: 7 ASCII magic bytes and a zero byte, a uint32 version at offset 8, and a
        /// 32-byte SHA-256 at offset 12. A gzip body starts at offset 44. The hash covers the
        /// decompressed body, which is checked before any field is parsed.
        /// </summary>
        public static PatchPayload LoadPayload(string vhpPath, Action<string> log)
        {
            if (!File.Exists(vhpPath)) throw new FileNotFoundException("Không tìm thấy file dữ liệu Việt Hoá: " + vhpPath);

            log("Đang nạp và kiểm tra chữ ký SHA-256 của gói dữ liệu Việt Hoá...");
            byte[] file = File.ReadAllBytes(vhpPath);
            // 44 is the header size (8 + 4 + 32), so anything shorter cannot contain a body.
            if (file.Length < 44) throw new InvalidDataException("File viethoa_cds.vhp bị hỏng.");

            string magic = Encoding.ASCII.GetString(file, 0, 7);
            if (magic != "CDSVH01" || file[7] != 0x00) throw new InvalidDataException("Sai định dạng header dữ liệu viethoa_cds.vhp.");

            uint ver = BitConverter.ToUInt32(file, 8);
            if (ver != 1) throw new InvalidDataException("Phiên bản gói dữ liệu không hỗ trợ: " + ver);

            var expHash = new byte[32];
            Buffer.BlockCopy(file, 12, expHash, 0, 32);

            byte[] raw;
            using (var ms = new MemoryStream(file, 44, file.Length - 44))
            using (var gz = new GZipStream(ms, CompressionMode.Decompress))
            using (var outMs = new MemoryStream(2 * 1024 * 1024))
            {
                gz.CopyTo(outMs);
                raw = outMs.ToArray();
            }

            using (var sha = SHA256.Create())
            {
                byte[] act = sha.ComputeHash(raw);
                for (int i = 0; i < 32; i++)
                {
                    if (act[i] != expHash[i]) throw new InvalidDataException("Kiểm tra toàn vẹn SHA-256 thất bại! Vui lòng tải lại bản Patch.");
                }
            }

            var payload = new PatchPayload();
            int off = 0;

            // Body layout: 1024 glyph bytes, a length-prefixed font image, a count of (hash,
            // length, bytes) PNG records, then a count of (hash, length, bytes) SLOC records. All
            // integers are little-endian.
            payload.ExeGlyphTables = new byte[1024];
            Buffer.BlockCopy(raw, off, payload.ExeGlyphTables, 0, 1024);
            off += 1024;

            int imgLen = BitConverter.ToInt32(raw, off);
            off += 4;
            payload.FontImgBytes = new byte[imgLen];
            Buffer.BlockCopy(raw, off, payload.FontImgBytes, 0, imgLen);
            off += imgLen;

            int nPng = BitConverter.ToInt32(raw, off);
            off += 4;
            payload.NewFontPngs = new List<KeyValuePair<uint, byte[]>>(nPng);
            for (int i = 0; i < nPng; i++)
            {
                uint hv = BitConverter.ToUInt32(raw, off);
                int n = BitConverter.ToInt32(raw, off + 4);
                off += 8;
                var db = new byte[n];
                Buffer.BlockCopy(raw, off, db, 0, n);
                off += n;
                payload.NewFontPngs.Add(new KeyValuePair<uint, byte[]>(hv, db));
            }

            int nLoc = BitConverter.ToInt32(raw, off);
            off += 4;
            payload.SlocByHash = new Dictionary<uint, byte[]>(nLoc);
            for (int i = 0; i < nLoc; i++)
            {
                uint hv = BitConverter.ToUInt32(raw, off);
                int ln = BitConverter.ToInt32(raw, off + 4);
                off += 8;
                var dl = new byte[ln];
                Buffer.BlockCopy(raw, off, dl, 0, ln);
                off += ln;
                payload.SlocByHash[hv] = dl;
            }

            log(string.Format("Đã xác thực SHA-256 thành công ({0} file .loc Tiếng Việt + {1} trang Font Pixel)!", nLoc, nPng));
            return payload;
        }

        /// <summary>
        /// Reads 12-byte TOC records (hash, offset, length) from the start of the file until an
        /// all-zero record or offset 31200, and copies each referenced blob out. The first record's
        /// offset must be 0x8000, which means blobs start right after the TOC.
        /// </summary>
        private static List<KeyValuePair<uint, byte[]>> ParseDat(byte[] data)
        {
            uint firstOff = BitConverter.ToUInt32(data, 4);
            if (firstOff != DAT_TOC_SIZE) throw new InvalidDataException("Định dạng file .dat không hợp lệ (firstOff != 0x8000).");

            var list = new List<KeyValuePair<uint, byte[]>>();
            for (int i = 0; i + 12 <= DAT_TOC_TAIL_OFFSET; i += 12)
            {
                uint hash = BitConverter.ToUInt32(data, i);
                uint pos = BitConverter.ToUInt32(data, i + 4);
                uint len = BitConverter.ToUInt32(data, i + 8);
                if (hash == 0 && pos == 0 && len == 0) break;

                var blob = new byte[len];
                Buffer.BlockCopy(data, (int)pos, blob, 0, (int)len);
                list.Add(new KeyValuePair<uint, byte[]>(hash, blob));
            }
            return list;
        }

        /// <summary>
        /// Lays the blobs out back to back from 0x8000 in list order and writes matching TOC
        /// records. The count check leaves room for one all-zero record, so at most 2599 entries
        /// fit (2600 × 12 = 31200). The first 0x620 TOC bytes are then copied into the tail region
        /// at 31200.
        /// </summary>
        private static byte[] BuildDat(List<KeyValuePair<uint, byte[]>> entries)
        {
            if ((entries.Count + 1) * 12 > DAT_TOC_TAIL_OFFSET) throw new InvalidDataException("Vượt quá số lượng mục tối đa trong TOC của file .dat.");

            byte[] toc = new byte[DAT_TOC_SIZE];
            int totalBlobSz = 0;
            for (int i = 0; i < entries.Count; i++) totalBlobSz += entries[i].Value.Length;

            byte[] o = new byte[DAT_TOC_SIZE + totalBlobSz];
            uint cpos = DAT_TOC_SIZE;

            for (int i = 0; i < entries.Count; i++)
            {
                uint h = entries[i].Key;
                byte[] b = entries[i].Value;
                Buffer.BlockCopy(BitConverter.GetBytes(h), 0, toc, i * 12, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(cpos), 0, toc, i * 12 + 4, 4);
                Buffer.BlockCopy(BitConverter.GetBytes((uint)b.Length), 0, toc, i * 12 + 8, 4);
                Buffer.BlockCopy(b, 0, o, (int)cpos, b.Length);
                cpos += (uint)b.Length;
            }

            Buffer.BlockCopy(toc, 0, toc, DAT_TOC_TAIL_OFFSET, DAT_TOC_TAIL_LEN);
            Buffer.BlockCopy(toc, 0, o, 0, DAT_TOC_SIZE);
            return o;
        }

        /// <summary>
        /// Compares bytes against the string's characters cast to byte; a null or shorter buffer
        /// yields false.
        /// </summary>
        private static bool StartsWithAscii(byte[] buf, string ascii)
        {
            if (buf == null || buf.Length < ascii.Length) return false;
            for (int i = 0; i < ascii.Length; i++)
            {
                if (buf[i] != (byte)ascii[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// With a custom backup source, gameDir is used exactly as given and is not normalized.
        /// Progress runs 3, 12, then one step per archive, and finally 100.
        /// </summary>
        public static void ApplyPatch(string gameDir, string customBackupSourceDir, string vhpPath, Action<int> progress, Action<string> log)
        {
            string outDir = customBackupSourceDir != null ? gameDir : NormalizeGameDir(gameDir);
            if (outDir == null) throw new DirectoryNotFoundException("Thư mục game không hợp lệ: " + gameDir);

            progress(3);
            PatchPayload payload = LoadPayload(vhpPath, log);

            string bkSrc = customBackupSourceDir ?? ResolveBackupDir(outDir);
            bool hasBk = Directory.Exists(bkSrc) && File.Exists(Path.Combine(bkSrc, EXE_NAME)) && File.Exists(Path.Combine(bkSrc, "catalog.dat"));

            // A fresh backup is taken only while the executable still looks English. File.Copy
            // without overwrite throws if a backup file already exists rather than replacing it.
            if (!hasBk)
            {
                if (!IsExeVietnamese(Path.Combine(outDir, EXE_NAME)))
                {
                    bkSrc = Path.Combine(outDir, BACKUP_DIR_NAME);
                    Directory.CreateDirectory(bkSrc);
                    log("Đang sao lưu 20 file gốc vào thư mục VietHoa_Backup_Goc...");
                    File.Copy(Path.Combine(outDir, EXE_NAME), Path.Combine(bkSrc, EXE_NAME), false);
                    for (int i = 0; i < DAT_TARGETS.Length; i++)
                    {
                        string fn = DAT_TARGETS[i].Key;
                        File.Copy(Path.Combine(outDir, fn), Path.Combine(bkSrc, fn), false);
                    }
                    hasBk = true;
                }
                else
                {
                    log("Lưu ý: Game đã cài Việt Hoá sẵn và không có bản sao lưu; cập nhật trực tiếp.");
                }
            }

            // Rebuilding from the backup makes repeated installs start from the same original
            // data. Without a backup, the already-patched files are read and rewritten in place.
            string inSrc = hasBk ? bkSrc : outDir;
            string exeSrc = Path.Combine(inSrc, EXE_NAME);
            byte[] exeData = File.ReadAllBytes(exeSrc);
            // The size check guards the fixed-offset write that follows; a file of any other size
            // is rejected before any archive or the executable is touched.
            if (exeData.Length != EXPECTED_EXE_SIZE) throw new InvalidDataException(string.Format("Kích thước DesertStorm.exe ({0} bytes) không khớp bản Steam chuẩn ({1} bytes)!", exeData.Length, EXPECTED_EXE_SIZE));

            progress(12);

            var newPngKeys = new HashSet<uint>();
            for (int i = 0; i < payload.NewFontPngs.Count; i++) newPngKeys.Add(payload.NewFontPngs[i].Key);

            for (int i = 0; i < DAT_TARGETS.Length; i++)
            {
                string fn = DAT_TARGETS[i].Key;
                var targetHashes = new HashSet<uint>(DAT_TARGETS[i].Value);

                string srcPath = Path.Combine(inSrc, fn);
                string normPath = Path.Combine(outDir, fn);
                string tmpPath = normPath + ".viethoa_tmp";

                byte[] origData = File.ReadAllBytes(srcPath);
                var entries = ParseDat(origData);
                var newEntries = new List<KeyValuePair<uint, byte[]>>(entries.Count + 2);
                bool isCatalog = fn.Equals("catalog.dat", StringComparison.OrdinalIgnoreCase);

                for (int j = 0; j < entries.Count; j++)
                {
                    uint h = entries[j].Key;
                    byte[] blob = entries[j].Value;

                    // The font image is swapped only when both the hash and the "imgf" signature
                    // match.
                    if (isCatalog && h == HASH_CDSFONT_IMG && StartsWithAscii(blob, "imgf"))
                    {
                        newEntries.Add(new KeyValuePair<uint, byte[]>(h, payload.FontImgBytes));
                    }
                    else if (isCatalog && newPngKeys.Contains(h))
                    {
                        // Existing entries with a new font PNG's hash are dropped here and
                        // re-added at the end, so each such hash ends up once, with the payload's
                        // blob.
                        continue;
                    }
                    else if (targetHashes.Contains(h) && StartsWithAscii(blob, "SLOC") && payload.SlocByHash.ContainsKey(h))
                    {
                        newEntries.Add(new KeyValuePair<uint, byte[]>(h, payload.SlocByHash[h]));
                    }
                    else
                    {
                        newEntries.Add(entries[j]);
                    }
                }

                if (isCatalog)
                {
                    for (int j = 0; j < payload.NewFontPngs.Count; j++) newEntries.Add(payload.NewFontPngs[j]);
                }

                byte[] o = BuildDat(newEntries);
                // The archive is written to a temporary file first, and the original is deleted
                // only after that write succeeds.
                File.WriteAllBytes(tmpPath, o);
                if (File.Exists(normPath)) File.Delete(normPath);
                File.Move(tmpPath, normPath);

                // Spreads archive progress from 15 to 93. For the first of 19 archives this gives
                // 15 + 78/19 = 19, and the last gives 15 + 78 = 93.
                progress(15 + ((i + 1) * 78 / DAT_TARGETS.Length));
            }

            string exeNorm = Path.Combine(outDir, EXE_NAME);
            string exeTmp = exeNorm + ".viethoa_tmp";

            Buffer.BlockCopy(payload.ExeGlyphTables, 0, exeData, EXE_TABLE_SMALL_RAW, 1024);

            File.WriteAllBytes(exeTmp, exeData);
            if (File.Exists(exeNorm)) File.Delete(exeNorm);
            File.Move(exeTmp, exeNorm);

            progress(100);
            log("HOÀN TẤT! Đã cài đặt thành công 100% Tiếng Việt (1.158 câu + Bộ Font Pixel 134 dấu) cho Conflict: Desert Storm!");
        }

        /// <summary>
        /// Needs only the executable in the backup. Archives missing from the backup are skipped,
        /// and files that are present overwrite the game's copies. Progress for 19 archives ends at
        /// 10 + 19 × 90 / 19 = 100.
        /// </summary>
        public static void RestoreOriginalEnglish(string gameDir, Action<int> progress, Action<string> log)
        {
            string outDir = NormalizeGameDir(gameDir);
            if (outDir == null) throw new DirectoryNotFoundException("Thư mục game không hợp lệ.");

            string bk = ResolveBackupDir(outDir);
            if (!Directory.Exists(bk) || !File.Exists(Path.Combine(bk, EXE_NAME)))
            {
                throw new FileNotFoundException("Không tìm thấy thư mục sao lưu gốc. Bạn có thể dùng 'Verify integrity of game files' trên Steam để tải lại bản gốc.");
            }

            log("Đang khôi phục 20 file Tiếng Anh nguyên bản từ bản sao lưu...");
            File.Copy(Path.Combine(bk, EXE_NAME), Path.Combine(outDir, EXE_NAME), true);

            for (int i = 0; i < DAT_TARGETS.Length; i++)
            {
                string fn = DAT_TARGETS[i].Key;
                string src = Path.Combine(bk, fn);
                if (File.Exists(src))
                {
                    File.Copy(src, Path.Combine(outDir, fn), true);
                }
                progress(10 + ((i + 1) * 90 / DAT_TARGETS.Length));
            }

            progress(100);
            log("HOÀN TẤT! Đã khôi phục Conflict: Desert Storm về Tiếng Anh nguyên bản.");
        }
    }
}
