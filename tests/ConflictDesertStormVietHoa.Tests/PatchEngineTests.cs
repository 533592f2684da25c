using System;
using System.IO;
using Xunit;

namespace ConflictDesertStormVietHoa.Tests
{
    public class PatchEngineTests
    {
        [Fact]
        public void NormalizeGameDirAcceptsTheFolderItsQuotedPathAndASubFolder()
        {
            string game = ConsoleTests.NewDir();
            File.WriteAllText(Path.Combine(game, PatchEngine.EXE_NAME), "");
            string sub = Directory.CreateDirectory(Path.Combine(game, "sub")).FullName;

            // The executable alone is not enough; catalog.dat must be there too.
            Assert.Null(PatchEngine.NormalizeGameDir(game));
            File.WriteAllText(Path.Combine(game, "catalog.dat"), "");
            Assert.Equal(game, PatchEngine.NormalizeGameDir(game));
            Assert.Equal(game, PatchEngine.NormalizeGameDir("  \"" + game + "\"  "));
            // A subfolder resolves to the game folder above it.
            Assert.Equal(game, PatchEngine.NormalizeGameDir(sub));
        }

        static Exception Install(string game, string vhpPath)
        {
            // Record.Exception returns what ApplyPatch throws; the progress and log callbacks do
            // nothing.
            return Record.Exception(() => PatchEngine.ApplyPatch(game, null, vhpPath, p => { }, m => { }));
        }

        /// <summary>
        /// The package begins with an 8-byte magic, a uint version and the SHA-256 of the body:
        /// flipping bit 0 of byte 0 breaks the magic, XOR 3 turns version 1 into 2, and XOR 0xFF
        /// changes the first digest byte.
        /// </summary>
        [Theory]
        [InlineData(0, 1, "Sai định dạng header")]
        [InlineData(8, 3, "Phiên bản gói dữ liệu không hỗ trợ: 2")]
        [InlineData(12, 0xFF, "Kiểm tra toàn vẹn SHA-256 thất bại")]
        public void ADamagedPackageStopsTheInstallBeforeAnyFileIsWritten(int offset, int xor, string message)
        {
            string game = ConsoleTests.MakeGame(), original = ConsoleTests.Snapshot(game);
            byte[] vhp = File.ReadAllBytes(PatchEngine.FindPatchDataFile());
            vhp[offset] ^= (byte)xor;
            string bad = Path.Combine(ConsoleTests.NewDir(), "bad.vhp");
            File.WriteAllBytes(bad, vhp);

            Assert.Contains(message, Install(game, bad).Message);
            Assert.Equal(original, ConsoleTests.Snapshot(game));
            // No backup folder may exist, so every check runs before anything is copied.
            Assert.False(Directory.Exists(Path.Combine(game, PatchEngine.BACKUP_DIR_NAME)));
        }

        [Fact]
        public void AMissingPackageIsNamed()
        {
            string game = ConsoleTests.MakeGame(), missing = Path.Combine(game, "none.vhp");
            Assert.Contains(missing, Install(game, missing).Message);
        }

        [Fact]
        public void AnArchiveOfAnotherLayoutStopsTheInstall()
        {
            string game = ConsoleTests.MakeGame();
            using (var f = File.OpenWrite(Path.Combine(game, "mission3.dat")))
            {
                // Bytes 4 to 7 hold the first record's offset, which GameStandIn writes as
                // DAT_TOC_SIZE; setting its low byte to 1 makes it fail the engine's check while
                // the file keeps its length.
                f.Position = 4;
                f.WriteByte(1);
            }
            Assert.Contains("firstOff != 0x8000", Install(game, PatchEngine.FindPatchDataFile()).Message);
        }

        [Fact]
        public void AnExecutableOfAnotherSizeStopsTheInstallBeforeAnyArchiveIsRewritten()
        {
            string game = ConsoleTests.MakeGame();
            File.AppendAllText(Path.Combine(game, PatchEngine.EXE_NAME), "x");
            // The snapshot is taken after the extra byte is appended, so it checks only that the
            // install wrote nothing afterwards.
            string original = ConsoleTests.Snapshot(game);

            Assert.Contains("không khớp bản Steam chuẩn", Install(game, PatchEngine.FindPatchDataFile()).Message);
            Assert.Equal(original, ConsoleTests.Snapshot(game));
        }
    }
}
