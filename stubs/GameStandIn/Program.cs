/*
 * Stand-in for the game, which these machines lack, and for the translation team's packer. It is
 * not the game: it only writes files in the layouts that PatchEngine reads.
 *   GameStandIn.exe game DIR        writes a stand-in game folder in DIR: DesertStorm.exe and the
 *                                   archives that PatchEngine.DAT_TARGETS names, in English.
 *   GameStandIn.exe package FILE    writes a translation package of blank placeholders.
 * The DesertStorm.exe it writes is this program, padded with zero bytes to the size the installer
 * expects. Started with no argument, as the installer's "Vào Game Ngay" starts it, it appends one
 * line to started.txt in its working directory and ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ConflictDesertStormVietHoa.Stubs
{
    public static class GameStandIn
    {
        public const string START_LOG = "started.txt";

        /// <summary>
        /// Hash of the package's one font page. The stand-in catalog.dat holds an older page under
        /// it, which the installer drops before appending the package's.
        /// </summary>
        public const uint FONT_PAGE_HASH = 0x1F0A7E01;

        /// <summary>Hash of an entry in every archive that the installer must leave as it is.</summary>
        private const uint UNTOUCHED_HASH = 0x0BADC0DE;

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                File.AppendAllText(START_LOG, "DesertStorm.exe started in " + Environment.CurrentDirectory + Environment.NewLine);
                return 0;
            }
            if (args.Length == 2 && args[0] == "game") WriteGame(args[1]);
            else if (args.Length == 2 && args[0] == "package") WritePackage(args[1]);
            else
            {
                Console.WriteLine("Usage: GameStandIn.exe game DIR | package FILE");
                return 1;
            }
            return 0;
        }

        public static void WriteGame(string dir)
        {
            Directory.CreateDirectory(dir);
            // The word at 1997288 stays zero, so the executable reads as the English original.
            byte[] exe = File.ReadAllBytes(Assembly.GetExecutingAssembly().Location);
            Array.Resize(ref exe, PatchEngine.EXPECTED_EXE_SIZE);
            File.WriteAllBytes(Path.Combine(dir, PatchEngine.EXE_NAME), exe);

            foreach (var target in PatchEngine.DAT_TARGETS)
            {
                var entries = new List<KeyValuePair<uint, byte[]>>();
                entries.Add(Blob(UNTOUCHED_HASH, "DATA kept as it is in " + target.Key));
                foreach (uint h in target.Value) entries.Add(Blob(h, "SLOC English text " + h + " of " + target.Key));
                if (target.Key == "catalog.dat")
                {
                    entries.Add(Blob(PatchEngine.HASH_CDSFONT_IMG, "imgf English font image"));
                    entries.Add(Blob(FONT_PAGE_HASH, "English font page"));
                }

                // A table of 12-byte records (hash, offset, length) from offset 0, ended by an
                // all-zero record, and the blobs from the end of the table on.
                var toc = new MemoryStream(new byte[PatchEngine.DAT_TOC_SIZE]);
                var blobs = new MemoryStream();
                var tw = new BinaryWriter(toc);
                foreach (var e in entries)
                {
                    tw.Write(e.Key);
                    tw.Write((uint)(PatchEngine.DAT_TOC_SIZE + blobs.Length));
                    tw.Write(e.Value.Length);
                    blobs.Write(e.Value, 0, e.Value.Length);
                }
                using (var f = File.Create(Path.Combine(dir, target.Key)))
                {
                    toc.WriteTo(f);
                    blobs.WriteTo(f);
                }
            }
        }

        /// <summary>
        /// The glyphs, font and translated text are not at hand, so every part is a blank
        /// placeholder in the layout that PatchEngine.LoadPayload reads.
        /// </summary>
        public static void WritePackage(string file)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            // Glyph tables: zero but for the word at 256, which marks an installed executable as
            // translated.
            var glyphs = new byte[1024];
            BitConverter.GetBytes((ushort)391).CopyTo(glyphs, 256);
            w.Write(glyphs);
            byte[] fontImg = Encoding.ASCII.GetBytes("imgf");
            w.Write(fontImg.Length);
            w.Write(fontImg);
            w.Write(1);
            w.Write(FONT_PAGE_HASH);
            w.Write(16);
            w.Write(new byte[16]);
            var hashes = new List<uint>();
            foreach (var target in PatchEngine.DAT_TARGETS) hashes.AddRange(target.Value);
            w.Write(hashes.Count);
            foreach (uint h in hashes)
            {
                w.Write(h);
                w.Write(4);
                w.Write(Encoding.ASCII.GetBytes("SLOC"));
            }

            var packed = new MemoryStream();
            using (var gz = new GZipStream(packed, CompressionMode.Compress, true)) body.WriteTo(gz);
            using (var f = new BinaryWriter(File.Create(file)))
            {
                f.Write(Encoding.ASCII.GetBytes("CDSVH01\0"));
                f.Write(1u);
                using (var sha = SHA256.Create()) f.Write(sha.ComputeHash(body.ToArray()));
                packed.WriteTo(f.BaseStream);
            }
        }

        private static KeyValuePair<uint, byte[]> Blob(uint hash, string text)
        {
            return new KeyValuePair<uint, byte[]>(hash, Encoding.ASCII.GetBytes(text));
        }
    }
}
