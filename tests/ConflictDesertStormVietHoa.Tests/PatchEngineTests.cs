using System.IO;
using Xunit;

namespace ConflictDesertStormVietHoa.Tests
{
    public class PatchEngineTests
    {
        [Fact]
        public void NormalizeGameDirAcceptsTheFolderItsQuotedPathAndASubFolder()
        {
            string game = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            File.WriteAllText(Path.Combine(game, PatchEngine.EXE_NAME), "");
            string sub = Directory.CreateDirectory(Path.Combine(game, "sub")).FullName;

            Assert.Null(PatchEngine.NormalizeGameDir(game));
            File.WriteAllText(Path.Combine(game, "catalog.dat"), "");
            Assert.Equal(game, PatchEngine.NormalizeGameDir(game));
            Assert.Equal(game, PatchEngine.NormalizeGameDir("  \"" + game + "\"  "));
            Assert.Equal(game, PatchEngine.NormalizeGameDir(sub));
            Directory.Delete(game, true);
        }
    }
}
