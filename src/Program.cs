/*
 * Serves as the entry point: with no arguments it opens the windowed interface, and with any
 * argument it runs as a console tool. RunCli attaches to the launching console, sets UTF-8 output
 * for the Vietnamese messages, reads the flags, and hands the chosen task to PatchEngine. Exit
 * codes are 0 on success, 1 on an exception or when no mode flag was given, and 2 when no game
 * folder is found.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text;

namespace ConflictDesertStormVietHoa
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetConsoleOutputCP(uint wCodePageID);

        [STAThread]
        private static int Main(string[] args)
        {
            // Any argument at all, even an unknown one, takes the console path, so the form never
            // opens; an unknown flag alone ends with exit code 1.
            if (args != null && args.Length > 0)
            {
                return RunCli(args);
            }

            // If the DPI call fails, the error is ignored so the window still opens.
            try { SetProcessDPIAware(); } catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }

        private static int RunCli(string[] args)
        {
            // The value -1 attaches to the parent process's console so Console.WriteLine reaches
            // the terminal that started the program; the result is not checked.
            AttachConsole(-1);
            // Code page 65001 is UTF-8, which the Vietnamese text needs to display correctly.
            SetConsoleOutputCP(65001);
            try { Console.OutputEncoding = Encoding.UTF8; } catch { }

            string mode = null;
            string gameDir = null;
            string itemDir = null;
            string buildDir = null;

            // A later mode flag overrides an earlier one. A flag that takes a value is skipped
            // when its value is missing, so a trailing "--game-dir" falls back to auto-detection.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a.Equals("--install", StringComparison.OrdinalIgnoreCase)) mode = "install";
                else if (a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase) || a.Equals("--restore", StringComparison.OrdinalIgnoreCase)) mode = "restore";
                else if (a.Equals("--status", StringComparison.OrdinalIgnoreCase)) mode = "status";
                else if (a.Equals("--game-dir", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    gameDir = args[++i];
                }
                else if (a.Equals("--verify-build", StringComparison.OrdinalIgnoreCase) && i + 2 < args.Length)
                {
                    // The first path is the item folder and the second is the build folder.
                    mode = "verify";
                    itemDir = args[++i];
                    buildDir = args[++i];
                }
            }

            try
            {
                if (mode == "verify")
                {
                    // Verify patches the build folder from the item folder and never looks up the
                    // game folder. Progress is discarded and only messages are printed.
                    PatchEngine.ApplyPatch(
                        buildDir,
                        itemDir,
                        PatchEngine.FindPatchDataFile(),
                        delegate(int p)
                        {
                        },
                        delegate(string m)
                        {
                            Console.WriteLine(m);
                        });
                    return 0;
                }

                // A given path is normalized; otherwise the folder is detected automatically. Null
                // means neither approach found a folder.
                string dir = gameDir != null ? PatchEngine.NormalizeGameDir(gameDir) : PatchEngine.AutoDetectGameDirectory();

                if (dir == null)
                {
                    Console.WriteLine("[LỖI] Không tự tìm thấy thư mục game Conflict: Desert Storm.");
                    return 2;
                }

                if (mode == "status")
                {
                    Console.WriteLine("Trạng thái: " + PatchEngine.InspectGameState(dir));
                    return 0;
                }

                if (mode == "install")
                {
                    // The running game is closed before any files are written.
                    if (PatchEngine.IsGameRunning()) PatchEngine.CloseRunningGame();
                    PatchEngine.ApplyPatch(
                        dir,
                        null,
                        PatchEngine.FindPatchDataFile(),
                        delegate(int p)
                        {
                        },
                        delegate(string m)
                        {
                            Console.WriteLine(m);
                        });
                    return 0;
                }

                if (mode == "restore")
                {
                    if (PatchEngine.IsGameRunning()) PatchEngine.CloseRunningGame();
                    PatchEngine.RestoreOriginalEnglish(
                        dir,
                        delegate(int p)
                        {
                        },
                        delegate(string m)
                        {
                            Console.WriteLine(m);
                        });
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LỖI] " + ex.Message);
                return 1;
            }

            // This line is reached only when no mode flag was given.
            return 1;
        }
    }
}
