// setup.exe's command lines, each run as its own Mono process with its own HOME (and so its own
// registry, Desktop and LocalAppData), TMPDIR and working folder, as a user runs them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

public class CommandLineTests : IDisposable
{
    const string APP_LNK = "UKK云签到.lnk", LEGACY_LNK = "签到云客户端.lnk";
    const string UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QianDaoClient";
    const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
    static readonly string[] RES = { "app.exe", "core.dll", "win.dll", "loader.dll" };
    static readonly string[] OUT = { "QianDaoClient.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" };
    static readonly string Setup = typeof(SetupForm).Assembly.Location;

    readonly string _home = Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid().ToString("N"));
    readonly List<Process> _clients = new List<Process>();

    public CommandLineTests()
    {
        Directory.CreateDirectory(_home);
    }

    public void Dispose()
    {
        foreach (Process p in _clients) if (!p.HasExited) p.Kill();
        Directory.Delete(_home, true);
    }

    string Desktop { get { return Path.Combine(_home, "Desktop"); } }
    // Mono's Start-menu Programs folder is empty, so that shortcut lands in the working folder.
    string Programs { get { return _home; } }
    string DefaultDir { get { return Path.Combine(_home, ".local/share/Programs/QianDaoClient"); } }

    Tuple<int, string> Run(string exe, params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")));
        psi.UseShellExecute = false;
        psi.RedirectStandardError = true;
        psi.WorkingDirectory = _home;
        psi.EnvironmentVariables["HOME"] = _home;
        psi.EnvironmentVariables["TMPDIR"] = _home;
        StringBuilder err = new StringBuilder();
        ManualResetEvent closed = new ManualResetEvent(false);
        using (Process p = new Process { StartInfo = psi })
        {
            // Read as it comes: cmd.exe, started by Purge, holds the pipe open after setup.exe exits,
            // so the end of the stream is awaited only briefly.
            p.ErrorDataReceived += (s, e) => { if (e.Data == null) closed.Set(); else err.AppendLine(e.Data); };
            p.Start();
            p.BeginErrorReadLine();
            Assert.True(p.WaitForExit(60000));
            closed.WaitOne(500);
            return Tuple.Create(p.ExitCode, err.ToString());
        }
    }

    // Mono keeps each HKCU key as a values.xml file in a folder of the lowercased key path.
    string KeyFile(string key)
    {
        return Path.Combine(_home, ".mono/registry/CurrentUser", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
    }

    Dictionary<string, string> Values(string key)
    {
        return XDocument.Load(KeyFile(key)).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
    }

    // Mono runs a managed client as mono-sgen, so a native process named QianDaoClient.exe (a copy of
    // sleep) stands for a running client that KillApp can find by name.
    Process StartClient(string dir)
    {
        Directory.CreateDirectory(dir);
        string exe = Path.Combine(dir, "QianDaoClient.exe");
        File.Copy("/bin/sleep", exe, true);
        Process p = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
        _clients.Add(p);
        return p;
    }

    static byte[] Resource(string name)
    {
        using (Stream s = typeof(SetupForm).Assembly.GetManifestResourceStream(name))
        using (MemoryStream ms = new MemoryStream())
        {
            s.CopyTo(ms);
            return ms.ToArray();
        }
    }

    [Fact]
    public void SilentInstallWritesFilesShortcutsAndKeyAndStartsTheClient()
    {
        string dir = Path.Combine(_home, "Apps/QianDao");
        Directory.CreateDirectory(Desktop);
        File.WriteAllText(Path.Combine(Desktop, LEGACY_LNK), "");
        File.WriteAllText(Path.Combine(Programs, LEGACY_LNK), "");

        Assert.Equal(0, Run(Setup, "/S", "/D=" + _home + "/ignored", "/D=" + dir).Item1);

        string exe = Path.Combine(dir, "QianDaoClient.exe");
        for (int i = 0; i < RES.Length; i++) Assert.Equal(Resource(RES[i]), File.ReadAllBytes(Path.Combine(dir, OUT[i])));
        Assert.Equal(File.ReadAllBytes(Setup), File.ReadAllBytes(Path.Combine(dir, "Uninstall.exe")));
        Assert.False(Directory.Exists(Path.Combine(_home, "ignored")));
        foreach (string folder in new[] { Desktop, Programs })
        {
            Assert.Equal(exe, File.ReadAllLines(Path.Combine(folder, APP_LNK))[0]);
            Assert.False(File.Exists(Path.Combine(folder, LEGACY_LNK)));
        }
        Dictionary<string, string> v = Values(UNINSTALL_KEY);
        Assert.Equal("UKK云签到", v["DisplayName"]);
        Assert.Equal("1.2.11", v["DisplayVersion"]);
        Assert.Equal("UKK云签到", v["Publisher"]);
        Assert.Equal(dir, v["InstallLocation"]);
        Assert.Equal(exe, v["DisplayIcon"]);
        Assert.Equal("\"" + dir + "/Uninstall.exe\"", v["UninstallString"]);
        Assert.Equal("1", v["NoModify"]);
        Assert.Equal("1", v["NoRepair"]);
        Assert.Equal((new FileInfo(exe).Length / 1024).ToString(), v["EstimatedSize"]);
        Assert.True(Wait.For(() => File.Exists(Path.Combine(dir, "QianDaoClient.log"))), "the client did not start");
    }

    [Theory]
    [InlineData("relative/app", "请填写完整的安装路径")]
    [InlineData("/", "不能直接装到磁盘根目录")]
    public void SilentInstallRefusesARelativeOrRootFolderAndWritesNothing(string dir, string message)
    {
        Tuple<int, string> r = Run(Setup, "/S", "/D=" + dir);
        Assert.NotEqual(0, r.Item1);
        Assert.Contains(message, r.Item2);
        Assert.False(Directory.Exists(Path.Combine(_home, "relative")));
        Assert.False(Directory.Exists(Path.Combine(_home, ".mono")));
        Assert.False(Directory.Exists(Desktop));
    }

    [Fact]
    public void UpdateEndsOnlyTheClientInTheInstallFolderAndOverwritesItsFiles()
    {
        Assert.Equal(0, Run(Setup, "/S").Item1);
        Process inside = StartClient(DefaultDir);
        Process outside = StartClient(Path.Combine(_home, "elsewhere"));
        File.WriteAllText(Path.Combine(DefaultDir, OUT[1]), "old");

        Assert.Equal(0, Run(Setup, "/S").Item1);

        Assert.True(inside.HasExited);
        Assert.False(outside.HasExited);
        Assert.Equal(Resource(RES[0]), File.ReadAllBytes(Path.Combine(DefaultDir, OUT[0])));
        Assert.Equal(Resource(RES[1]), File.ReadAllBytes(Path.Combine(DefaultDir, OUT[1])));
        Assert.Equal(DefaultDir, Values(UNINSTALL_KEY)["InstallLocation"]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UninstallRemovesShortcutsKeysAndClientThenPurgesTheFolder(bool byFileName)
    {
        string dir = Path.Combine(_home, "Apps/QianDao");
        Assert.Equal(0, Run(Setup, "/S", "/D=" + dir).Item1);
        File.WriteAllText(Path.Combine(Desktop, LEGACY_LNK), "");
        File.WriteAllText(Path.Combine(Programs, LEGACY_LNK), "");
        string run = KeyFile(RUN_KEY);
        Directory.CreateDirectory(Path.GetDirectoryName(run));
        File.WriteAllText(run, "<values><value name=\"TALDENEXQianDao\" type=\"string\">x</value><value name=\"Other\" type=\"string\">y</value></values>");
        Assert.True(Wait.For(() => File.Exists(Path.Combine(dir, "QianDaoClient.log"))));
        Process client = StartClient(dir);

        Tuple<int, string> r = byFileName ? Run(Path.Combine(dir, "Uninstall.exe")) : Run(Setup, "--uninstall");

        Assert.Equal(0, r.Item1);
        Assert.True(client.HasExited);
        foreach (string folder in new[] { Desktop, Programs })
            foreach (string lnk in new[] { APP_LNK, LEGACY_LNK })
                Assert.False(File.Exists(Path.Combine(folder, lnk)));
        Assert.False(File.Exists(KeyFile(UNINSTALL_KEY)));
        Dictionary<string, string> left = Values(RUN_KEY);
        Assert.False(left.ContainsKey("TALDENEXQianDao"));
        Assert.True(left.ContainsKey("Other"));
        Assert.True(File.Exists(Path.Combine(_home, "QianDaoUninstall.exe")));
        Assert.True(Wait.For(() => !Directory.Exists(dir)), "the install folder was not purged");
    }

    [Fact]
    public void UninstallWithoutARecordPurgesItsOwnFolder()
    {
        string dir = Path.Combine(_home, "own");
        Directory.CreateDirectory(dir);
        File.Copy(Setup, Path.Combine(dir, "Uninstall.exe"));

        Assert.Equal(0, Run(Path.Combine(dir, "Uninstall.exe")).Item1);
        Assert.True(Wait.For(() => !Directory.Exists(dir)), "its own folder was not purged");
    }

    [Fact]
    public void PurgeReturnsAtOnceAndRemovesTheFolderLater()
    {
        string dir = Path.Combine(_home, "Apps/QianDao");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "sub/a.txt"), "a");

        Assert.Equal(0, Run(Setup, "--purge", dir).Item1);
        Assert.True(Directory.Exists(dir));
        Assert.True(Wait.For(() => !Directory.Exists(dir)), "the folder was not purged");
        Assert.True(Directory.Exists(Path.Combine(_home, "Apps")));
    }

    [Fact]
    public void PurgeRefusesAFolderHoldingAQuote()
    {
        string dir = Path.Combine(_home, "x\"y");
        Directory.CreateDirectory(dir);

        Assert.Equal(0, Run(Setup, "--purge", dir).Item1);
        Thread.Sleep(3500);
        Assert.True(Directory.Exists(dir));
    }
}
