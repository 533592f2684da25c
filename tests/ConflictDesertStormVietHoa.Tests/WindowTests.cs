using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ConflictDesertStormVietHoa.Tests
{
    /// <summary>Drives the window through its controls; needs a display (xvfb-run).</summary>
    public class WindowTests
    {
        static T Control<T>(MainForm form, string field)
        {
            // If a field is renamed, GetField returns null and GetValue throws, so the test fails
            // at once.
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        static void AssertState(MainForm form, string dir, string badge, bool install, bool restore, bool launch)
        {
            var box = Control<TextBox>(form, "txtGameDir");
            // Setting the same text again raises no TextChanged, so clearing it first makes the
            // form recheck even the folder it already shows.
            box.Text = "";
            box.Text = dir;
            Assert.Contains(badge, Control<Label>(form, "lblStatusBadge").Text);
            // The expected flags follow the order install, restore, launch.
            Assert.Equal(new[] { install, restore, launch },
                new[] { "btnInstall", "btnRestore", "btnLaunchGame" }.Select(b => Control<Button>(form, b).Enabled));
        }

        [Fact]
        public void BadgeAndButtonsFollowTheFolder()
        {
            string game = ConsoleTests.MakeGame();
            using (var form = new MainForm())
            {
                form.Show();
                // A folder without game files disables all three buttons.
                AssertState(form, ConsoleTests.NewDir(), "Chưa chọn đúng thư mục game", false, false, false);
                AssertState(form, game, "BẢN TIẾNG ANH GỐC", true, false, true);
                Assert.Equal("CÀI ĐẶT VIỆT HOÁ", Control<Button>(form, "btnInstall").Text);

                // The folder is patched behind the form's back; reselecting it must pick up the
                // new state.
                PatchEngine.ApplyPatch(game, null, PatchEngine.FindPatchDataFile(), p => { }, m => { });
                AssertState(form, game, "ĐÃ CÀI ĐẶT VIỆT HOÁ (Đã lưu bản sao lưu gốc an toàn)", true, true, true);
                Assert.Equal("CẬP NHẬT LẠI VIỆT HOÁ", Control<Button>(form, "btnInstall").Text);

                // Without the backup folder the patched game still reads as translated, but
                // restore turns off.
                Directory.Delete(Path.Combine(game, PatchEngine.BACKUP_DIR_NAME), true);
                AssertState(form, game, "ĐÃ CÀI ĐẶT VIỆT HOÁ (Không thấy thư mục sao lưu)", true, false, true);
            }
        }

        [Fact]
        public void TheStartLogReportsThePackageWithItsSize()
        {
            // No Show is called, so the line must be written while the form is built.
            var package = new FileInfo(PatchEngine.FindPatchDataFile());
            using (var form = new MainForm())
            {
                // The size is bytes divided by 1024 with one decimal, so 20480 bytes shows as 20.0
                // KB; both sides format with the same culture.
                Assert.Contains(string.Format("Đã tìm thấy gói dữ liệu: viethoa_cds.vhp ({0:0.0} KB)", package.Length / 1024.0),
                    Control<TextBox>(form, "txtLog").Text);
            }
        }

        [Fact]
        public void LaunchStartsTheGameInItsFolder()
        {
            string game = ConsoleTests.MakeGame(), started = Path.Combine(game, Stubs.GameStandIn.START_LOG);
            using (var form = new MainForm())
            {
                form.Show();
                Control<TextBox>(form, "txtGameDir").Text = game;
                Control<Button>(form, "btnLaunchGame").PerformClick();
                for (int i = 0; i < 100 && !File.Exists(started); i++) Thread.Sleep(100);
                // Finding the game folder in the line proves the game was started with that folder
                // as its working directory.
                Assert.Contains("started in " + game, File.ReadAllText(started));
            }
        }

        [Fact]
        public void EachFooterLinkCoversItsWordsAndCarriesItsOwnAddress()
        {
            using (var form = new MainForm())
            {
                // Single fails unless exactly one LinkLabel sits among the form's direct controls.
                var footer = form.Controls.OfType<LinkLabel>().Single();
                var expected = new Dictionary<string, string>
                {
                    { "thuvien.gallalia.cc", "https://thuvien.gallalia.cc/game/conflict-desert-storm/" },
                    { "viethoa.gallalia.cc", "https://viethoa.gallalia.cc" },
                    { "GitHub", "https://github.com/alsara/thu-vien-viet-hoa" },
                };
                // Each link's Start and Length cut its words out of the footer text, and LinkData
                // holds its target; ToDictionary throws if two links cover the same words.
                Assert.Equal(expected, footer.Links.Cast<LinkLabel.Link>()
                    .ToDictionary(l => footer.Text.Substring(l.Start, l.Length), l => (string)l.LinkData));
            }
        }
    }
}
