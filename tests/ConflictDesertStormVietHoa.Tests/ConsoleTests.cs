using System;
using System.Diagnostics;
using System.IO;
using Xunit;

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
            var psi = new ProcessStartInfo("mono", "\"" + ProgramExe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
            psi.WorkingDirectory = workDir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (var p = Process.Start(psi))
            {
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        internal static string NewDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        [Fact]
        public void ExitCodesForNoModeFlagAndNoGameFolder()
        {
            string empty = NewDir(), game = NewDir();
            File.WriteAllText(Path.Combine(game, PatchEngine.EXE_NAME), "");
            File.WriteAllText(Path.Combine(game, "catalog.dat"), "");
            string output;

            Assert.Equal(1, Run(empty, out output, "--game-dir", game));
            Assert.Equal(2, Run(empty, out output, "--status", "--game-dir", empty));
            Assert.Contains("[LỖI]", output);
        }
    }
}
