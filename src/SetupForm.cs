/*
 * Main reads the command line and picks one of four paths: purge a folder, install silently,
 * uninstall, or show the borderless setup window. The window's install button and silent mode both
 * end in InstallCore. InstallCore validates the folder, stops a running copy with KillApp and
 * unpacks the embedded resources. It then copies the running executable as Uninstall.exe, makes
 * shortcuts and writes the uninstall registry key. Uninstall reads that key's InstallLocation
 * back, removes shortcuts and keys, then starts a temporary copy with --purge so the folder can be
 * deleted after this process exits.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

public class SetupForm : Form
{
    /// <summary>
    /// APP names the shortcut files and the registry DisplayName, and Uninstall deletes shortcuts
    /// by this name, so renaming it needs the old name kept for cleanup as LEGACY_APP is.
    /// </summary>
    const string APP = "UKK云签到";
    const string LEGACY_APP = "签到云客户端";  // 上一次的名字，只用于清理它的遗留快捷方式
    const string VER = "1.2.11";
    /// <summary>
    /// This per-user key is shared state. InstallCore writes it, and ExistingDir and Uninstall read
    /// InstallLocation back from it, so all three must use the same path.
    /// </summary>
    const string UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QianDaoClient";
    const int WIN_W = 520, WIN_H = 312;
    const int PAD = 28;
    /// <summary>
    /// 520 - 2 * 28 = 464 pixels, the width of the divider and the status line.
    /// </summary>
    const int CONTENT_W = WIN_W - PAD * 2;
    /// <summary>
    /// DragBar sends these so that a press on the borderless window acts as a press on a title bar.
    /// </summary>
    const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;
    const int CS_DROPSHADOW = 0x20000;

    /// <summary>
    /// RES and OUT are parallel: resource RES[i] is written to file OUT[i], so app.exe becomes
    /// QianDaoClient.exe. Both arrays must keep the same length and order.
    /// </summary>
    static readonly string[] RES = { "app.exe", "core.dll", "win.dll", "loader.dll" };
    static readonly string[] OUT = { "QianDaoClient.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" };

    Label _status;
    RButton _install;
    TextBox _path;
    /// <summary>
    /// Stays null when LoadLogo finds no usable PNG layer, and OnPaint then draws a green rounded
    /// square instead.
    /// </summary>
    Bitmap _logo;

    [DllImport("user32.dll")]
    static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
    [DllImport("user32.dll")]
    static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    /// <summary>
    /// Lays out every control at fixed pixel positions. The title labels, divider and window
    /// background pass their mouse presses to DragBar so the window can be dragged without a title
    /// bar.
    /// </summary>
    public SetupForm()
    {
        Text = APP + " 安装程序";
        // Uses the setup executable's own icon for the window; on failure the default icon stays.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        _logo = LoadLogo();
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(WIN_W, WIN_H);
        BackColor = Color.White;
        DoubleBuffered = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        // KeyPreview lets the form see Escape before the focused control does, so Escape closes
        // the window even while typing in the path box.
        KeyPreview = true;
        KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        MouseDown += DragBar;

        // x 72 puts the title right of the 36-pixel logo drawn at x 28 in OnPaint (28 + 36 = 64,
        // leaving an 8-pixel gap).
        AddLabel(APP, new Font("Microsoft YaHei UI", 14f, FontStyle.Bold), Color.FromArgb(17, 24, 39), 72, 22);
        AddLabel("版本 " + VER, new Font("Microsoft YaHei UI", 9f), Color.FromArgb(107, 114, 128), 74, 48);

        Panel divider = new Panel();
        divider.BackColor = Color.FromArgb(229, 231, 235);
        divider.Location = new Point(PAD, 84);
        divider.Size = new Size(CONTENT_W, 1);
        divider.MouseDown += DragBar;
        Controls.Add(divider);

        AddLabel("安装位置", new Font("Microsoft YaHei UI", 9f), Color.FromArgb(55, 65, 81), PAD, 100);

        RoundBox box = new RoundBox();
        box.BackColor = Color.White;
        box.BorderColor = Color.FromArgb(209, 213, 219);
        box.Radius = 6;
        box.Location = new Point(PAD, 122);
        box.Size = new Size(360, 32);
        Controls.Add(box);

        _path = new TextBox();
        // Starts from the folder recorded by an earlier install, so an update lands in the same
        // place.
        _path.Text = ExistingDir();
        _path.Font = new Font("Consolas", 9.5f);
        _path.ForeColor = Color.FromArgb(55, 65, 81);
        _path.BorderStyle = BorderStyle.None;
        _path.BackColor = Color.White;
        _path.Location = new Point(12, 7);
        _path.Width = 336;
        // Enter in the path box starts the install. SuppressKeyPress keeps the key from reaching
        // the single-line box, which would otherwise beep.
        _path.KeyDown += (s, e) =>
        {
            if (e.KeyCode != Keys.Return) return;
            e.SuppressKeyPress = true;
            DoInstall();
        };
        box.Controls.Add(_path);
        // The rounded box is larger than the text box inside it, so clicks on its padding pass
        // focus to the text box.
        box.Click += (s, e) => _path.Focus();

        RButton browse = new RButton();
        browse.Text = "浏览…";
        browse.Font = new Font("Microsoft YaHei UI", 9f);
        browse.Size = new Size(92, 32);
        browse.Location = new Point(396, 122);
        browse.Fill = Color.White;
        browse.HoverFill = Color.FromArgb(249, 250, 251);
        browse.DownFill = Color.FromArgb(243, 244, 246);
        browse.TextColor = Color.FromArgb(55, 65, 81);
        browse.Radius = 6;
        browse.Click += (s, e) =>
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择安装位置";
                // The dialog opens at the folder currently typed; cancelling leaves the text
                // unchanged.
                dlg.SelectedPath = _path.Text;
                // A chosen folder that holds other files gets a QianDaoClient subfolder, because
                // Uninstall deletes the install folder in full; an empty folder or an earlier
                // install is used as it is.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    _path.Text = Directory.GetFileSystemEntries(dlg.SelectedPath).Length > 0 && !File.Exists(Path.Combine(dlg.SelectedPath, "QianDaoClient.exe"))
                        ? Path.Combine(dlg.SelectedPath, "QianDaoClient") : dlg.SelectedPath;
            }
        };
        Controls.Add(browse);

        AddLabel("已装过会自动沿用原目录；桌面与开始菜单快捷方式一并更新", new Font("Microsoft YaHei UI", 8.5f), Color.FromArgb(156, 163, 175), PAD, 166);
        AddLabel("约 1 MB · 免管理员权限 · 可随时卸载", new Font("Microsoft YaHei UI", 8.5f), Color.FromArgb(156, 163, 175), PAD, 190);

        _status = new Label();
        _status.Text = "";
        _status.Font = new Font("Microsoft YaHei UI", 9f);
        _status.ForeColor = Color.FromArgb(107, 114, 128);
        _status.TextAlign = ContentAlignment.MiddleLeft;
        _status.BackColor = Color.Transparent;
        _status.Size = new Size(CONTENT_W, 20);
        // The status line ends at y 240, clear of the 64-pixel footer, which starts at 312 - 64 =
        // 248.
        _status.Location = new Point(PAD, 220);
        Controls.Add(_status);

        Panel footer = new Panel();
        footer.Dock = DockStyle.Bottom;
        footer.Height = 64;
        footer.BackColor = Color.FromArgb(249, 250, 251);
        Controls.Add(footer);

        Panel footerLine = new Panel();
        footerLine.Dock = DockStyle.Top;
        footerLine.Height = 1;
        footerLine.BackColor = Color.FromArgb(229, 231, 235);
        footer.Controls.Add(footerLine);

        _install = new RButton();
        _install.Text = InstallButtonText();
        _install.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
        _install.Size = new Size(112, 34);
        // Locations of the footer buttons are relative to the footer, not the window.
        _install.Location = new Point(380, 18);
        _install.Fill = Color.FromArgb(17, 24, 39);
        _install.HoverFill = Color.FromArgb(55, 65, 81);
        _install.DownFill = Color.FromArgb(3, 7, 18);
        _install.TextColor = Color.White;
        _install.BackColor = Color.FromArgb(249, 250, 251);
        _install.Radius = 6;
        _install.Click += (s, e) => DoInstall();
        footer.Controls.Add(_install);

        RButton cancel = new RButton();
        cancel.Text = "取消";
        cancel.Font = new Font("Microsoft YaHei UI", 9f);
        cancel.Size = new Size(92, 34);
        cancel.Location = new Point(280, 18);
        cancel.Fill = Color.White;
        cancel.BackColor = Color.FromArgb(249, 250, 251);
        cancel.HoverFill = Color.FromArgb(243, 244, 246);
        cancel.DownFill = Color.FromArgb(229, 231, 235);
        cancel.TextColor = Color.FromArgb(55, 65, 81);
        cancel.Radius = 6;
        cancel.Click += (s, e) => Close();
        footer.Controls.Add(cancel);

        RButton close = new RButton();
        close.Text = "×";
        close.Font = new Font("Segoe UI", 14f);
        close.Size = new Size(44, 32);
        // 468 + 44 = 512 keeps the close button 8 pixels inside the 520-pixel window's right edge.
        close.Location = new Point(468, 8);
        close.Fill = Color.White;
        close.HoverFill = Color.FromArgb(232, 17, 35);
        close.DownFill = Color.FromArgb(200, 13, 30);
        close.HoverTextColor = Color.White;
        close.TextColor = Color.FromArgb(107, 114, 128);
        close.Radius = 6;
        close.Click += (s, e) => Close();
        Controls.Add(close);

        // After the window shows, the caret moves to the end with nothing selected, so the tail of
        // a long path is visible and the whole path is not highlighted.
        Shown += (s, e) =>
        {
            _path.SelectionStart = _path.Text.Length;
            _path.SelectionLength = 0;
        };
    }

    // 标题区的文字标签：透明底、自动尺寸，按住可拖动窗口
    void AddLabel(string text, Font font, Color color, int x, int y)
    {
        Label label = new Label();
        label.Text = text;
        label.Font = font;
        label.ForeColor = color;
        label.AutoSize = true;
        label.BackColor = Color.Transparent;
        label.Location = new Point(x, y);
        label.MouseDown += DragBar;
        Controls.Add(label);
    }

    static string InstallButtonText()
    {
        // Looks in the default folder from InstallDir, not the registered InstallLocation.
        return File.Exists(Path.Combine(InstallDir(), "QianDaoClient.exe")) ? "更新安装" : "安装";
    }

    /// <summary>
    /// Main calls this before creating any window, because DPI awareness must be set before then.
    /// SetProcessDPIAware is the fallback when the per-context call fails or is missing.
    /// </summary>
    static void EnableDpi()
    {
        try
        {
            // On Windows versions without this export the call throws, and the catch then tries
            // the older API.
            if (!SetProcessDpiAwarenessContext(new IntPtr(-4))) SetProcessDPIAware();
        }
        catch
        {
            try { SetProcessDPIAware(); } catch { }
        }
    }

    // 从内嵌的 app.ico 里挑面积最大的 PNG 图层作为标题图标
    static Bitmap LoadLogo()
    {
        try
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
            {
                if (s == null) return null;
                // Reads in a loop because a single Read may return fewer bytes than requested.
                byte[] data = new byte[s.Length];
                int read = 0, n;
                while ((n = s.Read(data, read, data.Length - read)) > 0) read += n;

                // ICO layout: a 6-byte header whose bytes 4-5 hold the image count, followed by
                // one 16-byte directory entry per image.
                int count = BitConverter.ToUInt16(data, 4);
                int best = -1, bestLen = 0, bestArea = 0;
                for (int i = 0; i < count; i++)
                {
                    int entry = 6 + i * 16;
                    // Stops at the first entry that would run past the data, so a truncated file
                    // yields only the entries it fully contains.
                    if (entry + 16 > data.Length) break;
                    // In the ICO format a stored width or height of 0 means 256.
                    int w = data[entry] != 0 ? data[entry] : 256;
                    int h = data[entry + 1] != 0 ? data[entry + 1] : 256;
                    // Bytes 8-11 of an entry give the image's byte length, and bytes 12-15 give
                    // its offset in the file.
                    int len = BitConverter.ToInt32(data, entry + 8);
                    int off = BitConverter.ToInt32(data, entry + 12);
                    // Only layers that begin with the PNG signature bytes count, and a larger area
                    // wins. For example, a 256x256 layer (area 65536) replaces a 48x48 one (2304).
                    // On a tie the earlier entry is kept.
                    if (off > 0 && len > 0 && off + 8 <= data.Length
                        && data[off] == 0x89 && data[off + 1] == 0x50 && w * h > bestArea)
                    {
                        bestArea = w * h;
                        best = off;
                        bestLen = len;
                    }
                }
                if (best < 0) return null;
                // Image.FromStream needs its stream for as long as the image lives, so the image
                // is copied into a new Bitmap before both are disposed.
                using (MemoryStream ms = new MemoryStream(data, best, bestLen))
                using (Image img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
        }
        catch
        {
            // A malformed icon, such as a bad offset or length that makes MemoryStream or
            // FromStream throw, ends here with no logo.
            return null;
        }
    }

    void DragBar(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        // Only a left press gets this far. Releasing the mouse capture taken by the press and then
        // sending a title-bar press hands the drag to Windows' own window-move handling.
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            // Adds a system drop shadow to a window that has no border of its own.
            cp.ClassStyle |= CS_DROPSHADOW;
            return cp;
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Empty sizes are skipped, and the previous region stays.
        if (Width <= 0 || Height <= 0) return;
        Region old = Region;
        // Clips the window to a rounded shape with radius 10. The old Region is disposed only
        // after the new one is assigned, so the form never holds a disposed region.
        Region = new Region(RoundUtil.Path(new Rectangle(0, 0, Width, Height), 10));
        if (old != null) old.Dispose();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle logo = new Rectangle(PAD, 20, 36, 36);
        if (_logo != null)
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(_logo, logo);
        }
        else
        {
            using (GraphicsPath p = RoundUtil.Path(logo, 9))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(0, 167, 106)))
                g.FillPath(b, p);
        }
        // Width - 1 and Height - 1 keep the 1-pixel pen inside the last drawable column and row.
        // Radius 10 matches the Region set in OnResize.
        using (GraphicsPath border = RoundUtil.Path(new Rectangle(0, 0, Width - 1, Height - 1), 10))
        using (Pen pen = new Pen(Color.FromArgb(229, 231, 235)))
            g.DrawPath(pen, border);
    }

    static string InstallDir()
    {
        // Per-user Programs folder under local application data, which needs no administrator
        // rights. It is the default for the path box, the silent install and the button label.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\QianDaoClient");
    }

    /// <summary>
    /// Prefers the InstallLocation written by InstallCore; a missing key, an empty value or a
    /// registry error falls back to InstallDir.
    /// </summary>
    static string ExistingDir()
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UNINSTALL_KEY))
            {
                string dir = key == null ? null : (string)key.GetValue("InstallLocation");
                if (!string.IsNullOrEmpty(dir)) return dir;
            }
        }
        catch { }
        return InstallDir();
    }

    void DoInstall()
    {
        // The button is disabled first so a click or Enter cannot start a nested install while
        // DoEvents pumps messages.
        _install.Enabled = false;
        _install.Text = "正在安装…";
        _status.ForeColor = Color.FromArgb(107, 114, 128);
        _status.Text = "正在写入程序文件并创建快捷方式";
        // The install runs on the UI thread and blocks it, so DoEvents paints the new button text
        // and status first.
        Application.DoEvents();
        try
        {
            InstallCore(_path.Text.Trim());
            // InstallCore has already started the installed program by this point.
            Close();
        }
        catch (Exception ex)
        {
            // On failure the button gets its normal label back, and the exception message,
            // including InstallCore's own validation text, is shown in red.
            _install.Enabled = true;
            _install.Text = InstallButtonText();
            _status.ForeColor = Color.FromArgb(220, 38, 38);
            _status.Text = "安装失败：" + ex.Message;
        }
    }

    static void InstallCore(string dir)
    {
        // Relative paths are refused because GetFullPath would resolve them against the current
        // directory.
        if (string.IsNullOrEmpty(dir) || !Path.IsPathRooted(dir))
            throw new Exception("请填写完整的安装路径");
        // Normalises the path and drops a trailing backslash, so "D:\Apps\TALDENEX\" becomes
        // "D:\Apps\TALDENEX". KillApp compares folders in this form, and it is also what the
        // registry stores.
        dir = Path.GetFullPath(dir).TrimEnd('\\');
        // "D:\" trims to "D:", which equals its trimmed root, so it is rejected; "D:\Apps" has
        // root "D:" and passes. A root would otherwise be recorded as InstallLocation, and
        // Uninstall deletes that folder in full.
        if (Path.GetPathRoot(dir).TrimEnd('\\').Equals(dir, StringComparison.OrdinalIgnoreCase))
            throw new Exception("不能直接装到磁盘根目录");

        // Stops a copy running from this folder so its executable and libraries are not locked
        // while being overwritten.
        KillApp(dir);
        Directory.CreateDirectory(dir);
        Assembly asm = Assembly.GetExecutingAssembly();
        // File.Create overwrites existing files. A missing resource throws after the earlier files
        // are written, leaving a partial install.
        for (int i = 0; i < RES.Length; i++)
        {
            using (Stream src = asm.GetManifestResourceStream(RES[i]))
            {
                if (src == null) throw new Exception("安装包损坏：" + RES[i]);
                using (FileStream dst = File.Create(Path.Combine(dir, OUT[i])))
                    src.CopyTo(dst);
            }
        }

        string uninstaller = Path.Combine(dir, "Uninstall.exe");
        // Main recognises this Uninstall.exe copy by its file name and runs Uninstall.
        File.Copy(Application.ExecutablePath, uninstaller, true);
        string exe = Path.Combine(dir, "QianDaoClient.exe");

        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        // Shortcut exceptions are not caught here, so a failure stops the install before the
        // registry entry is written.
        Shortcut(Path.Combine(desktop, APP + ".lnk"), exe, dir);
        Shortcut(Path.Combine(programs, APP + ".lnk"), exe, dir);
        // Removes shortcuts left under the earlier product name; missing files and errors are
        // ignored.
        try { File.Delete(Path.Combine(desktop, LEGACY_APP + ".lnk")); } catch { }
        try { File.Delete(Path.Combine(programs, LEGACY_APP + ".lnk")); } catch { }

        // CreateSubKey opens the key if it already exists, so a reinstall overwrites the values,
        // including a new InstallLocation.
        RegistryKey key = Registry.CurrentUser.CreateSubKey(UNINSTALL_KEY);
        key.SetValue("DisplayName", APP);
        key.SetValue("DisplayVersion", VER);
        key.SetValue("Publisher", APP);
        key.SetValue("InstallLocation", dir);
        key.SetValue("DisplayIcon", exe);
        // Quoted so that a path with spaces still runs as one command.
        key.SetValue("UninstallString", "\"" + uninstaller + "\"");
        // NoModify and NoRepair leave only the remove action in the Windows installed-programs
        // list.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // EstimatedSize is in kilobytes and counts only the main executable; for example, 300,000
        // bytes gives 292.
        using (FileStream fs = File.OpenRead(exe))
            key.SetValue("EstimatedSize", (int)(fs.Length / 1024L), RegistryValueKind.DWord);
        key.Close();

        // Starts the installed program, in silent mode as well.
        Process.Start(exe);
    }

    static void Shortcut(string lnkPath, string target, string dir)
    {
        // Late-binds to the WScript.Shell COM object through reflection, so no interop assembly is
        // referenced; where a WScript.dll stands beside the program (Mono has no COM), its
        // WScript.Shell class is used instead. CreateShortcut returns a shortcut object for the
        // path whether or not the .lnk file exists yet.
        Type shellType = Type.GetType("WScript.Shell, WScript") ?? Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(shellType);
        object lnk = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
        Type lnkType = lnk.GetType();
        lnkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { target });
        lnkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { dir });
        // ",0" selects the first icon in the target executable.
        lnkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object[] { target + ",0" });
        // Save writes the .lnk and replaces any file already at that path.
        lnkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
    }

    /// <summary>
    /// Ends running QianDaoClient processes whose executable lives in dir; copies running from
    /// other folders are left alone.
    /// </summary>
    static void KillApp(string dir)
    {
        try
        {
            foreach (Process p in Process.GetProcessesByName("QianDaoClient"))
            {
                string path = "";
                // A process whose module path cannot be read keeps an empty path and is skipped,
                // not killed.
                try { path = Path.GetDirectoryName(p.MainModule.FileName); } catch { }
                // GetDirectoryName returns no trailing backslash, so dir must come without one, as
                // InstallCore and the stored InstallLocation supply it.
                if (!string.IsNullOrEmpty(path) && path.Equals(dir, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        p.Kill();
                        // Waits up to 3 seconds for the files to be released; after a timeout the
                        // loop just moves on.
                        p.WaitForExit(3000);
                    }
                    catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Undoes InstallCore using the folder recorded in the registry. Without a record it falls back
    /// to the running executable's folder, which for Uninstall.exe is the install folder.
    /// </summary>
    static void Uninstall()
    {
        string dir = "";
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UNINSTALL_KEY))
                dir = key == null ? "" : (string)key.GetValue("InstallLocation");
        }
        catch { }
        if (string.IsNullOrEmpty(dir)) dir = Path.GetDirectoryName(Application.ExecutablePath);

        KillApp(dir);
        try
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            // File.Delete does nothing for a missing file, so only a real error skips the
            // remaining deletions in this block.
            File.Delete(Path.Combine(desktop, APP + ".lnk"));
            File.Delete(Path.Combine(programs, APP + ".lnk"));
            File.Delete(Path.Combine(desktop, LEGACY_APP + ".lnk"));
            File.Delete(Path.Combine(programs, LEGACY_APP + ".lnk"));
        }
        catch { }
        // false suppresses the exception when the key is already gone.
        try { Registry.CurrentUser.DeleteSubKeyTree(UNINSTALL_KEY, false); } catch { }
        try
        {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            {
                // Removes an auto-start value from the current user's Run key; a missing value is
                // ignored.
                if (rk != null) rk.DeleteValue("TALDENEXQianDao", false);
            }
        }
        catch { }

        // 从临时目录的副本里删除安装目录，自身所在的目录才能删干净
        string temp = Path.Combine(Path.GetTempPath(), "QianDaoUninstall.exe");
        try
        {
            // Overwrites any copy left by an earlier run. dir is quoted so a path with spaces
            // arrives as one argument.
            File.Copy(Application.ExecutablePath, temp, true);
            Process.Start(temp, "--purge \"" + dir + "\"");
        }
        catch
        {
            // If copying or starting the temporary copy fails, this process schedules the delete
            // itself, and the delay in Purge gives it time to exit.
            Purge(dir);
        }
    }

    /// <summary>
    /// Starts a hidden cmd.exe that waits and then deletes dir recursively, and returns without
    /// waiting for it.
    /// </summary>
    static void Purge(string dir)
    {
        // dir is placed inside double quotes on the cmd line, so an empty path or one containing a
        // quote is refused.
        if (string.IsNullOrEmpty(dir) || dir.IndexOf('"') >= 0) return;
        // Three pings to the local address take about two seconds. That gives the launching
        // process time to exit and release its executable before rd /s /q removes the folder
        // without prompting.
        ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & rd /s /q \"" + dir + "\"");
        psi.CreateNoWindow = true;
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        psi.UseShellExecute = false;
        Process.Start(psi);
    }

    [STAThread]
    public static void Main(string[] args)
    {
        // Uninstall mode is chosen by the Uninstall.exe file name or by a leading --uninstall
        // argument.
        string name = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
        bool uninstall = name.Equals("Uninstall", StringComparison.OrdinalIgnoreCase)
            || (args.Length > 0 && args[0] == "--uninstall");

        // Checked first: the temporary copy started by Uninstall only schedules the folder delete
        // and then exits.
        if (args.Length >= 2 && args[0] == "--purge")
        {
            Purge(args[1]);
            return;
        }
        // Silent install needs /S as the first argument. For example, "setup.exe /S
        // /D=D:\Apps\TALDENEX" installs to D:\Apps\TALDENEX without a window. The last /D= wins,
        // and InstallCore errors are not caught here.
        if (args.Length > 0 && args[0] == "/S")
        {
            string dir = InstallDir();
            foreach (string a in args)
            {
                if (a.StartsWith("/D=")) dir = a.Substring(3).Trim('"');
            }
            InstallCore(dir);
            return;
        }
        if (uninstall)
        {
            Uninstall();
            return;
        }

        // Visual styles and DPI awareness must be set before the form is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        EnableDpi();
        Application.Run(new SetupForm());
    }
}
