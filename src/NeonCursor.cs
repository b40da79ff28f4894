/*
 * A Windows Forms cursor customizer with a built-in self-updater. MainForm sends each cursor edit,
 * apply and restore through CursorService inside Run, which blocks the footer buttons and shows
 * any error in a message box. The shared `updating` flag stops change handlers from reacting while
 * code itself sets control values. For updates, Updates.Check reads release.json from the
 * configured server, validates it and compares it with the local build.json. Stage then downloads
 * and verifies the package and writes a copy of the running exe plus plan.json to a temp folder.
 * That copy runs with --update, waits for this process to exit, installs the package and restarts
 * the program.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace NeonCursor {
    /// <summary>
    /// Main window: quick size choice, per-role image and hotspot editing, preview, apply/restore,
    /// the keep-after-restart choice and the update row.
    /// </summary>
    internal sealed class MainForm : Form {
        private readonly CursorService service;
        /// <summary>
        /// The size list's index i stands for 32 + 16·i pixels.
        /// </summary>
        private readonly ComboBox size=new ComboBox(), role=new ComboBox();
        private readonly NumericUpDown hx=new NumericUpDown(), hy=new NumericUpDown();
        private readonly PreviewPanel preview=new PreviewPanel();
        private readonly Label source=new Label(), status=new Label(), note=new Label();
        private readonly Button apply=new Button(), restore=new Button();
        private readonly Button updateButton=new Button();
        private readonly CheckBox keepAfterRestart=new CheckBox();
        private readonly Label updateStatus=new Label();
        private readonly LinkLabel checkUpdates=new LinkLabel();
        private readonly CancellationTokenSource lifetime=new CancellationTokenSource();
        private readonly System.Windows.Forms.Timer updateTimer=new System.Windows.Forms.Timer();
        /// <summary>
        /// The release found by the last successful check, or null if none is newer or the check
        /// failed; InstallUpdate installs only this.
        /// </summary>
        private ReleaseInfo available;
        /// <summary>
        /// `checking` and `installing` keep the async update handlers from overlapping; `updating`
        /// makes value-change handlers return early while code fills the controls.
        /// </summary>
        private bool checking, installing, updating;

        /// <summary>
        /// Passing online as false skips the check on first show and never starts the periodic
        /// timer, so the form makes no network calls unless the link is clicked.
        /// </summary>
        public MainForm(CursorService cursorService, bool online = true) {
            service = cursorService;
            Text = service.Installed ? "NeonCursor" : "NeonCursor Portable";
            ClientSize = new Size(760, 775);
            MinimumSize = new Size(776, 814);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Malgun Gothic", 10F);
            BackColor = Color.FromArgb(246, 248, 242);
            AutoScaleMode = AutoScaleMode.Dpi;

            // Seven rows, top to bottom: header, size choice, editor/preview split, status text,
            // keep-after-restart box, update row, footer.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(26), ColumnCount = 1, RowCount = 7 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 73));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 73));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 57));
            Controls.Add(layout);

            var title = new Label { Text = "NeonCursor", Font = new Font(Font.FontFamily, 25, FontStyle.Bold), Dock = DockStyle.Fill };
            var subtitle = new Label { Text = "크기와 이미지는 내 취향대로. 언제든 원래대로.", Dock = DockStyle.Bottom, Height = 25, ForeColor = Color.DimGray };
            var header = new Panel { Dock = DockStyle.Fill };
            header.Controls.Add(title); header.Controls.Add(subtitle);
            layout.Controls.Add(header, 0, 0);

            var quick = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 18, 0, 0), WrapContents = false };
            quick.Controls.Add(new Label { Text = "전체 커서 크기", AutoSize = true, Margin = new Padding(0, 7, 18, 0) });
            size.DropDownStyle = ComboBoxStyle.DropDownList;
            size.Width = 160;
            // Seven entries, 32 through 128 pixels.
            for (int i = 32; i <= 128; i += 16) size.Items.Add(i + " px");
            // Inverse of the index mapping: a saved size of 64 gives (64 − 32) / 16 = index 2.
            size.SelectedIndex = (service.Settings.Size - 32) / 16;
            quick.Controls.Add(size);
            quick.Controls.Add(new Label { Text = "17종에 함께 적용", AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(16, 7, 0, 0) });
            layout.Controls.Add(quick, 0, 1);

            var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44));
            layout.Controls.Add(split, 0, 2);
            var controls = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 10, 18, 0) };
            split.Controls.Add(controls, 0, 0);
            controls.Controls.Add(new Label { Text = "커서 이미지 바꾸기", AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
            role.DropDownStyle = ComboBoxStyle.DropDownList;
            role.Width = 330;
            role.Items.AddRange(Roles.All);
            role.SelectedIndex = 0;
            role.Margin = new Padding(0, 15, 0, 12);
            controls.Controls.Add(role);
            var actions = new FlowLayoutPanel { Width = 342, Height = 43, WrapContents = false };
            var importButton = new Button { Text = "이미지 불러오기", Width = 156, Height = 34 };
            var defaultButton = new Button { Text = "기본 이미지 사용", Width = 156, Height = 34 };
            actions.Controls.Add(importButton); actions.Controls.Add(defaultButton);
            controls.Controls.Add(actions);
            source.Size = new Size(328, 44); source.AutoEllipsis = true; source.ForeColor = Color.DimGray; source.Margin = new Padding(0, 8, 0, 4);
            controls.Controls.Add(source);
            var hotspot = new FlowLayoutPanel { Width = 335, Height = 37 };
            hotspot.Controls.Add(new Label { Text = "클릭 위치", AutoSize = true, Margin = new Padding(0, 6, 13, 0) });
            // Hotspot coordinates are limited to 0–63, matching the 64-pixel images the preview
            // shows.
            foreach (var box in new[] { hx, hy }) { box.Minimum = 0; box.Maximum = 63; box.Width = 66; }
            hotspot.Controls.Add(new Label { Text = "X", AutoSize = true, Margin = new Padding(0, 6, 2, 0) });
            hotspot.Controls.Add(hx);
            hotspot.Controls.Add(new Label { Text = "Y", AutoSize = true, Margin = new Padding(9, 6, 2, 0) });
            hotspot.Controls.Add(hy);
            controls.Controls.Add(hotspot);
            note.Size = new Size(332, 66); note.ForeColor = Color.DimGray; note.Font = new Font(Font.FontFamily, 9F);
            controls.Controls.Add(note);

            var previewLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, Padding = new Padding(9, 4, 0, 0) };
            previewLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            previewLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            preview.Dock = DockStyle.Fill; previewLayout.Controls.Add(preview, 0, 0);
            previewLayout.Controls.Add(new Label { Text = "확대 미리보기 · PNG는 클릭 위치 지정 가능", Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 8.5F), TextAlign = ContentAlignment.MiddleCenter }, 0, 1);
            split.Controls.Add(previewLayout, 1, 0);

            status.Dock = DockStyle.Fill; status.ForeColor = Color.FromArgb(69, 81, 63); status.Padding = new Padding(0, 14, 0, 0);
            status.Text = "원하는 설정을 고른 다음 ‘적용’을 누르세요.\n삭제 전에는 ‘원래대로 복구’를 실행하세요.";
            layout.Controls.Add(status, 0, 3);
            keepAfterRestart.Text = "Windows 재시작 후에도 적용 유지 (다음 로그인 시 자동 적용)";
            keepAfterRestart.Checked = service.Settings.KeepAfterRestart;
            keepAfterRestart.Dock = DockStyle.Fill;
            layout.Controls.Add(keepAfterRestart, 0, 4);

            var updateRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            updateRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            updateRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            updateRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            updateStatus.Text = "업데이트 확인 대기";
            updateStatus.Dock = DockStyle.Fill;
            updateStatus.TextAlign = ContentAlignment.MiddleLeft;
            updateStatus.AutoEllipsis = true;
            checkUpdates.Text = "다시 확인";
            checkUpdates.Dock = DockStyle.Fill;
            checkUpdates.TextAlign = ContentAlignment.MiddleCenter;
            updateButton.Text = "업데이트"; updateButton.Enabled = false; updateButton.Dock = DockStyle.Fill;
            updateButton.Margin = new Padding(4, 7, 0, 7);
            updateRow.Controls.Add(updateStatus, 0, 0);
            updateRow.Controls.Add(checkUpdates, 1, 0);
            updateRow.Controls.Add(updateButton, 2, 0);
            layout.Controls.Add(updateRow, 0, 5);

            var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115));
            var version = new Label { Text = "v" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + (service.Installed ? " · INSTALLED" : " · PORTABLE"), ForeColor = Color.Gray, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            footer.Controls.Add(version, 0, 0);
            restore.Text = "원래대로 복구"; restore.Dock = DockStyle.Fill; restore.Margin = new Padding(4, 6, 10, 6);
            footer.Controls.Add(restore, 1, 0);
            apply.Text = "적용"; apply.BackColor = Color.FromArgb(212, 255, 0); apply.FlatStyle = FlatStyle.Flat; apply.Dock = DockStyle.Fill; apply.Margin = new Padding(0, 6, 0, 6);
            footer.Controls.Add(apply, 2, 0);
            layout.Controls.Add(footer, 0, 6);

            // For example, index 3 stores 32 + 3·16 = 80.
            size.SelectedIndexChanged += delegate { service.Settings.Size = 32 + size.SelectedIndex * 16; };
            role.SelectedIndexChanged += delegate { RefreshPreview(); };
            importButton.Click += delegate {
                using (var dialog = new OpenFileDialog { Filter = "Cursor images (*.png;*.cur;*.ani)|*.png;*.cur;*.ani", Title = "커서 이미지 선택", CheckFileExists = true }) {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        Run(delegate { service.Import(SelectedRole(), dialog.FileName); RefreshPreview(); status.Text = "이미지를 불러왔습니다. ‘적용’을 눌러 윈도우에 반영하세요."; });
                }
            };
            defaultButton.Click += delegate { Run(delegate { service.ClearCustom(SelectedRole()); RefreshPreview(); status.Text = "기본 이미지를 선택했습니다. ‘적용’을 눌러 반영하세요."; }); };
            hx.ValueChanged += delegate { HotspotEdited(); };
            hy.ValueChanged += delegate { HotspotEdited(); };
            // Both boxes are set while `updating` is true, so their ValueChanged handlers do
            // nothing; the single HotspotEdited call afterwards then stores X and Y together.
            preview.HotspotChanged += delegate(int x, int y) { updating = true; hx.Value = x; hy.Value = y; updating = false; HotspotEdited(); };
            apply.Click += delegate { Run(delegate { service.Apply(); status.Text = service.Settings.Size + "픽셀로 적용했습니다.\n프로그램을 닫아도 현재 설정은 유지됩니다."; restore.Enabled = true; }); };
            restore.Click += delegate { Run(delegate { service.Restore(); status.Text = "처음 적용하기 전의 커서 설정으로 복구했습니다."; }); };
            // Restore is only offered once a backup file exists.
            restore.Enabled = File.Exists(service.BackupPath);
            RefreshPreview();
            // A warning from service start-up replaces the default instructions.
            if (service.StartupWarning != null) status.Text = service.StartupWarning;
            // The service may not accept the change, so the box is reset from the saved setting
            // afterwards; `updating` keeps that reset from running this handler again.
            keepAfterRestart.CheckedChanged += delegate {
                if (updating) return;
                Run(delegate { service.SetKeepAfterRestart(keepAfterRestart.Checked); });
                updating = true;
                keepAfterRestart.Checked = service.Settings.KeepAfterRestart;
                updating = false;
                status.Text = service.Settings.KeepAfterRestart
                    ? "마지막으로 적용한 커서를 다음 로그인 때 자동으로 적용합니다."
                    : "현재 커서는 유지하고, 다음 로그인부터 원래 설정을 사용합니다.";
            };
            checkUpdates.LinkClicked += async delegate { await CheckForUpdates(); };
            updateButton.Click += async delegate { await InstallUpdate(); };
            // 14,400,000 ms is four hours between automatic checks.
            updateTimer.Interval = 14400000;
            updateTimer.Tick += async delegate { await CheckForUpdates(); };
            if (online) {
                Shown += async delegate { await CheckForUpdates(); };
                updateTimer.Start();
            }
            // Cancelling the token lets pending checks and installs stop without touching the
            // closed form's controls.
            FormClosed += delegate {
                lifetime.Cancel();
                updateTimer.Stop();
                updateTimer.Dispose();
            };
        }

        /// <summary>
        /// Skips if a check or install is running. The network work runs on a worker thread, and
        /// the result is shown back on the UI thread. Success resets the timer to four hours. A
        /// failure clears `available` and retries after 60,000 ms (one minute). Errors after the
        /// form has closed are ignored silently.
        /// </summary>
        private async Task CheckForUpdates() {
            if (checking || installing) return;
            checking = true; checkUpdates.Enabled = false; updateButton.Enabled = false;
            updateStatus.Text = "최신 버전 확인 중…";
            try {
                available = await Task.Run(() => Updates.Check(service.Root, lifetime.Token));
                // This return still runs the finally block, so `checking` is cleared.
                if (lifetime.IsCancellationRequested) return;
                updateStatus.Text = available == null ? "최신 버전입니다." : "새 버전 v" + available.version + " · 빌드 " + available.count;
                updateButton.Enabled = available != null;
                updateTimer.Interval = 14400000;
            } catch (Exception) {
                if (!lifetime.IsCancellationRequested) {
                    available = null;
                    updateStatus.Text = "업데이트 확인 실패 · 인터넷 연결 후 다시 확인";
                    updateTimer.Interval = 60000;
                }
            }
            finally {
                checking = false;
                if (!lifetime.IsCancellationRequested) checkUpdates.Enabled = true;
            }
        }

        /// <summary>
        /// Stages the update off the UI thread and starts the helper copy. It then polls every 100
        /// ms, up to 100 times (about ten seconds), for the helper's "ready" file. The helper
        /// writes that file once it has read its plan, so closing the form at that point lets the
        /// helper's wait on this process finish. If the helper exits first, or the file never
        /// appears, the helper is killed when still running and an error is shown.
        /// </summary>
        private async Task InstallUpdate() {
            if (available == null || installing) return;
            installing = true; Enabled = false;
            updateStatus.Text = "최신 버전 다운로드 및 파일 검증 중…";
            try {
                string folder = await Task.Run(() => Updates.Stage(service.Root, service.Installed, available, lifetime.Token));
                if (lifetime.IsCancellationRequested) return;
                // Disposing the Process object only releases the handle; the helper keeps running.
                using (var helper = Updates.StartHelper(folder)) {
                    for (int i = 0; i < 100 && !File.Exists(Path.Combine(folder, "ready")); i++) {
                        if (helper.HasExited) throw new IOException("업데이트 준비가 중단되었습니다.");
                        await Task.Delay(100);
                    }
                    if (!File.Exists(Path.Combine(folder, "ready"))) { if (!helper.HasExited) helper.Kill(); throw new IOException("업데이트 준비 시간이 초과되었습니다. 다시 시도해 주세요."); }
                }
                Enabled = true; // Mono does not close a disabled form
                Close();
            } catch (Exception ex) { if (!lifetime.IsCancellationRequested) { Program.Error(ex); updateStatus.Text = "업데이트 실패 · 다시 시도할 수 있습니다."; } }
            finally {
                installing = false;
                if (!lifetime.IsCancellationRequested) Enabled = true;
            }
        }

        /// <summary>
        /// The role list holds the CursorRole objects from Roles.All.
        /// </summary>
        private CursorRole SelectedRole() { return (CursorRole)role.SelectedItem; }

        /// <summary>
        /// Runs the action synchronously on the UI thread. Any exception becomes a message box
        /// instead of propagating. Restore's enabled state is then recomputed from the backup file,
        /// whatever the action set it to.
        /// </summary>
        private void Run(Action action) {
            apply.Enabled = false;
            restore.Enabled = false;
            UseWaitCursor = true;
            try { action(); }
            catch (Exception ex) { Program.Error(ex); }
            finally {
                UseWaitCursor = false;
                apply.Enabled = true;
                restore.Enabled = File.Exists(service.BackupPath);
            }
        }

        /// <summary>
        /// Only a custom PNG takes its hotspot from these boxes; for CUR and ANI, and for the
        /// default image, edits are ignored. An accepted edit is saved at once.
        /// </summary>
        private void HotspotEdited() {
            if (updating) return;
            var cursor = service.Custom(SelectedRole());
            if (cursor == null || Path.GetExtension(cursor.RelativePath).ToLowerInvariant() != ".png") return;
            cursor.HotX = (int)hx.Value; cursor.HotY = (int)hy.Value;
            preview.HotX = cursor.HotX; preview.HotY = cursor.HotY; preview.Invalidate();
            service.Save();
        }

        /// <summary>
        /// `updating` is raised for the whole refresh so filling hx/hy does not trigger
        /// HotspotEdited and save values back. An editable PNG shows its normalized image and
        /// stored hotspot. Other files are rendered by Native at 64 pixels on the panel colour, and
        /// their hotspot is read from the file.
        /// </summary>
        private void RefreshPreview() {
            updating = true;
            try {
                var role = SelectedRole();
                var custom = service.Custom(role);
                var editable = custom != null && Path.GetExtension(custom.RelativePath).ToLowerInvariant() == ".png";
                string path = service.PreviewPath(role);
                var image = editable ? CursorImage.NormalizePng(path) : Native.Preview(path, 64, preview.BackColor);
                // The previous image is disposed before it is replaced.
                if (preview.Image != null) preview.Image.Dispose();
                preview.Image = image; preview.EditHotspot = editable; hx.Enabled = hy.Enabled = editable;
                var point = editable
                    ? new Point(custom.HotX, custom.HotY)
                    : Native.Hotspot(path);
                // Clamped to the boxes' range, e.g. a file hotspot of (70, −3) shows as (63, 0).
                hx.Value = Math.Max(0, Math.Min(63, point.X));
                hy.Value = Math.Max(0, Math.Min(63, point.Y));
                preview.HotX = (int)hx.Value;
                preview.HotY = (int)hy.Value;
                source.Text = custom == null ? "기본 Neon Lime 이미지" : (custom.OriginalName ?? Path.GetFileName(custom.RelativePath));
                note.Text = editable
                    ? "미리보기에서 실제 클릭할 지점을 누르세요.\n투명한 PNG 이미지가 가장 자연스럽습니다."
                    : "PNG · CUR · ANI, 파일당 최대 8MB\nCUR·ANI는 파일에 저장된 클릭 위치를 사용합니다.";
                preview.Invalidate();
            } catch (Exception ex) {
                // On a read failure the preview is emptied, hotspot editing turned off and the
                // exception text shown in the note.
                if (preview.Image != null) { preview.Image.Dispose(); preview.Image = null; }
                preview.EditHotspot = false; hx.Enabled = hy.Enabled = false;
                source.Text = "이미지를 읽을 수 없습니다. 기본 이미지를 선택하거나 다시 불러오세요."; note.Text = ex.Message; preview.Invalidate();
            } finally { updating = false; }
        }
    }

    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            // Every path the program uses is relative to the folder of the running executable.
            string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            try {
                // The first argument chooses a mode; with none the window opens. "--update" also
                // needs the staged folder as the second argument.
                switch (args.Length == 0 ? "" : args[0]) {
                    case "--startup": new CursorService(root).ApplyAtStartup(); return 0;
                    case "--self-test": return SelfTest.Run(root);
                    case "--integration-test": return SelfTest.Integration(root);
                    case "--uninstall": new CursorService(root).PrepareForUninstall(); return 0;
                    case "--update": Update(args[1]); return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var service = new CursorService(root);
                // Start-up handling is set up before the window is created.
                service.InitializeStartup();
                Application.Run(new MainForm(service));
                return 0;
            } catch (Exception ex) { Error(ex); return 1; }
        }

        internal static void Error(Exception ex) {
            MessageBox.Show(ex.Message, "NeonCursor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // The update helper, run from the staged copy: lets the form close, replaces the program, starts it again.
        private static void Update(string folder) {
            var plan = Updates.Json<UpdatePlan>(File.ReadAllText(Path.Combine(folder, "plan.json")));
            // Written right after the plan is read; the waiting form sees it and closes itself.
            File.WriteAllText(Path.Combine(folder, "ready"), "");
            try { // the same start time, within a second (Mono reads it with a small drift), tells a reused id apart
                // A parent that has already exited makes these calls throw, which the catches
                // treat as "already gone". File times are 100 ns ticks, so the limit is 10,000,000
                // ticks.
                using (var parent = Process.GetProcessById(plan.ParentId))
                    if (Math.Abs(parent.StartTime.ToFileTimeUtc() - plan.ParentStarted) < TimeSpan.TicksPerSecond) parent.WaitForExit();
            } catch (ArgumentException) { } catch (InvalidOperationException) { }
            // An installed copy is updated by running msiexec on the staged package and waiting
            // for it. A portable copy gets its files rewritten in place without a pre-write hook.
            if (plan.Installed) using (var msi = Process.Start("msiexec", "/i \"" + plan.Package + "\"")) msi.WaitForExit();
            else Updates.InstallPortable(plan.TargetRoot, File.ReadAllBytes(plan.Package), plan.Release, null);
            // The new program is started from the target folder; only the Process handle is
            // disposed.
            using (Process.Start(Path.Combine(plan.TargetRoot, "NeonCursor.exe"))) { }
        }
    }

    /// <summary>
    /// Shows the cursor image enlarged with a crosshair on the hotspot. When EditHotspot is set, a
    /// click reports the clicked image pixel through HotspotChanged.
    /// </summary>
    internal sealed class PreviewPanel : Panel {
        public Image Image;
        public bool EditHotspot;
        public int HotX, HotY;
        public event Action<int, int> HotspotChanged;

        public PreviewPanel() {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.FromArgb(28, 34, 38);
        }

        // The image at the largest whole-number scale that fits, centred.
        private Rectangle Picture() {
            // For a 300×280 panel and a 64×64 image the scale is min(4, 4) = 4, giving 256×256 at
            // (22, 12). The scale never drops below 1, even in a panel smaller than the image.
            // Callers must check that Image is not null first.
            int scale = Math.Max(1, Math.Min(ClientSize.Width / Image.Width, ClientSize.Height / Image.Height));
            return new Rectangle((ClientSize.Width - Image.Width * scale) / 2, (ClientSize.Height - Image.Height * scale) / 2, Image.Width * scale, Image.Height * scale);
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (Image == null) return;
            var picture = Picture();
            // The scale is recovered from the picture width, which is an exact multiple of the
            // image width.
            int scale = picture.Width / Image.Width;
            // Nearest-neighbour drawing with half-pixel offset keeps each source pixel a sharp
            // square block.
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
            e.Graphics.DrawImage(Image, picture);
            // Marks the centre of the hotspot pixel: at scale 4 with HotX 5, x = picture.X + 20 +
            // 2.
            int x = picture.X + HotX * scale + scale / 2, y = picture.Y + HotY * scale + scale / 2;
            using (var pen = new Pen(Color.FromArgb(255, 64, 160), 2)) {
                e.Graphics.DrawLine(pen, x - 10, y, x + 10, y);
                e.Graphics.DrawLine(pen, x, y - 10, x, y + 10);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e) {
            base.OnMouseClick(e);
            if (!EditHotspot || Image == null || HotspotChanged == null) return;
            var picture = Picture();
            if (picture.Contains(e.Location))
                HotspotChanged((e.X - picture.X) * Image.Width / picture.Width, (e.Y - picture.Y) * Image.Height / picture.Height);
        }
    }

    internal static class Updates {
        /// <summary>
        /// build.json in the program folder describes the build that is running.
        /// </summary>
        public static BuildInfo Current(string root) { return Json<BuildInfo>(File.ReadAllText(Path.Combine(root, "build.json"))); }

        public static T Json<T>(string text) { return new JavaScriptSerializer().Deserialize<T>(text); }

        public static string Hash(byte[] data) {
            // Lowercase hex without dashes, the same form ValidateRelease requires for sha256.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        public static bool IsNewer(BuildInfo release, BuildInfo current) {
            // Both checks must pass: a higher build count and a version that is not lower. Count
            // 95 against 90 at the same version 1.2.3 is newer; a higher count with a lower
            // version is not.
            return release.count > current.count && new Version(release.version) >= new Version(current.version);
        }

        // A release's version x.y.z agrees with its build count when z is the count divided by 30.
        public static void ValidateRelease(ReleaseInfo release) {
            // For example, version 1.0.3 with count 95 passes, since 95 / 30 = 3. The commit must
            // be 40 lowercase hex digits. A malformed version string makes the Version constructor
            // throw before any of these checks.
            bool valid = new Version(release.version).Build == release.count / 30 && Regex.IsMatch(release.commit ?? "", "^[0-9a-f]{40}$") && release.downloads != null;
            foreach (var kind in new[] { "windows", "windowsInstaller" }) {
                DownloadInfo asset;
                // Both the zip and the msi entry must be present, with a path built from the
                // release version, a 64-digit lowercase hex hash and a positive size; any miss
                // rejects the whole release.
                valid = valid && release.downloads.TryGetValue(kind, out asset) && asset != null
                    && asset.path == "downloads/NeonCursor-Windows-" + release.version + (kind == "windows" ? ".zip" : ".msi")
                    && Regex.IsMatch(asset.sha256 ?? "", "^[0-9a-f]{64}$") && asset.bytes > 0;
            }
            if (!valid) throw new InvalidDataException("업데이트 정보가 올바르지 않습니다.");
        }

        public static void VerifyPackage(byte[] data, DownloadInfo asset) {
            // The length must match exactly as well as the SHA-256 hash.
            if (data.Length != asset.bytes || Hash(data) != asset.sha256) throw new InvalidDataException("내려받은 업데이트 파일이 손상되었습니다.");
        }

        // In the order they are written: the exe last.
        public static List<string> PayloadNames() {
            // Paths relative to the program folder. The portable zip must hold exactly these under
            // a "NeonCursor/" prefix.
            var names = new List<string> { "build.json" };
            foreach (var role in Roles.All) names.Add("Assets/cursors/" + role.File);
            names.Add("NeonCursor.exe.config");
            names.Add("NeonCursor.exe");
            return names;
        }

        /// <summary>
        /// Each entry must start with "NeonCursor/" (11 characters removed), name a payload file
        /// and appear only once, compared case-insensitively; folder entries therefore fail too.
        /// With no extras and no duplicates, an equal count means every payload file is present.
        /// The packaged build.json must then agree with the release on version, count and commit.
        /// All contents are returned in memory.
        /// </summary>
        public static Dictionary<string, byte[]> PortableFiles(byte[] zip, BuildInfo release) {
            var payload = PayloadNames();
            var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read)) {
                foreach (var entry in archive.Entries) {
                    string name = entry.FullName.StartsWith("NeonCursor/") ? entry.FullName.Substring(11) : null;
                    if (name == null || !payload.Contains(name) || files.ContainsKey(name)) throw new InvalidDataException("업데이트 파일에 허용되지 않는 항목이 있습니다: " + entry.FullName);
                    using (var stream = entry.Open())
                    using (var memory = new MemoryStream()) { stream.CopyTo(memory); files.Add(name, memory.ToArray()); }
                }
            }
            if (files.Count != payload.Count) throw new InvalidDataException("업데이트 파일이 완전하지 않습니다.");
            var packaged = Json<BuildInfo>(Encoding.UTF8.GetString(files["build.json"]));
            if (packaged.version != release.version || packaged.count != release.count || packaged.commit != release.commit) throw new InvalidDataException("업데이트 파일의 빌드 정보가 다릅니다.");
            return files;
        }

        /// <summary>
        /// Refuses to run in a folder marked as installed. Files are written in PayloadNames order,
        /// and each one's old content is kept before it is overwritten. On any failure, the files
        /// written so far are undone in reverse order: new files are deleted and old ones
        /// rewritten, then the error is rethrown. FileShare.None makes a file that is in use fail
        /// to open, which triggers that rollback.
        /// </summary>
        public static void InstallPortable(string target, byte[] zip, ReleaseInfo release, Action<string> beforeWrite) {
            if (File.Exists(Path.Combine(target, "installed.mode"))) throw new InvalidOperationException("설치된 프로그램은 설치 파일로 업데이트합니다.");
            var files = PortableFiles(zip, release);
            var previous = new List<KeyValuePair<string, byte[]>>();
            try {
                foreach (var name in PayloadNames()) {
                    string path = Path.Combine(target, name);
                    if (beforeWrite != null) beforeWrite(path);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Checked before opening, because OpenOrCreate creates the file.
                    bool existed = File.Exists(path);
                    using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    using (var old = new MemoryStream()) {
                        stream.CopyTo(old);
                        previous.Add(new KeyValuePair<string, byte[]>(path, existed ? old.ToArray() : null));
                        // OpenOrCreate keeps the old length, so the file is truncated before the
                        // new bytes are written.
                        stream.SetLength(0);
                        stream.Write(files[name], 0, files[name].Length);
                    }
                }
            } catch {
                for (int i = previous.Count - 1; i >= 0; i--) {
                    if (previous[i].Value == null) File.Delete(previous[i].Key); else File.WriteAllBytes(previous[i].Key, previous[i].Value);
                }
                throw;
            }
        }

        /// <summary>
        /// An installed copy takes the msi; a portable copy takes the zip.
        /// </summary>
        public static DownloadInfo Asset(UpdatePlan plan) { return plan.Release.downloads[plan.Installed ? "windowsInstaller" : "windows"]; }

        public static ReleaseInfo Check(string root, CancellationToken token) {
            // An invalid release throws here instead of returning null; null means only "not
            // newer".
            var release = Json<ReleaseInfo>(Encoding.UTF8.GetString(Download(root, "release.json", token)));
            ValidateRelease(release);
            return IsNewer(release, Current(root)) ? release : null;
        }

        public static string Stage(string root, bool installed, ReleaseInfo release, CancellationToken token) {
            // The full target path is stored so the helper, running from the temp folder, does not
            // depend on its working directory.
            var plan = new UpdatePlan { TargetRoot = Path.GetFullPath(root), Installed = installed, Release = release };
            var asset = Asset(plan);
            byte[] package = Download(root, asset.path, token);
            VerifyPackage(package, asset);
            // The result is discarded; the call only checks the zip before anything is written to
            // disk.
            if (!installed) PortableFiles(package, release);
            // A fresh GUID-named folder per attempt keeps staged updates apart.
            string folder = Path.Combine(Path.GetTempPath(), "NeonCursor-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            plan.Package = Path.Combine(folder, Path.GetFileName(asset.path));
            File.WriteAllBytes(plan.Package, package);
            // The helper runs from this copy, so the NeonCursor.exe in the target folder is not
            // the running file while it is replaced.
            File.Copy(Assembly.GetEntryAssembly().Location, Path.Combine(folder, "NeonCursor.exe"));
            // The start time, stored with the id, lets the helper tell this process from a later
            // one that reuses the id.
            using (var self = Process.GetCurrentProcess()) { plan.ParentId = self.Id; plan.ParentStarted = self.StartTime.ToFileTimeUtc(); }
            File.WriteAllText(Path.Combine(folder, "plan.json"), new JavaScriptSerializer().Serialize(plan));
            return folder;
        }

        public static Process StartHelper(string folder) {
            // UseShellExecute false starts the copied exe directly; the folder is quoted because
            // the temp path may contain spaces.
            return Process.Start(new ProcessStartInfo(Path.Combine(folder, "NeonCursor.exe"), "--update \"" + folder + "\"") { UseShellExecute = false });
        }

        // The release server's address is the UpdateServer setting in the program's config.
        private static byte[] Download(string root, string path, CancellationToken token) {
            // The config is opened by path, so the server comes from the given root's config file.
            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(root, "NeonCursor.exe.config") };
            string server = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings["UpdateServer"].Value;
            using (var client = new WebClient())
            using (token.Register(client.CancelAsync))
                return client.DownloadDataTaskAsync(new Uri(new Uri(server), path)).GetAwaiter().GetResult();
        }
    }
}
