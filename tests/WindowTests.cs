// The setup window, built in this process by setup.exe's own SetupForm. Its private controls and
// methods are reached by reflection. The test target gives this process a throw-away HOME.
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class WindowTests : IDisposable
{
    const string UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QianDaoClient";
    const BindingFlags ANY = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    readonly string _dir = Path.Combine(Path.GetTempPath(), "window-" + Guid.NewGuid().ToString("N"));

    static T Get<T>(SetupForm form, string field)
    {
        return (T)typeof(SetupForm).GetField(field, ANY).GetValue(form);
    }

    static object Call(object target, string method, params object[] args)
    {
        return target.GetType().GetMethod(method, ANY).Invoke(target, args);
    }

    static string InstallDir()
    {
        return (string)typeof(SetupForm).GetMethod("InstallDir", ANY).Invoke(null, null);
    }

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(UNINSTALL_KEY, false);
        foreach (string d in new[] { _dir, InstallDir() })
            if (Directory.Exists(d)) Directory.Delete(d, true);
    }

    [Fact]
    public void NewWindowOffersInstallDirAndShowsTheLargestLogoLayer()
    {
        using (SetupForm form = new SetupForm())
        {
            Assert.Equal(InstallDir(), Get<TextBox>(form, "_path").Text);
            Assert.Equal("安装", Get<Control>(form, "_install").Text);
            // app.ico holds a 16x16 and a 32x32 PNG layer.
            Assert.Equal(new Size(32, 32), Get<Bitmap>(form, "_logo").Size);
        }
    }

    [Fact]
    public void EnterInstallsIntoTheTypedFolderClosesTheWindowAndIsRememberedNextTime()
    {
        SetupForm form = new SetupForm();
        form.Show();
        TextBox path = Get<TextBox>(form, "_path");
        path.Text = _dir;
        Call(path, "OnKeyDown", new KeyEventArgs(Keys.Return));

        Assert.True(form.IsDisposed);
        Assert.True(File.Exists(Path.Combine(_dir, "Uninstall.exe")));
        Assert.True(Wait.For(() => File.Exists(Path.Combine(_dir, "QianDaoClient.log"))), "the client did not start");
        using (SetupForm next = new SetupForm())
            Assert.Equal(_dir, Get<TextBox>(next, "_path").Text);
    }

    // Opens the folder dialog at dir, as typed, and accepts it with OK.
    static string Browse(SetupForm form, string dir)
    {
        TextBox path = Get<TextBox>(form, "_path");
        path.Text = dir;
        Timer t = new Timer { Interval = 300 };
        t.Tick += (s, e) =>
        {
            foreach (Form f in Application.OpenForms)
                if (f != form && f.AcceptButton != null) { t.Stop(); f.AcceptButton.PerformClick(); return; }
        };
        t.Start();
        foreach (Control c in form.Controls) if (c.Text == "浏览…") Call(c, "OnClick", EventArgs.Empty);
        return path.Text;
    }

    [Fact]
    public void BrowsingToAFolderHoldingOtherFilesOffersASubfolderButKeepsAnEarlierInstall()
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, "other.txt"), "");
        string earlier = Path.Combine(_dir, "QD");
        Directory.CreateDirectory(earlier);
        File.WriteAllText(Path.Combine(earlier, "QianDaoClient.exe"), "");
        using (SetupForm form = new SetupForm())
        {
            form.Show();
            Assert.Equal(Path.Combine(_dir, "QianDaoClient"), Browse(form, _dir));
            Assert.Equal(earlier, Browse(form, earlier));
        }
    }

    [Fact]
    public void EmptyPathKeepsTheWindowOpenWithARedErrorAndTheButtonBack()
    {
        using (SetupForm form = new SetupForm())
        {
            form.Show();
            Get<TextBox>(form, "_path").Text = "  ";
            Control install = Get<Control>(form, "_install");
            Call(install, "OnClick", EventArgs.Empty);

            Label status = Get<Label>(form, "_status");
            Assert.Equal("安装失败：请填写完整的安装路径", status.Text);
            Assert.Equal(Color.FromArgb(220, 38, 38).ToArgb(), status.ForeColor.ToArgb());
            Assert.True(install.Enabled);
            Assert.Equal("安装", install.Text);
            Assert.False(form.IsDisposed);
        }
    }

    [Fact]
    public void AfterAnInstallToTheDefaultFolderTheButtonOffersAnUpdate()
    {
        typeof(SetupForm).GetMethod("InstallCore", ANY).Invoke(null, new object[] { InstallDir() });
        using (SetupForm form = new SetupForm())
            Assert.Equal("更新安装", Get<Control>(form, "_install").Text);
        // The client started by InstallCore must have its folder until it has run.
        Assert.True(Wait.For(() => File.Exists(Path.Combine(InstallDir(), "QianDaoClient.log"))));
    }
}
