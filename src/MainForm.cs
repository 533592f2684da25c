/*
 * Windows Forms window that drives a game translation installer built on PatchEngine. The window
 * is drawn in code, and at start it logs whether the patch data file exists and tries to fill in
 * the game folder automatically. Every change to the folder text asks PatchEngine.InspectGameState
 * for the folder's state, which sets the status badge and which buttons are enabled. Install and
 * restore run on a worker thread and report back through SetProgress and AppendLog. Those two
 * methods marshal to the UI thread, and the isBusy flag keeps the buttons locked until the work
 * ends.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ConflictDesertStormVietHoa
{
    /// <summary>
    /// The fixed layout uses absolute pixel positions in a non-resizable 700-pixel-wide window, so
    /// controls line up at x = 24 with a usable width of 646.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private TextBox txtGameDir;
        private Button btnBrowse;
        private Label lblStatusBadge;
        private ProgressBar progressBar;
        private TextBox txtLog;
        private Button btnInstall;
        private Button btnRestore;
        private Button btnLaunchGame;

        /// <summary>
        /// While true, RefreshStateUI does nothing, so a text change during install or restore
        /// cannot re-enable the action buttons. SetBusy is the only method that sets this flag.
        /// </summary>
        private bool isBusy = false;

        /// <summary>
        /// Construction order matters: BuildUI must create the controls before InitDetection writes
        /// to the log and the folder box.
        /// </summary>
        public MainForm()
        {
            this.Text = "Conflict: Desert Storm — Việt hoá by Calnorix (thuvien.gallalia.cc)";
            this.Size = new Size(700, 548);
            this.MinimumSize = new Size(680, 548);
            // A fixed border plus no maximize box keeps the window at the size the absolute layout
            // assumes.
            this.MaximizeBox = false;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(20, 25, 21); // Dark military green
            this.ForeColor = Color.FromArgb(236, 240, 232);
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            // If the icon cannot be read from the running executable, the empty catch leaves the
            // default form icon in place.
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BuildUI();
            InitDetection();
        }

        /// <summary>
        /// All controls are created and wired here. Only the controls stored in fields are changed
        /// after startup.
        /// </summary>
        private void BuildUI()
        {
            // Header Panel
            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 92;
            // The header is painted on every repaint rather than built from child controls, so all
            // of its drawing lives in this handler.
            header.Paint += (sender, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (System.Drawing.Drawing2D.LinearGradientBrush brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                    header.ClientRectangle,
                    Color.FromArgb(38, 44, 30), Color.FromArgb(22, 28, 22),
                    System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                {
                    e.Graphics.FillRectangle(brush, header.ClientRectangle);
                }
                using (Pen pen = new Pen(Color.FromArgb(217, 155, 38), 2f))
                {
                    // The accent line is drawn at Height - 1, which is y = 91 for the 92-pixel
                    // header, so it sits on the bottom edge.
                    e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
                }

                // Circle emblem backdrop
                using (SolidBrush circleBg = new SolidBrush(Color.FromArgb(65, 217, 155, 38)))
                {
                    // The outer ring is 54 pixels wide at (20,18), which puts its center at
                    // (47,45). The inner disc at (32,30) is 30 pixels wide and has the same
                    // center, so the two shapes are concentric. The alpha of 65 makes the outer
                    // ring a translucent halo.
                    e.Graphics.FillEllipse(circleBg, 20, 18, 54, 54);
                }
                using (SolidBrush circleInner = new SolidBrush(Color.FromArgb(217, 155, 38)))
                {
                    e.Graphics.FillEllipse(circleInner, 32, 30, 30, 30);
                }

                using (Font f = new Font("Segoe UI", 15f, FontStyle.Bold))
                using (SolidBrush textBrush = new SolidBrush(Color.FromArgb(245, 218, 142)))
                {
                    e.Graphics.DrawString("CONFLICT: DESERT STORM — VIỆT HOÁ BY CALNORIX", f, textBrush, 86, 18);
                }
                using (Font f2 = new Font("Segoe UI", 9.5f, FontStyle.Regular))
                using (SolidBrush textBrush2 = new SolidBrush(Color.FromArgb(188, 204, 186)))
                {
                    e.Graphics.DrawString("100% Chiến dịch, Huấn luyện, Vũ khí & Bộ Font Pixel 134 dấu  •  thuvien.gallalia.cc", f2, textBrush2, 88, 52);
                }
            };
            this.Controls.Add(header);

            // Target Folder Section
            Label lblPath = new Label();
            lblPath.Text = "Thư mục cài đặt game Conflict: Desert Storm:";
            lblPath.Location = new Point(24, 108);
            lblPath.AutoSize = true;
            lblPath.ForeColor = Color.FromArgb(206, 218, 204);
            lblPath.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            this.Controls.Add(lblPath);

            txtGameDir = new TextBox();
            txtGameDir.Location = new Point(24, 133);
            txtGameDir.Size = new Size(520, 28);
            txtGameDir.BackColor = Color.FromArgb(28, 36, 30);
            txtGameDir.ForeColor = Color.White;
            txtGameDir.BorderStyle = BorderStyle.FixedSingle;
            txtGameDir.Font = new Font("Segoe UI", 10f);
            // Every edit to the path, typed or set in code, re-runs the state check. This is how
            // the buttons and badge stay in step with the folder.
            txtGameDir.TextChanged += (sender, e) => RefreshStateUI();
            this.Controls.Add(txtGameDir);

            btnBrowse = new Button();
            btnBrowse.Text = "Chọn thư mục...";
            btnBrowse.Location = new Point(554, 131);
            btnBrowse.Size = new Size(116, 30);
            btnBrowse.FlatStyle = FlatStyle.Flat;
            btnBrowse.BackColor = Color.FromArgb(46, 58, 48);
            btnBrowse.ForeColor = Color.White;
            btnBrowse.FlatAppearance.BorderColor = Color.FromArgb(84, 104, 86);
            btnBrowse.Cursor = Cursors.Hand;
            btnBrowse.Click += BtnBrowse_Click;
            this.Controls.Add(btnBrowse);

            // Status Badge
            lblStatusBadge = new Label();
            lblStatusBadge.Location = new Point(24, 172);
            lblStatusBadge.Size = new Size(646, 32);
            lblStatusBadge.TextAlign = ContentAlignment.MiddleLeft;
            lblStatusBadge.Padding = new Padding(10, 0, 0, 0);
            lblStatusBadge.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            // The badge text holds a literal "&", which a label would otherwise take as a mnemonic.
            lblStatusBadge.UseMnemonic = false;
            this.Controls.Add(lblStatusBadge);

            // Progress Bar
            progressBar = new ProgressBar();
            progressBar.Location = new Point(24, 214);
            progressBar.Size = new Size(646, 18);
            // The 0 to 100 range matches the clamping in SetProgress, so callers report progress
            // as a percentage.
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            this.Controls.Add(progressBar);

            // Installation Log
            txtLog = new TextBox();
            txtLog.Location = new Point(24, 242);
            txtLog.Size = new Size(646, 158);
            txtLog.Multiline = true;
            // The log is read-only and is filled only through AppendLog.
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.BackColor = Color.FromArgb(13, 17, 14);
            txtLog.ForeColor = Color.FromArgb(210, 226, 210);
            txtLog.BorderStyle = BorderStyle.FixedSingle;
            txtLog.Font = new Font("Consolas", 9.2f);
            this.Controls.Add(txtLog);

            // Action Buttons
            btnInstall = new Button();
            btnInstall.Text = "CÀI ĐẶT VIỆT HOÁ";
            btnInstall.Location = new Point(24, 416);
            btnInstall.Size = new Size(236, 46);
            btnInstall.FlatStyle = FlatStyle.Flat;
            btnInstall.BackColor = Color.FromArgb(194, 120, 18);
            btnInstall.ForeColor = Color.White;
            btnInstall.FlatAppearance.BorderSize = 0;
            btnInstall.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            btnInstall.Cursor = Cursors.Hand;
            btnInstall.Click += BtnInstall_Click;
            this.Controls.Add(btnInstall);

            btnRestore = new Button();
            btnRestore.Text = "Khôi phục Tiếng Anh gốc";
            btnRestore.Location = new Point(272, 416);
            btnRestore.Size = new Size(216, 46);
            btnRestore.FlatStyle = FlatStyle.Flat;
            btnRestore.BackColor = Color.FromArgb(42, 52, 44);
            btnRestore.ForeColor = Color.FromArgb(226, 232, 224);
            btnRestore.FlatAppearance.BorderColor = Color.FromArgb(76, 94, 78);
            btnRestore.Font = new Font("Segoe UI", 9.8f, FontStyle.Bold);
            btnRestore.Cursor = Cursors.Hand;
            btnRestore.Click += BtnRestore_Click;
            this.Controls.Add(btnRestore);

            btnLaunchGame = new Button();
            btnLaunchGame.Text = "Vào Game Ngay";
            btnLaunchGame.Location = new Point(500, 416);
            btnLaunchGame.Size = new Size(170, 46);
            btnLaunchGame.FlatStyle = FlatStyle.Flat;
            btnLaunchGame.BackColor = Color.FromArgb(34, 108, 59);
            btnLaunchGame.ForeColor = Color.White;
            btnLaunchGame.FlatAppearance.BorderSize = 0;
            btnLaunchGame.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            btnLaunchGame.Cursor = Cursors.Hand;
            btnLaunchGame.Click += BtnLaunchGame_Click;
            this.Controls.Add(btnLaunchGame);

            // Footer links
            LinkLabel lnkFooter = new LinkLabel();
            lnkFooter.Text = "Thư viện Việt hoá: thuvien.gallalia.cc   |   Xưởng Việt Hoá: viethoa.gallalia.cc   |   GitHub";
            lnkFooter.Location = new Point(24, 474);
            lnkFooter.AutoSize = true;
            lnkFooter.LinkColor = Color.FromArgb(245, 200, 92);
            lnkFooter.ActiveLinkColor = Color.FromArgb(253, 224, 71);
            lnkFooter.VisitedLinkColor = Color.FromArgb(245, 200, 92);
            lnkFooter.ForeColor = Color.FromArgb(148, 166, 150);
            // Clearing removes the default link that spans the whole text, so only the three
            // ranges added below respond to clicks.
            lnkFooter.Links.Clear();

            // Each link range is found by searching the label text. If a substring is not found,
            // that link is skipped rather than added at a bad offset.
            int idx1 = lnkFooter.Text.IndexOf("thuvien.gallalia.cc");
            if (idx1 >= 0) lnkFooter.Links.Add(idx1, "thuvien.gallalia.cc".Length, "https://thuvien.gallalia.cc/game/conflict-desert-storm/");
            int idx2 = lnkFooter.Text.IndexOf("viethoa.gallalia.cc");
            if (idx2 >= 0) lnkFooter.Links.Add(idx2, "viethoa.gallalia.cc".Length, "https://viethoa.gallalia.cc");
            int idx3 = lnkFooter.Text.IndexOf("GitHub");
            if (idx3 >= 0) lnkFooter.Links.Add(idx3, "GitHub".Length, "https://github.com/alsara/thu-vien-viet-hoa");

            lnkFooter.LinkClicked += (s, ev) =>
            {
                // The URL is stored as LinkData on each link. A click hands it to the shell to
                // open, and any launch failure is ignored.
                string dest = ev.Link.LinkData as string;
                if (!string.IsNullOrEmpty(dest)) { try { Process.Start(dest); } catch { } }
            };
            this.Controls.Add(lnkFooter);
        }

        /// <summary>
        /// Safe to call from the install and restore worker threads. Off the UI thread, it re-posts
        /// itself with BeginInvoke and returns without waiting. On the UI thread, it appends one
        /// line prefixed with the time as [HH:mm:ss].
        /// </summary>
        private void AppendLog(string msg)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<string>(AppendLog), msg);
                return;
            }
            txtLog.AppendText(string.Format("[{0:HH:mm:ss}] {1}{2}", DateTime.Now, msg, Environment.NewLine));
        }

        /// <summary>
        /// Marshals to the UI thread the same way AppendLog does. It then clamps the value so the
        /// ProgressBar never throws: 150 becomes 100 and -5 becomes 0.
        /// </summary>
        private void SetProgress(int val)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<int>(SetProgress), val);
                return;
            }
            progressBar.Value = Math.Max(0, Math.Min(100, val));
        }

        /// <summary>
        /// Runs once at startup. It reports whether the patch data file is present, then tries to
        /// detect the game folder.
        /// </summary>
        private void InitDetection()
        {
            AppendLog("Chào mừng bạn đến với trình cài đặt Việt Hoá Conflict: Desert Storm (Việt hoá by Calnorix)!");

            // Check VHP file existence
            string vhpPath = PatchEngine.FindPatchDataFile();
            if (File.Exists(vhpPath))
            {
                var fi = new FileInfo(vhpPath);
                // The size is shown in kilobytes with one decimal, so a 2560-byte file is logged
                // as 2.5 KB.
                AppendLog(string.Format("Đã tìm thấy gói dữ liệu: {0} ({1:0.0} KB)", Path.GetFileName(vhpPath), fi.Length / 1024.0));
            }
            else
            {
                AppendLog("[CẢNH BÁO] Không tìm thấy file data\\viethoa_cds.vhp! Hãy giải nén đầy đủ file ZIP.");
            }

            string detected = PatchEngine.AutoDetectGameDirectory();
            if (detected != null)
            {
                // Assigning the text fires TextChanged, which already calls RefreshStateUI. That
                // is why only the branch below calls it directly.
                txtGameDir.Text = detected;
                AppendLog("Đã tự động nhận diện thư mục game: " + detected);
            }
            else
            {
                // With no detected folder the text may not change, so the badge and buttons are
                // set here to match the empty path.
                RefreshStateUI();
                AppendLog("Chưa tự tìm thấy đường dẫn game. Hãy nhấn 'Chọn thư mục...' và chọn file DesertStorm.exe.");
            }
        }

        /// <summary>
        /// Maps the state PatchEngine reports for the current path onto the badge text, colors and
        /// button availability. Install is offered whenever the folder is valid, and its label
        /// changes to an update label once a translation is present. Restore is enabled only when a
        /// backup exists, and launch is enabled in every state except an invalid folder. A state
        /// not listed here leaves the controls as they were.
        /// </summary>
        private void RefreshStateUI()
        {
            if (isBusy) return;

            PatchEngine.GamePatchState state = PatchEngine.InspectGameState(txtGameDir.Text);

            switch (state)
            {
                case PatchEngine.GamePatchState.InvalidFolder:
                    lblStatusBadge.Text = "⚠ Chưa chọn đúng thư mục game (cần chứa DesertStorm.exe & catalog.dat)";
                    lblStatusBadge.BackColor = Color.FromArgb(68, 28, 28);
                    lblStatusBadge.ForeColor = Color.FromArgb(254, 202, 202);
                    btnInstall.Enabled = false;
                    btnRestore.Enabled = false;
                    btnLaunchGame.Enabled = false;
                    break;

                case PatchEngine.GamePatchState.EnglishOriginal:
                    lblStatusBadge.Text = "● Trạng thái: BẢN TIẾNG ANH GỐC — Sẵn sàng cài đặt Việt Hoá!";
                    lblStatusBadge.BackColor = Color.FromArgb(30, 58, 95);
                    lblStatusBadge.ForeColor = Color.FromArgb(191, 219, 254);
                    btnInstall.Text = "CÀI ĐẶT VIỆT HOÁ";
                    btnInstall.Enabled = true;
                    btnRestore.Enabled = false;
                    btnLaunchGame.Enabled = true;
                    break;

                case PatchEngine.GamePatchState.VietnameseWithBackup:
                    lblStatusBadge.Text = "✔ Trạng thái: ĐÃ CÀI ĐẶT VIỆT HOÁ (Đã lưu bản sao lưu gốc an toàn)";
                    lblStatusBadge.BackColor = Color.FromArgb(22, 66, 38);
                    lblStatusBadge.ForeColor = Color.FromArgb(187, 247, 208);
                    btnInstall.Text = "CẬP NHẬT LẠI VIỆT HOÁ";
                    btnInstall.Enabled = true;
                    btnRestore.Enabled = true;
                    btnLaunchGame.Enabled = true;
                    break;

                case PatchEngine.GamePatchState.VietnameseNoBackup:
                    lblStatusBadge.Text = "✔ Trạng thái: ĐÃ CÀI ĐẶT VIỆT HOÁ (Không thấy thư mục sao lưu)";
                    lblStatusBadge.BackColor = Color.FromArgb(22, 66, 38);
                    lblStatusBadge.ForeColor = Color.FromArgb(187, 247, 208);
                    btnInstall.Text = "CẬP NHẬT LẠI VIỆT HOÁ";
                    btnInstall.Enabled = true;
                    btnRestore.Enabled = false;
                    btnLaunchGame.Enabled = true;
                    break;
            }
        }

        /// <summary>
        /// The user picks the game executable rather than a folder, and its containing directory
        /// becomes the path.
        /// </summary>
        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "Chọn file DesertStorm.exe trong thư mục cài game";
                ofd.Filter = "Conflict: Desert Storm (DesertStorm.exe)|DesertStorm.exe|Tất cả file (*.exe)|*.exe";
                if (ofd.ShowDialog(this) == DialogResult.OK)
                {
                    string dir = Path.GetDirectoryName(ofd.FileName);
                    // If NormalizeGameDir returns null, the raw directory is still shown, so the
                    // state check can report it as an invalid folder. The assignment triggers
                    // RefreshStateUI through TextChanged.
                    txtGameDir.Text = PatchEngine.NormalizeGameDir(dir) ?? dir;
                }
            }
        }

        /// <summary>
        /// Locks or unlocks the whole form around long-running work. The flag is set first, so that
        /// when busy is false the call to RefreshStateUI is not skipped and it restores the buttons
        /// that fit the folder's current state.
        /// </summary>
        private void SetBusy(bool busy)
        {
            isBusy = busy;
            txtGameDir.Enabled = !busy;
            btnBrowse.Enabled = !busy;

            if (busy)
            {
                btnInstall.Enabled = false;
                btnRestore.Enabled = false;
                btnLaunchGame.Enabled = false;
            }
            else
            {
                RefreshStateUI();
            }
        }

        /// <summary>
        /// Async void because it is an event handler. All exceptions from the work are caught
        /// below, so none escapes to the message loop.
        /// </summary>
        private async void BtnInstall_Click(object sender, EventArgs e)
        {
            string gameDir = PatchEngine.NormalizeGameDir(txtGameDir.Text);
            // An unusable path ends the click silently. The button is normally disabled in that
            // case anyway.
            if (gameDir == null) return;

            // The user is asked before the running game is closed. Answering No cancels the
            // install before anything is locked or changed.
            if (PatchEngine.IsGameRunning())
            {
                DialogResult res = MessageBox.Show(this, 
                    "Phát hiện game DesertStorm.exe đang chạy. Đóng game để cập nhật?", 
                    "Game đang chạy", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (res == DialogResult.Yes)
                    PatchEngine.CloseRunningGame();
                else return;
            }

            // The patch file is located again at click time, so a file added after startup is
            // still found.
            string vhpPath = PatchEngine.FindPatchDataFile();

            // Controls are locked and the bar reset before the worker starts, so no second click
            // can start a parallel run.
            SetBusy(true);
            SetProgress(0);

            try
            {
                // The patch runs on a thread-pool thread to keep the window responsive. The
                // SetProgress and AppendLog callbacks reach the UI through their own marshaling.
                // Awaiting the task rethrows any exception from the patch into the catch below.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    PatchEngine.ApplyPatch(gameDir, null, vhpPath, SetProgress, AppendLog);
                });

                // The form is unlocked before the modal message, so the badge already shows the
                // new state behind the dialog.
                SetBusy(false);
                MessageBox.Show(this, "Đã cài đặt Bản Việt Hoá Conflict: Desert Storm thành công!\n\nToàn bộ 3 bài huấn luyện, 15 màn chiến dịch Bão Táp Sa Mạc và 134 chữ cái Tiếng Việt có dấu đã sẵn sàng. Chúc bạn chỉ huy tiểu đội thắng lợi!", 
                    "Cài đặt thành công", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AppendLog("[LỖI] " + ex.Message);
                // The failure path also unlocks the form, so controls are never left disabled
                // after an error.
                SetBusy(false);
                MessageBox.Show(this, "Có lỗi xảy ra:\n" + ex.Message, "Lỗi cài đặt", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void BtnRestore_Click(object sender, EventArgs e)
        {
            string gameDir = PatchEngine.NormalizeGameDir(txtGameDir.Text);
            if (gameDir == null) return;

            // Unlike install, a running game is closed here without asking the user first.
            if (PatchEngine.IsGameRunning())
                PatchEngine.CloseRunningGame();

            SetBusy(true);
            SetProgress(0);

            try
            {
                // Restore uses the same pattern as install: it runs on a worker thread, and
                // failures surface through await into the catch.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    PatchEngine.RestoreOriginalEnglish(gameDir, SetProgress, AppendLog);
                });

                SetBusy(false);
                MessageBox.Show(this, "Đã khôi phục game về Tiếng Anh nguyên bản!", "Khôi phục hoàn tất", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AppendLog("[LỖI] " + ex.Message);
                SetBusy(false);
                MessageBox.Show(this, "Không thể khôi phục:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Starts the game directly rather than through a background task. Nothing happens if the
        /// executable is missing from the normalized folder.
        /// </summary>
        private void BtnLaunchGame_Click(object sender, EventArgs e)
        {
            string gameDir = PatchEngine.NormalizeGameDir(txtGameDir.Text);
            if (gameDir == null) return;

            string exePath = Path.Combine(gameDir, PatchEngine.EXE_NAME);
            if (File.Exists(exePath))
            {
                try
                {
                    var psi = new ProcessStartInfo(exePath);
                    // The working directory is set to the game folder, so any paths relative to
                    // the current directory resolve there rather than in the installer's folder.
                    psi.WorkingDirectory = gameDir;
                    Process.Start(psi);
                }
                catch (Exception ex)
                {
                    // A failed launch is reported in a dialog and is not written to the log.
                    MessageBox.Show(this, "Không thể mở game: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
