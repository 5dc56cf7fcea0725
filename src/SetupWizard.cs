/*
 * A four-page installation wizard window (welcome, install location, progress, finish). All pages
 * are built once in the constructor and switched only by toggling their visibility. The Next
 * button drives OnNext, which advances a page, starts the install or finishes. The install runs on
 * a background thread that calls the Setup helpers in a fixed order and posts progress back to the
 * UI thread through Report and BeginInvoke. _installing blocks closing while that thread runs, and
 * ExitCode tells the caller whether the install succeeded, failed or the window was simply closed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// 安装向导。
/// 风格对齐主程序：墨黑底 + 玫粉光条 + 底部步骤提示和按钮，
/// 四页走完（欢迎 → 安装位置 → 进度 → 完成）。
/// </summary>
class SetupWizard : Form
{
    /// <summary>
    /// Palette as used below: CBG is the window and page background, CPANEL fills boxes, CLINE
    /// draws separators and borders, CINK, CINK2 and CINK3 are three text tiers from bright to dim,
    /// CACC is the accent, and CDARK is text on accent buttons and the logo's centre hole.
    /// </summary>
    static readonly Color CBG     = Color.FromArgb(11, 7, 9);
    static readonly Color CPANEL  = Color.FromArgb(22, 13, 17);
    static readonly Color CLINE   = Color.FromArgb(48, 32, 38);
    static readonly Color CINK    = Color.FromArgb(243, 234, 237);
    static readonly Color CINK2   = Color.FromArgb(194, 176, 182);
    static readonly Color CINK3   = Color.FromArgb(141, 122, 128);
    static readonly Color CACC    = Color.FromArgb(242, 97, 127);
    static readonly Color CDARK   = Color.FromArgb(26, 7, 12);

    /// <summary>0 装好了，1 装失败，2 用户关掉了窗口。</summary>
    public int ExitCode = 2;

    /// <summary>
    /// Target install folder; set from the constructor argument and replaced only by the browse
    /// dialog.
    /// </summary>
    string _dir;
    /// <summary>
    /// Index of the visible page, 0 to 3, kept in step with the panels by ShowStep.
    /// </summary>
    int    _step;
    /// <summary>
    /// True from StartInstall until OnInstallDone; while set, OnFormClosing refuses to close the
    /// window.
    /// </summary>
    bool   _installing;
    /// <summary>
    /// Written by the worker thread on failure and read on the UI thread in OnInstallDone, after
    /// BeginInvoke has marshalled the call there.
    /// </summary>
    Exception _error;

    Panel  _p0, _p1, _p2, _p3;
    Label  _lblStep, _lblProgTitle, _lblProgDetail, _lblPct, _lblErr;
    TextBox _txtPath;
    Panel  _track, _fill;
    Button _btnBack, _btnNext, _btnCancel;
    CheckBox _chkLaunch;

    static Font F(float size, bool bold)
    {
        // If creating the preferred font throws, the same size and weight are used with the system
        // message-box font family instead.
        try { return new Font("Microsoft YaHei UI", size, bold ? FontStyle.Bold : FontStyle.Regular); }
        catch { return new Font(SystemFonts.MessageBoxFont.FontFamily, size, bold ? FontStyle.Bold : FontStyle.Regular); }
    }

    /// <summary>
    /// Returns an HRESULT, so zero means success; OnHandleCreated relies on this to decide whether
    /// to try the second attribute.
    /// </summary>
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

    // ---------------------------------------------------------------
    public SetupWizard(string defDir)
    {
        // Stored before BuildPages because the path box and the browse dialog both read _dir.
        _dir = defDir;

        Text            = "Groove Pressing 安装向导";
        ClientSize      = new Size(680, 472);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox     = false;
        MinimizeBox     = false;
        StartPosition   = FormStartPosition.CenterScreen;
        BackColor       = CBG;
        ForeColor       = CINK;
        Font            = F(9f, false);
        Icon            = null;
        DoubleBuffered  = true;

        // Order matters: ShowStep touches the footer buttons and _lblStep, so it can only run
        // after BuildFooter has created them.
        BuildHeader();
        BuildPages();
        BuildFooter();
        ShowStep(0);
    }

    void BuildHeader()
    {
        // 玫粉圆圈标记
        var logo = new Panel();
        logo.SetBounds(32, 26, 56, 56);
        logo.BackColor = CBG;
        logo.Paint += (s, e) =>
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The circle spans 0 to 55 inside a 56-pixel panel. The hole at 19 with size 17 and
            // the ring at 23 with size 9 both centre on 27.5, so all three shapes are concentric.
            Rectangle r = new Rectangle(0, 0, 55, 55);
            using (LinearGradientBrush br = new LinearGradientBrush(
                       r, CACC, Color.FromArgb(198, 44, 76), 55f))
                g.FillEllipse(br, r);
            using (SolidBrush hole = new SolidBrush(CDARK))
                g.FillEllipse(hole, 19, 19, 17, 17);
            using (Pen ring = new Pen(Color.FromArgb(112, CINK), 1.2f))
                g.DrawEllipse(ring, 23, 23, 9, 9);
        };
        Controls.Add(logo);

        var title = new Label();
        title.Text = "Groove Pressing";
        title.SetBounds(104, 22, 420, 36);
        title.Font = F(15f, true);
        title.ForeColor = CINK;
        Controls.Add(title);

        var tag = new Label();
        tag.Text = "把你的曲库原样归档到本地";
        tag.SetBounds(105, 60, 380, 22);
        tag.Font = F(9f, false);
        tag.ForeColor = CINK3;
        Controls.Add(tag);

        var ver = new Label();
        ver.Text = "版本 1.9.1";
        ver.SetBounds(520, 30, 128, 20);
        ver.TextAlign = ContentAlignment.MiddleRight;
        ver.Font = F(9f, false);
        ver.ForeColor = CINK3;
        Controls.Add(ver);

        var sep = new Panel();
        sep.SetBounds(32, 108, 616, 1);
        sep.BackColor = CLINE;
        Controls.Add(sep);
    }

    Panel NewPage()
    {
        var p = new Panel();
        // Every page shares these bounds: y 126 to 372, between the header separator at 108 and
        // the footer separator at 384.
        p.SetBounds(32, 126, 616, 246);
        p.BackColor = CBG;
        p.Visible = false;
        Controls.Add(p);
        return p;
    }

    Label MkLabel(Panel parent, string text, int x, int y, int w, int h,
                  float size, bool bold, Color c)
    {
        var l = new Label();
        l.Text = text;
        l.SetBounds(x, y, w, h);
        l.Font = F(size, bold);
        l.ForeColor = c;
        l.BackColor = CBG;
        parent.Controls.Add(l);
        return l;
    }

    void BuildPages()
    {
        // ---- 第 1 步：欢迎 ----
        _p0 = NewPage();
        MkLabel(_p0, "准备安装", 0, 0, 400, 30, 13f, true, CINK);
        MkLabel(_p0, "这个向导会把 Groove Pressing 装到你的电脑上，一共三步。",
                0, 40, 590, 22, 9.5f, false, CINK2);
        MkLabel(_p0, "装完之后桌面和开始菜单都会有入口，随时可以在「应用和功能」里卸载。\r\n" +
                     "卸载只删程序本身，你下载好的音乐一个都不会动。",
                0, 74, 590, 50, 9.5f, false, CINK3);

        var infoBox = new Panel();
        infoBox.SetBounds(0, 140, 592, 74);
        infoBox.BackColor = CPANEL;
        _p0.Controls.Add(infoBox);
        MkLabel(infoBox, "需要约 60 MB 磁盘空间", 20, 14, 400, 20, 9f, false, CINK2);
        MkLabel(infoBox, "适用于 Windows 10 / 11 · 64 位", 20, 40, 400, 20, 9f, false, CINK3);

        // ---- 第 2 步：安装位置 ----
        _p1 = NewPage();
        MkLabel(_p1, "安装位置", 0, 0, 400, 30, 13f, true, CINK);
        MkLabel(_p1, "程序会装到这个文件夹里。建议保持默认，直接点「安装」即可。",
                0, 40, 590, 22, 9.5f, false, CINK2);

        _txtPath = new TextBox();
        _txtPath.SetBounds(0, 76, 484, 26);
        _txtPath.Text = _dir;
        // Read-only, so the folder can change only through the browse button, which keeps _dir and
        // the displayed text the same.
        _txtPath.ReadOnly = true;
        _txtPath.BackColor = CPANEL;
        _txtPath.ForeColor = CINK;
        _txtPath.BorderStyle = BorderStyle.FixedSingle;
        _txtPath.Font = F(9.5f, false);
        _p1.Controls.Add(_txtPath);

        var btnBrowse = new Button();
        btnBrowse.Text = "浏览";
        btnBrowse.SetBounds(492, 75, 100, 27);
        StyleButton(btnBrowse, false);
        btnBrowse.Click += delegate
        {
            var fb = new FolderBrowserDialog();
            fb.Description = "选择安装位置（程序会装进这个文件夹里的 GroovePressing 子目录）";
            fb.SelectedPath = _dir;
            fb.ShowNewFolderButton = true;
            // An empty selection is ignored, leaving the previous _dir in place.
            if (fb.ShowDialog(this) == DialogResult.OK && fb.SelectedPath != "")
            {
                // A fixed subfolder is appended to whatever the user picks; choosing D:\Apps
                // installs into a new folder under D:\Apps rather than into D:\Apps itself.
                _dir = Path.Combine(fb.SelectedPath, "GroovePressing");
                _txtPath.Text = _dir;
            }
        };
        _p1.Controls.Add(btnBrowse);

        MkLabel(_p1, "装在系统盘以外也没问题；路径里请避免特殊符号。",
                0, 112, 590, 20, 9f, false, CINK3);
        MkLabel(_p1, "桌面、开始菜单快捷方式和卸载项都会自动创建。",
                0, 134, 590, 20, 9f, false, CINK3);

        // ---- 第 3 步：进度 ----
        _p2 = NewPage();
        _lblProgTitle = MkLabel(_p2, "正在安装", 0, 20, 400, 30, 13f, true, CINK);
        _lblProgDetail = MkLabel(_p2, "准备中…", 0, 66, 560, 22, 9.5f, false, CINK2);

        _track = new Panel();
        _track.SetBounds(0, 98, 592, 6);
        _track.BackColor = CPANEL;
        _p2.Controls.Add(_track);

        _fill = new Panel();
        // Starts at zero width; Report resizes it as a fraction of _track's width.
        _fill.SetBounds(0, 0, 0, 6);
        _fill.BackColor = CACC;
        _track.Controls.Add(_fill);

        _lblPct = MkLabel(_p2, "0%", 0, 114, 100, 20, 9f, false, CINK3);
        _lblErr = MkLabel(_p2, "", 0, 150, 592, 60, 9.5f, false, CACC);
        _lblErr.Visible = false;

        MkLabel(_p2, "安装过程中请不要关闭窗口。", 0, 200, 592, 20, 8.5f, false, CINK3);

        // ---- 第 4 步：完成 ----
        _p3 = NewPage();
        Label tick = MkLabel(_p3, "✓", 0, 0, 60, 44, 26f, true, CACC);
        // Overrides the height MkLabel set, giving the check mark 48 pixels so the large glyph is
        // not clipped.
        tick.SetBounds(0, 0, 60, 48);
        MkLabel(_p3, "安装完成", 68, 6, 400, 32, 13f, true, CINK);
        MkLabel(_p3, "桌面和开始菜单里都已经放好了快捷方式。", 68, 46, 520, 22, 9.5f, false, CINK2);
        MkLabel(_p3, "第一次打开时，程序会带你走一遍登录和输出目录设置。",
                68, 70, 520, 22, 9f, false, CINK3);

        _chkLaunch = new CheckBox();
        _chkLaunch.Text = "立即运行 Groove Pressing";
        _chkLaunch.SetBounds(66, 120, 340, 24);
        _chkLaunch.Checked = true;
        _chkLaunch.FlatStyle = FlatStyle.Flat;
        _chkLaunch.FlatAppearance.BorderColor = CLINE;
        _chkLaunch.BackColor = CPANEL;
        _chkLaunch.ForeColor = CINK;
        _chkLaunch.BackColor = CBG;
        _chkLaunch.Font = F(9.5f, false);
        _p3.Controls.Add(_chkLaunch);
    }

    void StyleButton(Button b, bool primary)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.BorderColor = primary ? CACC : CLINE;
        b.BackColor = primary ? CACC : CPANEL;
        b.ForeColor = primary ? CDARK : CINK;
        b.Font = F(9.5f, primary);
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
    }

    void BuildFooter()
    {
        var sep = new Panel();
        sep.SetBounds(32, 384, 616, 1);
        sep.BackColor = CLINE;
        Controls.Add(sep);

        _lblStep = new Label();
        _lblStep.SetBounds(32, 408, 200, 24);
        _lblStep.Font = F(9f, false);
        _lblStep.ForeColor = CINK3;
        Controls.Add(_lblStep);

        _btnCancel = new Button();
        _btnCancel.Text = "取消";
        _btnCancel.SetBounds(392, 402, 88, 34);
        StyleButton(_btnCancel, false);
        _btnCancel.Click += delegate { Close(); };
        Controls.Add(_btnCancel);

        _btnBack = new Button();
        _btnBack.Text = "上一步";
        _btnBack.SetBounds(488, 402, 88, 34);
        StyleButton(_btnBack, false);
        // Back is visible only on step 1 (see ShowStep), so in practice this returns to the
        // welcome page.
        _btnBack.Click += delegate { if (_step > 0) ShowStep(_step - 1); };
        Controls.Add(_btnBack);

        _btnNext = new Button();
        _btnNext.Text = "下一步";
        _btnNext.SetBounds(584, 402, 88, 34);
        StyleButton(_btnNext, true);
        _btnNext.Click += delegate { OnNext(); };
        Controls.Add(_btnNext);
    }

    // ---------------------------------------------------------------
    void ShowStep(int s)
    {
        _step = s;
        Panel[] pages = { _p0, _p1, _p2, _p3 };
        // Exactly one page is visible at a time: the one whose index equals s.
        for (int i = 0; i < pages.Length; i++) pages[i].Visible = (i == s);

        // Back appears only on the location page, Cancel is hidden on the finish page, and Next is
        // hidden during progress, where it has nothing to do.
        _btnBack.Visible   = (s == 1);
        _btnCancel.Visible = (s != 3);
        _btnNext.Visible   = (s != 2);
        _btnNext.Enabled   = true;

        if (s == 0) { _lblStep.Text = "第 1 步，共 3 步"; _btnNext.Text = "下一步"; }
        else if (s == 1) { _lblStep.Text = "第 2 步，共 3 步"; _btnNext.Text = "安装"; }
        else if (s == 2) { _lblStep.Text = "第 3 步，共 3 步"; }
        else { _lblStep.Text = ""; _btnNext.Text = "完成"; }

        // Refreshes the box on entering the location page in case _dir changed after it was last
        // shown.
        if (s == 1) _txtPath.Text = _dir;
        // Enter presses Next only while Next is visible, so Enter does nothing on the progress
        // page.
        AcceptButton = (_btnNext.Visible ? _btnNext : null);
    }

    void OnNext()
    {
        // Step 2 has no branch; Next is hidden there, and on failure the added Close handler takes
        // over.
        if (_step == 0)        { ShowStep(1); return; }
        if (_step == 1)        { StartInstall(); return; }
        if (_step == 3)        { Finish(); return; }
    }

    // ---------------------------------------------------------------
    void Finish()
    {
        // Set before Close so the caller sees success even if launching then fails.
        ExitCode = 0;
        // The checkbox is read before the form is closed.
        bool launch = _chkLaunch.Checked;
        Close();
        if (launch)
        {
            // A launch failure is only logged; the install still counts as successful.
            try { Setup.Launch(_dir); }
            catch (Exception e) { Setup.Log("向导启动失败：" + e.Message); }
        }
    }

    // ---------------------------------------------------------------
    // 安装在后台线程里做，进度用 BeginInvoke 推回界面。
    // ---------------------------------------------------------------
    void StartInstall()
    {
        _installing = true;
        // ShowStep(2) makes Cancel visible because s is not 3, so the next line hides it again to
        // keep the user from aborting mid-install.
        ShowStep(2);
        _btnCancel.Visible = false;
        _lblProgTitle.Text = "正在安装";
        _lblProgDetail.Text = "准备中…";
        _fill.Width = 0;
        _lblPct.Text = "0%";
        _lblErr.Visible = false;

        var worker = new System.Threading.Thread(() =>
        {
            try
            {
                Setup.Log("向导开始安装到 " + _dir);

                Report(1, "正在检查目标文件夹");
                Directory.CreateDirectory(_dir);

                // 正在运行的程序会锁住文件，必须先关掉。
                Setup.StopRunning();

                // Report is passed in as the progress callback, so Install can move the bar itself
                // between the 1% and 93% marks set here.
                Setup.Install(_dir, Report);

                Report(93, "正在创建桌面和开始菜单快捷方式");
                // Failures here and in the two uninstall registrations below are swallowed and do
                // not fail the install. A MakeShortcuts failure does fail it: it falls to the
                // catch and shows the error page.
                try { Setup.AllowExeLaunch(); } catch { }
                Setup.MakeShortcuts(_dir);

                Report(97, "正在注册卸载信息");
                try { Setup.RegisterUninstall(_dir); } catch { }
                try { Setup.RegisterUninstallViaReg(_dir); } catch { }

                Report(100, "安装完成");
                // Success and failure both end in OnInstallDone on the UI thread; it tells them
                // apart by whether _error is set.
                BeginInvoke(new MethodInvoker(OnInstallDone));
            }
            catch (Exception ex)
            {
                _error = ex;
                // Wrapped because BeginInvoke throws if the window handle is already gone, and
                // there is nowhere left to report to.
                try { BeginInvoke(new MethodInvoker(OnInstallDone)); }
                catch { }
            }
        });
        // A background thread does not keep the process alive once the UI has exited.
        worker.IsBackground = true;
        worker.Start();
    }

    void Report(int pct, string msg)
    {
        // Skips reporting once the form is disposed; the try below also swallows a BeginInvoke
        // failure if the handle is not available.
        if (IsDisposed) return;
        try
        {
            BeginInvoke(new MethodInvoker(() =>
            {
                if (pct < 0) pct = 0;
                if (pct > 100) pct = 100;
                // Clamped percent times track width, truncated. For example, with a 592-pixel
                // track, 93% gives 592 × 0.93 = 550.56, which becomes 550 pixels.
                _fill.Width = (int)(_track.Width * (pct / 100.0));
                _lblPct.Text = pct + "%";
                _lblProgDetail.Text = msg;
            }));
        }
        catch { }
    }

    void OnInstallDone()
    {
        // Cleared first so the Close calls reachable from either outcome are no longer cancelled
        // by OnFormClosing.
        _installing = false;

        if (_error != null)
        {
            Setup.Log("向导安装失败：" + _error);
            _lblProgTitle.Text = "安装没有完成";
            _lblProgDetail.Text = "出了点问题，详情见下方。";
            _lblErr.Text = _error.Message;
            _lblErr.Visible = true;

            // On failure the wizard stays on the progress page, and Next is reused as a Close
            // button that reports exit code 1.
            _btnNext.Visible = true;
            _btnNext.Text = "关闭";
            _btnNext.Click += delegate { ExitCode = 1; Close(); };
            _btnCancel.Visible = false;
            _lblStep.Text = "";
            return;
        }

        // On success the wizard moves to the finish page, whose Next button leads to Finish.
        ShowStep(3);
    }

    // ---------------------------------------------------------------
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            int on = 1;
            // 深色标题栏：先试属性 20，不成功再退回 19。
            if (DwmSetWindowAttribute(Handle, 20, ref on, sizeof(int)) != 0)
                DwmSetWindowAttribute(Handle, 19, ref on, sizeof(int));
        }
        catch { /* 旧系统没有这个接口就算了 */ }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // While the worker runs, every close request is refused, including the title-bar close
        // button.
        if (_installing) { e.Cancel = true; return; }
        base.OnFormClosing(e);
    }
}
