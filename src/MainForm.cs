/*
 * Builds the agent's one window and its tray icon, starts the local server and schedules update
 * checks, in that order from the constructor. Device details come from a single
 * HardwareFingerprint.Collect call during layout and are not refreshed afterwards. Autorun state
 * is held in _autorunOn: it is read from the per-user Run key at layout, flipped by ToggleAutorun,
 * and drawn by TogglePaint. When the user closes the window it is hidden instead. The process ends
 * through the tray's exit item, after an installed update, or when the form closes for any reason
 * other than the user.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Chasovoy;

public class MainForm : Form
{
    private const string AppName = "Chasovoy";
    /// <summary>
    /// Handed to LocalServer when it is constructed in StartServer.
    /// </summary>
    private const string HmacSecret = "HMAC_SECRET_PLACEHOLDER";

    /// <summary>
    /// Dark theme palette. HeaderTop and HeaderBot feed the header gradient, and ToggleOn and
    /// ToggleOff colour the autorun switch track.
    /// </summary>
    private static readonly Color BgDark = Color.FromArgb(24, 24, 24);
    private static readonly Color CardDark = Color.FromArgb(32, 32, 32);
    private static readonly Color TileDark = Color.FromArgb(42, 42, 42);
    private static readonly Color HeaderTop = Color.FromArgb(26, 58, 42);
    private static readonly Color HeaderBot = Color.FromArgb(13, 38, 26);
    private static readonly Color AccentGreen = Color.FromArgb(79, 195, 130);
    private static readonly Color TextLight = Color.FromArgb(224, 242, 232);
    private static readonly Color TextMuted = Color.FromArgb(107, 155, 126);
    private static readonly Color TextGray = Color.FromArgb(140, 140, 140);
    private static readonly Color BorderDark = Color.FromArgb(55, 55, 55);
    private static readonly Color BtnBg = Color.FromArgb(26, 58, 42);
    private static readonly Color BtnHover = Color.FromArgb(20, 48, 34);
    private static readonly Color StatusBg = Color.FromArgb(20, 50, 35);
    private static readonly Color ToggleOff = Color.FromArgb(60, 65, 70);
    private static readonly Color ToggleOn = Color.FromArgb(13, 148, 136);

    private NotifyIcon _trayIcon;
    /// <summary>
    /// Stays null if the LocalServer constructor throws, which is why every Dispose call on it uses
    /// a null check.
    /// </summary>
    private LocalServer _server;
    private Label _lblStatus;
    private Panel _statusPanel;
    private Panel _toggleTrack;
    private Label _lblToggle;
    /// <summary>
    /// Cached autorun flag that TogglePaint reads. It is loaded from the registry only once, so
    /// changes made outside the app appear after a restart.
    /// </summary>
    private bool _autorunOn;

    public MainForm()
    {
        // Order matters: StartServer's error handler writes to _statusPanel and _lblStatus, so the
        // UI must exist first, and the update check later uses _trayIcon.
        InitializeUI();
        InitializeTray();
        StartServer();
        // Async void, so the constructor resumes at the first await and does not wait for any
        // update check.
        CheckUpdateOnStart();
    }

    private void InitializeUI()
    {
        Text = "ЧАСОВОЙ — Контроль доступа к ИАС ВУС";
        ClientSize = new Size(460, 640);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = BgDark;
        Font = new Font("Segoe UI", 9.5f);
        Icon = CreateAppIcon();

        var header = new Panel { Dock = DockStyle.Top, Height = 150 };
        header.Paint += (s, e) =>
        {
            // An angle of 90 degrees runs the gradient top to bottom, from HeaderTop to HeaderBot.
            using var br = new LinearGradientBrush(header.ClientRectangle, HeaderTop, HeaderBot, 90);
            e.Graphics.FillRectangle(br, header.ClientRectangle);
        };
        Controls.Add(header);

        // X of 194 centres the 72-pixel box in the 460-pixel client width: (460 - 72) / 2 = 194.
        var pb = new PictureBox { Size = new Size(72, 72), Location = new Point(194, 12), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        var stream = typeof(MainForm).Assembly.GetManifestResourceStream("Chasovoy.logo.png");
        // The stream stays open, because Image.FromStream needs it for as long as the image is in
        // use. Without the embedded PNG, a shield is drawn instead.
        if (stream != null) pb.Image = Image.FromStream(stream);
        else pb.Image = DrawShieldFallback();
        header.Controls.Add(pb);

        var lbl = new Label { Text = "ЧАСОВОЙ", Font = new Font("Segoe UI", 20, FontStyle.Bold), ForeColor = TextLight, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent, AutoSize = false, Size = new Size(460, 30), Location = new Point(0, 88) };
        header.Controls.Add(lbl);

        var lbl2 = new Label { Text = "СИСТЕМА КОНТРОЛЯ ДОСТУПА К ИАС ВУС-КОНТРОЛЬ", Font = new Font("Segoe UI", 8f), ForeColor = TextMuted, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent, AutoSize = false, Size = new Size(460, 18), Location = new Point(0, 120) };
        header.Controls.Add(lbl2);

        _statusPanel = new Panel { Location = new Point(16, 162), Size = new Size(428, 36), BackColor = StatusBg };
        MakeRound(_statusPanel, 8);
        Controls.Add(_statusPanel);

        var dot = new Panel { Size = new Size(10, 10), Location = new Point(12, 13), BackColor = AccentGreen };
        MakeRound(dot, 5);
        _statusPanel.Controls.Add(dot);

        _lblStatus = new Label { Text = "Защита активирована.", Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = AccentGreen, AutoSize = false, Size = new Size(390, 20), Location = new Point(28, 8), BackColor = Color.Transparent };
        _statusPanel.Controls.Add(_lblStatus);

        var devCard = new Panel { Location = new Point(16, 210), Size = new Size(428, 130), BackColor = CardDark };
        MakeRound(devCard, 10);
        Controls.Add(devCard);

        var devTitle = new Label { Text = "СВЕДЕНИЯ ОБ УСТРОЙСТВЕ", Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = TextGray, Location = new Point(12, 10), AutoSize = true, BackColor = Color.Transparent };
        devCard.Controls.Add(devTitle);

        // Collected once here, so the tiles and key below are fixed for the life of the window.
        var device = HardwareFingerprint.Collect();
        // Both Windows 10 and Windows 11 report a kernel version of "10.0"; Windows 11 is told apart
        // by its build number, which starts at 22000.
        string build = Regex.Match(device.OsVersion, @"10\.0\.(\d+)").Groups[1].Value;
        // For example, "10.0.22631" gives build 22631, which is at least 22000, so it shows
        // Windows 11, while "10.0.19045" shows Windows 10. If the regex finds no build, TryParse
        // fails and the plain Contains checks decide.
        string winVer = int.TryParse(build, out int b) && b >= 22000 ? "Windows 11" : device.OsVersion.Contains("10.0") ? "Windows 10" : device.OsVersion.Contains("11.0") ? "Windows 11" : "Windows";
        AddTile(devCard, "Имя ПК", device.PcName, 12, 34, 196, 40);
        AddTile(devCard, "Пользователь", device.OsUser, 220, 34, 196, 40);
        AddTile(devCard, "ОС", winVer, 12, 80, 196, 40);
        // The port text is a literal and is not read from _server.
        AddTile(devCard, "Порт", "52100", 220, 80, 196, 40);

        var fpCard = new Panel { Location = new Point(16, 350), Size = new Size(428, 90), BackColor = CardDark };
        MakeRound(fpCard, 10);
        Controls.Add(fpCard);

        var fpTitle = new Label { Text = "КРИПТОКЛЮЧ", Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = TextGray, Location = new Point(12, 10), AutoSize = true, BackColor = Color.Transparent };
        fpCard.Controls.Add(fpTitle);

        // A fingerprint longer than 16 characters shows its first 8 and last 8 with 16 bullets
        // between them. A 64-character hash therefore becomes 32 visible characters, and shorter
        // values appear in full.
        string fpShort = device.Fingerprint.Length > 16 ? device.Fingerprint[..8] + "••••••••••••••••" + device.Fingerprint[^8..] : device.Fingerprint;
        var fpTile = new Panel { Location = new Point(12, 32), Size = new Size(404, 48), BackColor = TileDark };
        MakeRound(fpTile, 8);
        fpCard.Controls.Add(fpTile);

        var fpLbl = new Label { Text = fpShort, Font = new Font("Consolas", 10), ForeColor = AccentGreen, Location = new Point(8, 4), AutoSize = true, BackColor = Color.Transparent };
        fpTile.Controls.Add(fpLbl);

        // Fixed caption text, not derived from the fingerprint.
        var fpInfo = new Label { Text = "SHA-256 | 5 компонентов | верифицирован", Font = new Font("Segoe UI", 8), ForeColor = TextGray, Location = new Point(8, 26), AutoSize = true, BackColor = Color.Transparent };
        fpTile.Controls.Add(fpInfo);

        var updCard = new Panel { Location = new Point(16, 450), Size = new Size(428, 80), BackColor = CardDark };
        MakeRound(updCard, 10);
        Controls.Add(updCard);

        var updTitle = new Label { Text = "ОБНОВЛЕНИЯ", Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = TextGray, Location = new Point(12, 8), AutoSize = true, BackColor = Color.Transparent };
        updCard.Controls.Add(updTitle);

        var updLbl = new Label { Text = "v1.1.0 — Добавлена поддержка Chrome 104+\nv1.0.0 — Первый релиз", Font = new Font("Segoe UI", 8.5f), ForeColor = TextMuted, Location = new Point(12, 28), Size = new Size(404, 44), BackColor = Color.Transparent };
        updCard.Controls.Add(updLbl);

        var togglePanel = new Panel { Location = new Point(16, 542), Size = new Size(428, 50), BackColor = Color.Transparent };
        Controls.Add(togglePanel);

        // Read before the switch is created, so its first paint already shows the stored state.
        _autorunOn = IsAutorunEnabled();

        _lblToggle = new Label { Text = "Автозагрузка", Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = TextLight, Location = new Point(0, 8), AutoSize = true, BackColor = Color.Transparent, Cursor = Cursors.Hand };
        // Both the label and the track call ToggleAutorun, so clicking either one flips the
        // setting.
        _lblToggle.Click += (_, _) => ToggleAutorun();
        togglePanel.Controls.Add(_lblToggle);

        _toggleTrack = new Panel { Location = new Point(130, 6), Size = new Size(48, 28), BackColor = Color.Transparent, Cursor = Cursors.Hand };
        _toggleTrack.Paint += TogglePaint;
        _toggleTrack.Click += (_, _) => ToggleAutorun();
        togglePanel.Controls.Add(_toggleTrack);

        var minimizeBtn = new Button { Text = "Свернуть", Location = new Point(280, 4), Size = new Size(148, 38), FlatStyle = FlatStyle.Flat, BackColor = BtnBg, ForeColor = TextMuted, Font = new Font("Segoe UI", 9, FontStyle.Bold), Cursor = Cursors.Hand };
        minimizeBtn.FlatAppearance.BorderSize = 0;
        minimizeBtn.FlatAppearance.MouseOverBackColor = BtnHover;
        minimizeBtn.Click += (_, _) => HideToTray();
        togglePanel.Controls.Add(minimizeBtn);

        var footer = new Label { Text = "v1.1.0  •  ИАС ВУС-Контроль", Font = new Font("Segoe UI", 8), ForeColor = Color.FromArgb(80, 80, 80), TextAlign = ContentAlignment.MiddleCenter, Location = new Point(0, 600), Size = new Size(460, 30), BackColor = Color.Transparent };
        Controls.Add(footer);
    }

    /// <summary>
    /// Adds a rounded tile with a small grey caption over a bold value. x, y, w and h are relative
    /// to the parent card.
    /// </summary>
    private void AddTile(Panel parent, string label, string value, int x, int y, int w, int h)
    {
        var p = new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = TileDark };
        MakeRound(p, 8);
        parent.Controls.Add(p);

        var l1 = new Label { Text = label, Font = new Font("Segoe UI", 8), ForeColor = TextGray, Location = new Point(8, 4), AutoSize = true, BackColor = Color.Transparent };
        p.Controls.Add(l1);

        var l2 = new Label { Text = value, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = TextLight, Location = new Point(8, 20), AutoSize = true, BackColor = Color.Transparent };
        p.Controls.Add(l2);
    }

    /// <summary>
    /// The clip region is a fixed pixel shape, so it is rebuilt on every resize. Otherwise a
    /// resized control would keep its old outline.
    /// </summary>
    private static void MakeRound(Control ctrl, int radius)
    {
        ctrl.Region = CreateRoundRegion(ctrl.Width, ctrl.Height, radius);
        ctrl.Resize += (s, e) => { if (s is Control c) c.Region = CreateRoundRegion(c.Width, c.Height, radius); };
    }

    /// <summary>
    /// Traces four quarter arcs clockwise from the top-left corner (180 degrees), each in a 2r
    /// square, and CloseFigure joins them with straight edges. For 428 by 36 with r = 8, each
    /// corner arc sits in a 16 by 16 box.
    /// </summary>
    private static Region CreateRoundRegion(int w, int h, int r)
    {
        var path = new GraphicsPath();
        path.AddArc(0, 0, r * 2, r * 2, 180, 90);
        path.AddArc(w - r * 2, 0, r * 2, r * 2, 270, 90);
        path.AddArc(w - r * 2, h - r * 2, r * 2, r * 2, 0, 90);
        path.AddArc(0, h - r * 2, r * 2, r * 2, 90, 90);
        path.CloseFigure();
        return new Region(path);
    }

    /// <summary>
    /// A 72 by 72 gold shield with a white tick, sized to match the logo PictureBox.
    /// </summary>
    private static Image DrawShieldFallback()
    {
        var bmp = new Bitmap(72, 72);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        var pts = new Point[] { new(36, 4), new(64, 14), new(64, 36), new(36, 66), new(8, 36), new(8, 14) };
        g.FillPolygon(new SolidBrush(Color.FromArgb(207, 181, 59)), pts);
        g.DrawLines(new Pen(Color.White, 3), new Point[] { new(24, 36), new(32, 46), new(50, 24) });
        return bmp;
    }

    /// <summary>
    /// Invalidate queues a repaint, and TogglePaint then reads _autorunOn.
    /// </summary>
    private void UpdateToggleVisual()
    {
        _toggleTrack.Invalidate();
    }

    private void TogglePaint(object sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var c = _autorunOn ? ToggleOn : ToggleOff;
        // These dimensions duplicate the 48 by 28 track size. Because r equals the height, each
        // end arc is a full semicircle.
        int w = 48, h = 28, r = 28;
        using var path = new GraphicsPath();
        // The left semicircle runs from 90 to 270 degrees and the right one from 270 back to 90.
        // CloseFigure adds the straight top and bottom edges to form a pill.
        path.AddArc(0, 0, r, r, 90, 180);
        path.AddArc(w - r, 0, r, r, 270, 180);
        path.CloseFigure();
        using var brush = new SolidBrush(c);
        g.FillPath(brush, path);
        int thumbSize = 22;
        // The 22-pixel thumb sits at x = 48 - 22 - 3 = 23 when on and at x = 3 when off. It is
        // centred vertically at (28 - 22) / 2 = 3.
        int tx = _autorunOn ? w - thumbSize - 3 : 3;
        int ty = (h - thumbSize) / 2;
        using var white = new SolidBrush(Color.White);
        g.FillEllipse(white, tx, ty, thumbSize, thumbSize);
    }

    /// <summary>
    /// A failure turns the status strip red and shows the exception message. _server is then null
    /// or created but not started.
    /// </summary>
    private void StartServer()
    {
        try
        {
            _server = new LocalServer(HmacSecret);
            _server.OnLog += _ => { };
            _server.Start();
        }
        catch (Exception ex)
        {
            _statusPanel.BackColor = Color.FromArgb(60, 20, 20);
            _lblStatus.Text = "Ошибка: " + ex.Message;
            _lblStatus.ForeColor = Color.FromArgb(255, 120, 120);
        }
    }

    private void InitializeTray()
    {
        // Visible from startup, even while the window is shown, so the tray menu is always
        // available.
        _trayIcon = new NotifyIcon
        {
            Icon = CreateAppIcon(),
            Text = "ЧАСОВОЙ — контроль доступа к ИАС ВУС",
            Visible = true
        };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => ShowFromTray());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Выход", null, (_, _) => ExitApp());
        _trayIcon.ContextMenuStrip = menu;
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();
    }

    /// <summary>
    /// Hides the window rather than minimising it, so it also leaves the taskbar while the server
    /// keeps running.
    /// </summary>
    private void HideToTray()
    {
        Hide();
        _trayIcon.ShowBalloonTip(1500, "ЧАСОВОЙ", "Агент свёрнут в трей. Контроль доступа активен.", ToolTipIcon.Info);
    }

    private void ShowFromTray()
    {
        Show();
        // Restores a minimised window before Activate brings it to the front.
        WindowState = FormWindowState.Normal;
        Activate();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Title-bar close and Alt+F4 arrive as UserClosing and are cancelled. ExitApp's
        // Application.Exit and a Windows shutdown report other reasons and close normally.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HideToTray();
        }
        else
        {
            base.OnFormClosing(e);
        }
    }

    private bool IsAutorunEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false);
            // Any value under AppName counts as enabled, whatever path it holds. A read error
            // counts as disabled.
            return key?.GetValue(AppName) != null;
        }
        catch { return false; }
    }

    private void ToggleAutorun()
    {
        try
        {
            // Opened for writing. If the key is missing, the method returns without touching state
            // or the switch.
            using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            if (key == null) return;
            if (!_autorunOn)
            {
                // The path is quoted so that an executable path containing spaces still starts
                // correctly from the Run key.
                key.SetValue(AppName, $"\"{Application.ExecutablePath}\"");
                _autorunOn = true;
            }
            else
            {
                // Passing false means a value that is already missing raises no error.
                key.DeleteValue(AppName, false);
                _autorunOn = false;
            }
            UpdateToggleVisual();
        }
        catch (Exception ex)
        {
            // On any registry error _autorunOn is left unchanged, so the switch keeps matching the
            // last known state.
            MessageBox.Show($"Ошибка: {ex.Message}", AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async void CheckUpdateOnStart()
    {
        // The first check waits 3 seconds after construction, which lets the window finish
        // appearing.
        await Task.Delay(3000);
        await DoUpdateCheck();

        // 2 * 60 * 60 * 1000 = 7,200,000 ms, so the check repeats every two hours. The timer is
        // created after an await that resumes on the UI thread, so its Tick also runs there.
        var timer = new System.Windows.Forms.Timer { Interval = 2 * 60 * 60 * 1000 };
        timer.Tick += async (s, e) => await DoUpdateCheck();
        timer.Start();
    }

    private async Task DoUpdateCheck()
    {
        try
        {
            var info = await AutoUpdater.CheckForUpdate();
            // A null result means there is no update to offer.
            if (info == null) return;

            var result = MessageBox.Show(
                $"Доступно обновление v{info.version}\n\n{info.changelog}\n\nУстановить сейчас?",
                "ЧАСОВОЙ — Обновление",
                MessageBoxButtons.YesNo, MessageBoxIcon.Information);

            if (result == DialogResult.Yes)
            {
                _lblStatus.Text = "Загрузка обновления...";
                _lblStatus.ForeColor = Color.FromArgb(250, 204, 21);

                // The progress callback may run off the UI thread, so the label update goes
                // through Invoke when required. A true result means the install started, and the
                // app then releases the server, hides the tray icon and exits.
                if (await AutoUpdater.DownloadAndInstall(info, p =>
                {
                    if (InvokeRequired) Invoke(() => _lblStatus.Text = $"Загрузка: {p}%");
                    else _lblStatus.Text = $"Загрузка: {p}%";
                }))
                {
                    _server?.Dispose();
                    _trayIcon.Visible = false;
                    Application.Exit();
                }
                else
                {
                    _lblStatus.Text = "Ошибка обновления.";
                    _lblStatus.ForeColor = Color.FromArgb(255, 120, 120);
                }
            }
        }
        catch { }
    }

    private void ExitApp()
    {
        _server?.Dispose();
        _trayIcon.Visible = false;
        // Disposing the tray icon removes it from the notification area at once, before the
        // message loop ends.
        _trayIcon.Dispose();
        Application.Exit();
    }

    /// <summary>
    /// Prefers the embedded ICO. Otherwise it draws a 32 by 32 shield and converts it through an
    /// HICON handle. The form and the tray each call this and get their own Icon.
    /// </summary>
    private static Icon CreateAppIcon()
    {
        var stream = typeof(MainForm).Assembly.GetManifestResourceStream("Chasovoy.logo.ico");
        if (stream != null) return new Icon(stream);

        var bmp = new Bitmap(32, 32);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        var pts = new Point[] { new(16, 2), new(28, 6), new(28, 16), new(16, 30), new(4, 16), new(4, 6) };
        g.FillPolygon(new SolidBrush(Color.FromArgb(207, 181, 59)), pts);
        g.DrawLines(new Pen(Color.White, 2.5f), new Point[] { new(10, 16), new(14, 22), new(22, 10) });
        return Icon.FromHandle(bmp.GetHicon());
    }
}
