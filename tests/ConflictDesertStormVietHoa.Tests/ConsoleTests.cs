using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using ConflictDesertStormVietHoa.Stubs;
using Xunit;

// Tests end processes named DesertStorm and start the stand-in game: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConflictDesertStormVietHoa.Tests
{
    public class ConsoleTests
    {
        /// <summary>The built program in src/bin, of the same configuration as these tests.</summary>
        static readonly string ProgramExe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../../src/bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name,
            "net48/ConflictDesertStormVietHoa.exe"));

        /// <summary>Runs the built program with mono, as a user does, and returns its exit code.</summary>
        internal static int Run(string workDir, out string output, params string[] args)
        {
            // Each argument is wrapped in double quotes so a temp path with spaces still reaches
            // the program as one argument.
            var psi = new ProcessStartInfo("mono", "\"" + ProgramExe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            psi.WorkingDirectory = workDir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (var p = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit, because a child that fills the
                // redirected pipe would block and waiting first could hang.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        internal static string NewDir()
        {
            // GetRandomFileName gives each call a new name under the temp folder, so tests never
            // share a folder.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        internal static string MakeGame()
        {
            string dir = NewDir();
            GameStandIn.WriteGame(dir);
            return dir;
        }

        /// <summary>The hashes of the 20 files that the installer rewrites.</summary>
        internal static string Snapshot(string dir)
        {
            // Each file becomes "name=base64digest", archives first and the executable last, so
            // two snapshots are equal only when every one of these files has the same bytes; a
            // missing file makes ReadAllBytes throw.
            using (var sha = SHA256.Create())
            {
                return string.Join(" ", PatchEngine.DAT_TARGETS.Select(t => t.Key).Concat(new[] { PatchEngine.EXE_NAME })
                    .Select(f => f + "=" + Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(Path.Combine(dir, f))))));
            }
        }

        static List<KeyValuePair<uint, byte[]>> Parse(string datFile)
        {
            // ParseDat is private and static, so it is found by reflection; if it is renamed,
            // GetMethod returns null and Invoke throws.
            var parse = typeof(PatchEngine).GetMethod("ParseDat", BindingFlags.NonPublic | BindingFlags.Static);
            return (List<KeyValuePair<uint, byte[]>>)parse.Invoke(null, new object[] { File.ReadAllBytes(datFile) });
        }

        static string Show(IEnumerable<KeyValuePair<uint, byte[]>> entries)
        {
            // Folding hash, order and bytes into one string lets a single Assert.Equal check all
            // three and print a readable difference.
            return string.Join(" ", entries.Select(e => e.Key + ":" + Convert.ToBase64String(e.Value)));
        }

        /// <summary>
        /// Each archive of the patched folder holds the original's entries in order, with the
        /// targeted SLOC blobs and the font image taken from the package, the old font page dropped
        /// and the package's appended to catalog.dat; the executable holds the package's glyphs.
        /// </summary>
        static void AssertPatched(string patched, string original)
        {
            // The expected bytes come from the same package the program finds, read with a log
            // callback that discards messages.
            var payload = PatchEngine.LoadPayload(PatchEngine.FindPatchDataFile(), m => { });
            foreach (var t in PatchEngine.DAT_TARGETS)
            {
                bool catalog = t.Key == "catalog.dat";
                var expected = new List<KeyValuePair<uint, byte[]>>();
                foreach (var e in Parse(Path.Combine(original, t.Key)))
                {
                    if (catalog && e.Key == PatchEngine.HASH_CDSFONT_IMG) expected.Add(new KeyValuePair<uint, byte[]>(e.Key, payload.FontImgBytes));
                    else if (t.Value.Contains(e.Key)) expected.Add(new KeyValuePair<uint, byte[]>(e.Key, payload.SlocByHash[e.Key]));
                    else if (!(catalog && e.Key == GameStandIn.FONT_PAGE_HASH)) expected.Add(e);
                }
                // The package's font pages are expected after every kept entry, so the installer
                // has to append them at the end.
                if (catalog) expected.AddRange(payload.NewFontPngs);
                Assert.Equal(Show(expected), Show(Parse(Path.Combine(patched, t.Key))));
            }
            byte[] exe = File.ReadAllBytes(Path.Combine(patched, PatchEngine.EXE_NAME));
            // 1024 bytes is the glyph-table length that GameStandIn.WritePackage writes.
            Assert.Equal(payload.ExeGlyphTables, exe.Skip(PatchEngine.EXE_TABLE_SMALL_RAW).Take(1024).ToArray());
        }

        [Fact]
        public void ExitCodesForNoModeFlagAndNoGameFolder()
        {
            // The game folder holds an empty executable and catalog.dat, which NormalizeGameDir
            // accepts; the empty folder holds neither.
            string empty = NewDir(), game = NewDir();
            File.WriteAllText(Path.Combine(game, PatchEngine.EXE_NAME), "");
            File.WriteAllText(Path.Combine(game, "catalog.dat"), "");
            string output;

            // A folder but no mode flag gives exit code 1.
            Assert.Equal(1, Run(empty, out output, "--game-dir", game));
            // A mode flag with a folder that is not a game gives exit code 2 and prints the error
            // marker.
            Assert.Equal(2, Run(empty, out output, "--status", "--game-dir", empty));
            Assert.Contains("[LỖI]", output);
        }

        [Fact]
        public void StatusInstallAndRestoreOnAStandInGame()
        {
            // The snapshot is taken before any run, so every later comparison is against untouched
            // bytes.
            string game = MakeGame(), original = Snapshot(game), output;
            string backup = Path.Combine(game, PatchEngine.BACKUP_DIR_NAME);

            // With no backup yet, restore fails and changes nothing.
            Assert.Equal(1, Run(game, out output, "--restore", "--game-dir", game));
            Assert.Contains("[LỖI]", output);
            Assert.Equal(original, Snapshot(game));
            // Without --game-dir the folder is found from the current directory.
            Assert.Equal(0, Run(game, out output, "--status"));
            Assert.Contains("Trạng thái: EnglishOriginal", output);

            // Install first copies the unpatched files into the backup folder, so the backup's
            // snapshot equals the original and serves as the reference for AssertPatched.
            Assert.Equal(0, Run(game, out output, "--install", "--game-dir", game));
            Assert.Equal(original, Snapshot(backup));
            AssertPatched(game, backup);
            // The working directory is the backup, which would read as English; the reported state
            // proves --game-dir wins over the current directory.
            Assert.Equal(0, Run(backup, out output, "--status", "--game-dir", game));
            Assert.Contains("Trạng thái: VietnameseWithBackup", output);

            // A second install starts again from the backup.
            string installed = Snapshot(game);
            Assert.Equal(0, Run(game, out output, "--install", "--game-dir", game));
            Assert.Equal(installed, Snapshot(game));

            // Uninstall must bring back the original bytes, and the engine must then read the
            // folder as English again.
            Assert.Equal(0, Run(game, out output, "--uninstall", "--game-dir", game));
            Assert.Equal(original, Snapshot(game));
            Assert.Equal(PatchEngine.GamePatchState.EnglishOriginal, PatchEngine.InspectGameState(game));
        }

        [Fact]
        public void VerifyBuildPatchesTheBuildFolderFromTheItemFolder()
        {
            string item = MakeGame(), build = NewDir(), original = Snapshot(item), output;

            // The item folder is only read, and the empty build folder receives the patched files.
            Assert.Equal(0, Run(build, out output, "--verify-build", item, build));
            Assert.Equal(original, Snapshot(item));
            AssertPatched(build, item);
        }

        [Fact]
        public void InstallEndsTheRunningGame()
        {
            // A copy of /bin/sleep named like the game gives a process with that name that would
            // run for 60 seconds.
            string game = MakeGame(), fake = Path.Combine(NewDir(), "DesertStorm"), output;
            File.Copy("/bin/sleep", fake);
            var psi = new ProcessStartInfo(fake, "60");
            psi.UseShellExecute = false;
            using (var running = Process.Start(psi))
            {
                Assert.Equal(0, Run(game, out output, "--install", "--game-dir", game));
                // Five seconds is far below the 60 the copy sleeps, so its exit shows the install
                // ended it.
                Assert.True(running.WaitForExit(5000));
            }
        }
    }
}
